/*
 * Reads the first sector of a caller-given LBA region, picks a filesystem from its signature, and
 * hands off to an NTFS, FAT32 or exFAT analyzer. Each analyzer checks the primary boot sector
 * against its backup copy, then probes deeper metadata: MFT record 0 and its mirror, or the FAT
 * copies and FSInfo. All reads go through one SectorReader bound to the region, so offsets inside
 * the analyzers are region-relative and become absolute LBAs, by adding GetStartSector, only when
 * reported. When no signature matches, a fallback looks for surviving backup boot sectors at the
 * NTFS, FAT32 and exFAT backup positions and re-enters the matching analyzer in a recovered mode
 * that treats the primary as lost. Every path ends in a VolumeReport whose single VolumeState is
 * chosen by precedence from the collected findings.
 */
using Belromex.Core.Contracts;
using Belromex.Partitioning;
using BootSectors;
using Localization;
using System.Text;

namespace Belromex.VolumeAnalysis;

/// <summary>
/// Correlates volume boot sectors (NTFS/FAT/exFAT/BitLocker/ReFS), their backup
/// copies and NTFS MFT health. Caller-opened, bounded region only.
/// </summary>
public static class VolumeAnalyzer
{
    /// <summary>
    /// Analyzes the sectorCount sectors starting at startLba. An unreadable first sector (null from
    /// ReadSector) is classified as Unknown, so it goes down the no-filesystem path, which reports
    /// it as unreadable.
    /// </summary>
    public static VolumeReport Analyze(IBlockDevice device, long startLba, long sectorCount,
        bool filesystemExpected = true)
    {
        var io = new SectorReader(device, startLba, sectorCount);
        var boot = io.ReadSector(0);
        var fs = boot == null ? VolumeFs.Unknown : DetectFilesystem(boot);

        // The non-null assertions on boot hold because DetectFilesystem runs, and can yield a
        // known type, only when boot was read.
        return fs switch
        {
            VolumeFs.Ntfs => AnalyzeNtfs(io, boot!),
            VolumeFs.Fat32 => AnalyzeFat32(io, boot!),
            VolumeFs.ExFat => AnalyzeExFat(io, boot!),
            VolumeFs.BitLocker => Mark(io, VolumeFs.BitLocker, VolumeState.Encrypted,
                "BitLocker-encrypted volume. Contents are inaccessible without the recovery key; "
                + "data recovery is not possible through this application.",
                new VolumeFinding(FindingSeverity.Info, "bitlocker", "BitLocker container detected.")),
            VolumeFs.ReFs => Mark(io, VolumeFs.ReFs, VolumeState.Healthy,
                "ReFS volume (metadata parsing not supported). Use a vendor tool for ReFS repair.",
                new VolumeFinding(FindingSeverity.Info, "refs", "ReFS signature detected at boot sector.")),
            _ => filesystemExpected ? AnalyzeNoFilesystem(io, boot) : NoSignature(io, boot, AnalyzeNoFilesystem(io, boot))
        };
    }

    /// <summary>
    /// Takes the region and the expectation flag from a partition table entry.
    /// </summary>
    public static VolumeReport AnalyzePartition(IBlockDevice device, PartitionInfo partition)
        => Analyze(device, partition.StartLba, partition.SectorCount, partition.ExpectsFilesystem);

    /// <summary>
    /// Keeps the fallback's report when it recovered a filesystem or when the first sector was
    /// unreadable; otherwise the Raw report with its critical findings is replaced by a
    /// NotApplicable report with one informational finding.
    /// </summary>
    private static VolumeReport NoSignature(SectorReader io, byte[]? boot, VolumeReport report)
    {
        if (report.Filesystem != VolumeFs.Unknown)
            return report;
        if (boot == null)
            return report;
        return Mark(io, VolumeFs.Unknown, VolumeState.NotApplicable,
            "No NTFS, FAT or exFAT signature present. The partition may be encrypted, "
            + "result-type variant or non-standard formatted.",
            new VolumeFinding(FindingSeverity.Info, "fs-signature", "No recognized filesystem signature."));
    }

    /// <summary>
    /// Classifies a boot sector by the eight-byte OEM name field at offset 3, checked in the order
    /// shown, then by the FAT32 BPB layout. Sectors shorter than 512 bytes come back Unknown, as
    /// does any sector that passes none of the tests.
    /// </summary>
    internal static VolumeFs DetectFilesystem(byte[] sector)
    {
        if (sector.Length < 512) return VolumeFs.Unknown;
        if (ByteFieldReader.MatchesAscii(sector, 3, "-FVE-FS-")) return VolumeFs.BitLocker;
        if (ByteFieldReader.MatchesAscii(sector, 3, "NTFS    ")) return VolumeFs.Ntfs;
        if (ByteFieldReader.MatchesAscii(sector, 3, "EXFAT   ")) return VolumeFs.ExFat;
        // Only four bytes are compared for ReFS, while the patterns above are eight bytes long.
        if (ByteFieldReader.MatchesAscii(sector, 3, "ReFS")) return VolumeFs.ReFs;

        // The 0x55 0xAA trailer at offsets 510 and 511 is required only for the FAT32 test; the
        // OEM-name matches above don't look at it.
        bool legacySig = sector[510] == 0x55 && sector[511] == 0xAA;
        if (legacySig)
        {
            // FAT32 is accepted either by the type string at offset 82 or by the BPB shape: zero
            // root-entry count at 17, zero 16-bit FAT size at 22, a non-zero 32-bit FAT size at
            // 36, and bytes per sector at 11 of 512, 1024, 2048 or 4096. For example, a BPB with
            // 512 bytes per sector, root entries 0, 16-bit FAT size 0 and 32-bit FAT size 7,600
            // passes even if offset 82 is blank.
            bool fat32 = ByteFieldReader.MatchesAscii(sector, 82, "FAT32")
                || (ByteFieldReader.ReadUInt16(sector, 17) == 0 && ByteFieldReader.ReadUInt16(sector, 22) == 0
                    && ByteFieldReader.ReadUInt32(sector, 36) != 0
                    && ByteFieldReader.ReadUInt16(sector, 11) is 512 or 1024 or 2048 or 4096);
            if (fat32) return VolumeFs.Fat32;
        }
        return VolumeFs.Unknown;
    }

    /// <summary>
    /// Builds a report carrying only the region bounds, state, summary and one finding; geometry,
    /// backup and MFT fields keep their defaults.
    /// </summary>
    private static VolumeReport Mark(SectorReader io, VolumeFs fs, VolumeState state, string summary, VolumeFinding finding)
        => new VolumeReport
        {
            Filesystem = fs, State = state, Summary = summary,
            StartLba = io.GetStartSector(), SectorCount = io.GetSectorCount(),
            Findings = new[] { finding },
        };

    #region NTFS

    /// <summary>
    /// Works in two modes. With recovered null, the primary is parsed and a backup is searched for.
    /// With recovered set by the end-of-region fallback, the primary counts as destroyed and the
    /// supplied backup and its LBA drive the analysis. The geometry used for MFT reads comes from
    /// the authoritative primary, otherwise from the recovered or found backup, and may switch to
    /// the backup when the primary is overruled.
    /// </summary>
    private static VolumeReport AnalyzeNtfs(SectorReader io, byte[] primary, (NtfsBootSector Boot, long Lba)? recovered = null)
    {
        var findings = new List<VolumeFinding>();
        long volumeBytes = io.GetSectorCount() * io.GetSectorSize();
        var primBoot = NtfsBootSector.Parse(primary, volumeBytes);
        // primaryAuthoritative is false whenever recovered is supplied, even if the primary
        // happens to parse.
        bool primaryAuthoritative = recovered == null && primBoot.IsValid();
        var boot = primaryAuthoritative ? primBoot : recovered?.Boot;

        long? backupLba = recovered?.Lba;
        NtfsBootSector? backup = recovered?.Boot;
        byte[]? backupSector = null;
        if (recovered == null)
        {
            // Backup candidates are region-relative: the sector just past the volume as sized by
            // the primary BPB, converted to device sectors, then the region's last sector.
            // Example: TotalSectors 1,000,000 at 512 bytes per sector on a 512-byte device gives
            // LBA 1,000,000. If the region has 1,000,001 sectors, the last-sector candidate is the
            // same LBA and Distinct leaves a single read.
            var candidates = new List<long>();
            if (primBoot.IsValid())
                candidates.Add(primBoot.TotalSectors * primBoot.BytesPerSector / io.GetSectorSize());
            candidates.Add(io.GetSectorCount() - 1);
            // Candidates of zero or below, and those above the region's sector count, are dropped.
            // The first candidate that reads and parses valid becomes the backup, so the
            // BPB-derived position is preferred over the last sector.
            foreach (long lba in candidates.Distinct().Where(l => l > 0 && l < io.GetSectorCount() + 1))
            {
                var sector = io.ReadSector(lba);
                if (sector == null) continue;
                var bb = NtfsBootSector.Parse(sector, volumeBytes);
                if (bb.IsValid())
                {
                    backupLba = lba;
                    backup = bb;
                    backupSector = sector;
                    break;
                }
            }
            // An invalid primary leaves boot null, so the found backup supplies the geometry for
            // everything below.
            if (boot == null && backup != null) boot = backup;
        }

        bool primaryOverruled = false;
        // The primary is overruled only when it is authoritative, a backup exists, the two differ
        // in a field compared by Differ, the primary's geometry leads to an invalid MFT record 0
        // and the backup's to a valid one. With equal geometry, short-circuiting skips both MFT
        // reads.
        if (primaryAuthoritative && backup != null && Differ(primBoot, backup) && !MftRecordValid(io, primBoot) && MftRecordValid(io, backup))
        {
            primaryOverruled = true;
            boot = backup;
            findings.Add(new VolumeFinding(FindingSeverity.Critical, "boot-sector-corrupted",
                "Primary boot sector fields are corrupt (checksum mismatch); the identical backup boot sector is correct and will be used for analysis."));
        }

        bool? backupMatches = null;
        // The byte comparison needs the raw backup sector, which is set only when the search above
        // found the backup, not when it arrived through recovered.
        if (primaryAuthoritative && backupSector != null)
        {
            // Bytes 0 to 509 are compared, leaving out the trailer at 510 and 511.
            var mismatches = Enumerable.Range(0, 510).Where(i => primary[i] != backupSector[i]).ToList();
            backupMatches = mismatches.Count == 0;
            if (mismatches.Count > 0)
            {
                // Differences confined to offsets 0x1C to 0x1F are informational only. Any other
                // differing byte raises a warning whose text gives the count and only the first
                // differing offset.
                if (mismatches.All(m => m is >= 0x1C and <= 0x1F))
                    findings.Add(new VolumeFinding(FindingSeverity.Info, "backup-unused", "Boot sector slack bytes differ."));
                else
                    findings.Add(new VolumeFinding(FindingSeverity.Warning, "boot-mismatch",
                        $"Backup NTFS boot sector differs ({mismatches.Count} bytes at offsets " + mismatches[0]
                        + "). Do not restore blindly — a corrupt backup written to the boot area may prevent partition detection."));
            }
        }

        // An invalid primary lists the parser's issues, and recovered mode reports the primary as
        // destroyed. A missing backup is warned about only when some usable boot sector exists.
        if (recovered == null && !primBoot.IsValid())
            findings.Add(new VolumeFinding(FindingSeverity.Critical, "boot-sector",
                "Primary NTFS boot sector invalid: " + string.Join("; ", primBoot.Issues) + StringTable.GetString109()));
        if (recovered != null)
            findings.Add(new VolumeFinding(FindingSeverity.Critical, "boot-sector", "Primary boot sector destroyed."));

        if (backup == null && (recovered != null || primBoot.IsValid()))
            findings.Add(new VolumeFinding(FindingSeverity.Warning, "backup-boot", StringTable.GetString113()));

        // The restore hint appears only outside recovered mode, for an invalid or overruled
        // primary that has a backup. In recovered mode, restorability shows only through
        // BootSectorRestorableFromBackup.
        if (recovered == null && (!primBoot.IsValid() || primaryOverruled) && backup != null)
            findings.Add(new VolumeFinding(FindingSeverity.Warning, "boot-restore",
                $"Boot sector can be reconstructed from backup copy at LBA {backupLba?.ToString(StringTable.GetString11())}."));

        // MFT record 0 read-back from recovered geometry
        bool? mftRecordZeroValid = null;
        bool? mirrorMatches = null;
        long? mftLba = null;
        long? mftMirrorLba = null;
        bool mftDamaged = false;
        // MFT checks need a geometry with a positive record size. With no boot at all, the MFT
        // fields stay null and mftDamaged stays false.
        if (boot != null && boot.MftRecordSizeBytes > 0)
        {
            long bytesPerCluster = boot.BytesPerCluster;
            // Cluster numbers become byte offsets inside the region, then absolute LBAs for
            // reporting. Example: MFT cluster 786,432 with 4,096-byte clusters is byte offset
            // 3,221,225,472, which is 6,291,456 sectors of 512 bytes. With the region at LBA
            // 2,048, MftLba is 6,293,504.
            long mftOffset = boot.MftFirstCluster * bytesPerCluster;
            long mirrorOffset = boot.MftMirrFirstCluster * bytesPerCluster;
            mftLba = io.GetStartSector() + mftOffset / io.GetSectorSize();
            mftMirrorLba = io.GetStartSector() + mirrorOffset / io.GetSectorSize();
            int rs = boot.MftRecordSizeBytes;
            // Four records are read from both MFT and mirror so the later comparison covers
            // records 0 to 3; only the first record of each buffer is validated.
            var mft0 = io.ReadBytes(mftOffset, rs * 4);
            var mirr0 = io.ReadBytes(mirrorOffset, rs * 4);
            // Record 0 must pass the structural checks and carry the file name returned by
            // StringTable.GetString117.
            bool mftValid = mft0 != null && TryValidateFileRecord(mft0.AsSpan(0, rs).ToArray(), StringTable.GetString117(), out _);
            bool mirrorValid = mirr0 != null && TryValidateFileRecord(mirr0.AsSpan(0, rs).ToArray(), StringTable.GetString117(), out _);
            mftRecordZeroValid = mftValid;
            if (mft0 == null)
            {
                findings.Add(new VolumeFinding(FindingSeverity.Critical, "mft-record0",
                    $"{StringTable.GetString119()}{mftLba?.ToString(StringTable.GetString11())}{StringTable.GetString120()}"));
                mftDamaged = true;
            }
            else if (!mftValid)
            {
                // Validation is repeated here only to obtain the failure reason for the message.
                // The finding code and trailing text depend on whether the mirror's record 0
                // validated.
                TryValidateFileRecord(mft0.AsSpan(0, rs).ToArray(), StringTable.GetString117(), out var reason);
                mftDamaged = true;
                findings.Add(new VolumeFinding(FindingSeverity.Critical,
                    mirrorValid ? StringTable.GetString122() : StringTable.GetString121(),
                    $"{StringTable.GetString123()}{mftLba?.ToString(StringTable.GetString11())}{StringTable.GetString124()}{reason}"
                    + (mirrorValid ? StringTable.GetString126() : StringTable.GetString125())));
            }
            // Mirror problems are reported only when the primary record 0 is valid; otherwise the
            // mirror's state only shapes the critical finding above.
            if (mftValid)
            {
                if (mirr0 == null)
                    findings.Add(new VolumeFinding(FindingSeverity.Warning, StringTable.GetString127(),
                        $"{StringTable.GetString128()}{mftMirrorLba?.ToString(StringTable.GetString11())}{StringTable.GetString129()}"));
                else if (!mirrorValid)
                    findings.Add(new VolumeFinding(FindingSeverity.Warning, StringTable.GetString130(),
                        $"{StringTable.GetString128()}{mftMirrorLba?.ToString(StringTable.GetString11())}{StringTable.GetString131()}"));
                else
                {
                    // Collects the indices 0 to 3 of records whose bytes differ between MFT and
                    // mirror. MirrorMatches stays null unless both record 0 copies validated and
                    // the mirror was read.
                    var differing = Enumerable.Range(0, 4)
                        .Where(i => !mft0!.AsSpan(i * rs, rs).SequenceEqual(mirr0.AsSpan(i * rs, rs))).ToList();
                    mirrorMatches = differing.Count == 0;
                    if (differing.Count > 0)
                        findings.Add(new VolumeFinding(FindingSeverity.Warning, "mft-mirror",
                            StringTable.GetString133() + string.Join(StringTable.GetString134(), differing) + StringTable.GetString135()));
                }
            }
        }
        else if (boot != null)
        {
            // A boot sector whose MFT record size is not positive leaves the MFT unlocatable, so
            // it counts as metadata damage.
            findings.Add(new VolumeFinding(FindingSeverity.Critical, StringTable.GetString136(), StringTable.GetString137()));
            mftDamaged = true;
        }

        VolumeState state;
        // Boot-sector damage (a primary that is not authoritative, or is overruled) outranks MFT
        // damage. MFT damage outranks any finding of Warning severity or above in the enum's
        // order. Only when none applies is the volume Healthy.
        if (!primaryAuthoritative || primaryOverruled) state = VolumeState.BootSectorDamaged;
        else if (mftDamaged) state = VolumeState.MetadataDamaged;
        else if (findings.Any(f => f.Severity >= FindingSeverity.Warning)) state = VolumeState.Degraded;
        else state = VolumeState.Healthy;

        // MetadataDamaged, and any other state not listed, falls to the default text.
        string summary = state switch
        {
            VolumeState.Healthy => "NTFS volume is healthy: boot sector and MFT parse correctly.",
            VolumeState.Degraded => "NTFS volume has integrity warnings; data is likely accessible but repair recommended.",
            VolumeState.BootSectorDamaged => backup != null
                ? "NTFS boot sector damaged or destroyed, but a valid copy can be restored from the backup."
                : "NTFS boot sector unusable; volume geometry unknown, manual repair required.",
            _ => "NTFS volume metadata integrity cannot be verified."
        };

        // Details use fixed keys, some taken from StringTable, and are filled from whichever boot
        // sector was finally chosen.
        var details = new Dictionary<string, string>();
        if (boot != null)
        {
            details["BytesPerSector"] = boot.BytesPerSector.ToString();
            details["SectorsPerCluster"] = boot.SectorsPerCluster.ToString();
            details[StringTable.GetString145()] = boot.TotalSectors.ToString(StringTable.GetString11());
            details["MftLcn"] = boot.MftFirstCluster.ToString(StringTable.GetString11());
            details["MftMirrorLcn"] = boot.MftMirrFirstCluster.ToString(StringTable.GetString11());
            details["MftRecordSizeBytes"] = boot.MftRecordSizeBytes.ToString();
            details[StringTable.GetString149()] = boot.VolumeSerialNumber.ToString(StringTable.GetString150());
            // This warning is added after the state was decided, so it shows in Findings but
            // doesn't change State.
            if (boot.BytesPerSector != io.GetSectorSize())
                findings.Add(new VolumeFinding(FindingSeverity.Warning, "layout-bps",
                    $"Volume bytes-per-sector {boot.BytesPerSector} differs from device sector size {io.GetSectorSize()}."));
        }

        // BackupBootLba adds the region start to a nullable backupLba, so it stays null when no
        // backup was located. BootSectorRestorableFromBackup mirrors the boot-damage condition
        // used for State.
        return new VolumeReport
        {
            Filesystem = VolumeFs.Ntfs, State = state, Summary = summary, StartLba = io.GetStartSector(), SectorCount = io.GetSectorCount(),
            BytesPerSector = boot?.BytesPerSector,
            SectorsPerCluster = boot?.SectorsPerCluster,
            VolumeSectors = boot?.TotalSectors,
            PrimaryBootValid = primaryAuthoritative && !primaryOverruled,
            BackupBootLba = io.GetStartSector() + backupLba,
            BackupBootValid = backup != null,
            BackupMatchesPrimary = backupMatches,
            MftLba = mftLba,
            MftMirrorLba = mftMirrorLba,
            MftRecordZeroValid = mftRecordZeroValid,
            MirrorMatches = mirrorMatches,
            BootSectorRestorableFromBackup = (!primaryAuthoritative || primaryOverruled) && backup != null,
            Findings = findings,
            Details = details,
        };
    }

    /// <summary>
    /// Compares only the geometry fields that place and size the MFT; the serial number is not
    /// among them.
    /// </summary>
    private static bool Differ(NtfsBootSector a, NtfsBootSector b) =>
        a.BytesPerSector != b.BytesPerSector || a.SectorsPerCluster != b.SectorsPerCluster || a.TotalSectors != b.TotalSectors ||
        a.MftFirstCluster != b.MftFirstCluster || a.MftMirrFirstCluster != b.MftMirrFirstCluster || a.MftRecordSizeBytes != b.MftRecordSizeBytes;

    /// <summary>
    /// Validates MFT record 0 at the position given by this boot sector's geometry, with the same
    /// expected name as the main check. A non-positive record size or a failed read counts as
    /// invalid.
    /// </summary>
    private static bool MftRecordValid(SectorReader io, NtfsBootSector bs)
    {
        if (bs.MftRecordSizeBytes <= 0) return false;
        var record = io.ReadBytes(bs.MftFirstCluster * bs.BytesPerCluster, bs.MftRecordSizeBytes);
        return record != null && TryValidateFileRecord(record, StringTable.GetString117(), out _);
    }

    /// <summary>
    /// Checks an NTFS file record's size, signature, update sequence array and in-use flag, and,
    /// when expectedName is given, looks for a resident file-name attribute equal to it, ignoring
    /// case. reason receives a text for the first failed check; a null expectedName ends the checks
    /// after the in-use flag.
    /// </summary>
    internal static bool TryValidateFileRecord(byte[] record, string? expectedName, out string reason)
    {
        reason = StringTable.GetString78();
        if (record.Length < 512)
        {
            reason = StringTable.GetString155();
            return false;
        }
        if (!ByteFieldReader.MatchesAscii(record, 0, StringTable.GetString156()))
        {
            reason = StringTable.GetString157();
            return false;
        }
        // The update sequence header at offsets 4 and 6 gives the array's offset and entry count.
        // The count must be one more than the number of 512-byte strides, and the array must start
        // at offset 42 or later and end within the first 512 bytes. Example: a 1,024-byte record
        // needs a count of 3.
        int usaOffset = ByteFieldReader.ReadUInt16(record, 4);
        int usaCount = ByteFieldReader.ReadUInt16(record, 6);
        if (usaCount != record.Length / 512 + 1 || usaOffset < 42 || usaOffset + usaCount * 2 > 512)
        {
            reason = StringTable.GetString158();
            return false;
        }

        // The substitution works on a clone, so the caller's buffer keeps its on-disk bytes.
        var fixedUp = (byte[])record.Clone();
        byte usn0 = fixedUp[usaOffset];
        byte usn1 = fixedUp[usaOffset + 1];
        // For each 512-byte stride i, the stride's last two bytes must equal the sequence number
        // at the array's start, and are then replaced by the array's i-th saved pair. For a
        // 1,024-byte record this checks and restores offsets 510-511 and 1022-1023.
        for (int i = 1; i < usaCount; i++)
        {
            int pos = i * 512 - 2;
            if (fixedUp[pos] != usn0 || fixedUp[pos + 1] != usn1)
            {
                reason = $"{StringTable.GetString159()}{i}{StringTable.GetString160()}";
                return false;
            }
            fixedUp[pos] = fixedUp[usaOffset + i * 2];
            fixedUp[pos + 1] = fixedUp[usaOffset + i * 2 + 1];
        }

        // Bit 0 of the flags word at offset 22 marks the record in use; a record without it fails.
        if ((ByteFieldReader.ReadUInt16(fixedUp, 22) & 1) == 0)
        {
            reason = StringTable.GetString161();
            return false;
        }
        if (expectedName == null)
            return true;

        // Walks the attributes from the first-attribute offset stored at 20. The walk stops at the
        // 0xFFFFFFFF end marker, at a length below 8, or at a length that runs past the record.
        int offset = ByteFieldReader.ReadUInt16(fixedUp, 20);
        while (offset + 8 <= fixedUp.Length)
        {
            uint type = ByteFieldReader.ReadUInt32(fixedUp, offset);
            if (type == uint.MaxValue) break;
            int length = (int)ByteFieldReader.ReadUInt32(fixedUp, offset + 4);
            if (length < 8 || offset + length > fixedUp.Length) break;
            // Type 0x30 is the NTFS file-name attribute. A zero byte at offset 8 selects the
            // resident form, whose value offset is read from header offset 20.
            if (type == 0x30 && offset + 22 <= fixedUp.Length && fixedUp[offset + 8] == 0)
            {
                ushort valueOffset = ByteFieldReader.ReadUInt16(fixedUp, offset + 20);
                if (offset + valueOffset + 66 <= fixedUp.Length)
                {
                    // Inside the file-name value, the length in UTF-16 characters is at 64 and the
                    // name starts at 66, so a 4-character name spans the 8 bytes from 66. Both
                    // ends are bounds-checked before decoding.
                    byte nameLength = fixedUp[offset + valueOffset + 64];
                    if (offset + valueOffset + 66 + nameLength * 2 <= fixedUp.Length
                        && string.Equals(Encoding.Unicode.GetString(fixedUp, offset + valueOffset + 66, nameLength * 2),
                            expectedName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            offset += length;
        }
        // Reached when no resident file-name attribute matched; the reason ends with the expected
        // name.
        reason = StringTable.GetString162() + expectedName;
        return false;
    }

    #endregion

    #region FAT32

    /// <summary>
    /// Uses the same two modes as the NTFS analyzer: normal, where the primary is parsed and its
    /// backup read, or recovered, where the supplied backup and its LBA stand in for a lost
    /// primary. There is no overrule step, so an authoritative primary stays the geometry source.
    /// </summary>
    private static VolumeReport AnalyzeFat32(SectorReader io, byte[] primary, (Fat32BootSector Boot, long Lba)? recovered = null)
    {
        var findings = new List<VolumeFinding>();
        var primBoot = Fat32BootSector.Parse(primary, io.GetSectorCount());
        bool primaryAuthoritative = recovered == null && primBoot.IsValid();
        var boot = primaryAuthoritative ? primBoot : recovered?.Boot;

        if (recovered == null && !primBoot.IsValid())
            findings.Add(new VolumeFinding(FindingSeverity.Critical, "boot-sector",
                "Primary FAT32 boot sector invalid: " + string.Join("; ", primBoot.Issues) + StringTable.GetString109()));
        if (recovered != null)
            findings.Add(new VolumeFinding(FindingSeverity.Critical, "boot-sector", "Primary boot sector destroyed."));

        // The backup position defaults to sector 6. It comes from the BPB only when the primary is
        // authoritative and the value is 1 to 65,534 and below ReservedSectors. Example: 6 with 32
        // reserved sectors is used, while 40 with 32 reserved sectors falls back to 6.
        long backupLba = 6;
        if (primaryAuthoritative && primBoot.BackupBootSector is > 0 and < 65535 && primBoot.BackupBootSector < primBoot.ReservedSectors)
            backupLba = primBoot.BackupBootSector;

        Fat32BootSector? backup = recovered?.Boot;
        byte[]? backupSector = null;
        if (recovered == null)
        {
            // The raw backup sector is kept even when it doesn't parse, but it is compared below
            // only after a valid backup was found.
            backupSector = io.ReadSector(backupLba);
            if (backupSector != null)
            {
                var bb = Fat32BootSector.Parse(backupSector, io.GetSectorCount());
                if (bb.IsValid()) backup = bb;
            }
            if (boot == null && backup != null) boot = backup;
        }

        bool? backupMatches = null;
        // An authoritative primary has its backup checked for presence and equality. Otherwise a
        // restore hint is added, but only outside recovered mode.
        if (primaryAuthoritative)
        {
            if (backup == null)
                findings.Add(new VolumeFinding(FindingSeverity.Warning, "backup-boot",
                    $"Backup boot sector at LBA {backupLba}{StringTable.GetString109()}"));
            else
            {
                // Only the first 90 bytes are compared, so differences further into the sector are
                // not flagged.
                backupMatches = Enumerable.Range(0, 90).All(i => primary[i] == backupSector![i]);
                if (backupMatches == false)
                    findings.Add(new VolumeFinding(FindingSeverity.Warning, "boot-mismatch",
                        "Reserved-area sectors (including backup boot sector) differ from primary copy."));
            }
        }
        else if (recovered == null && backup != null)
            findings.Add(new VolumeFinding(FindingSeverity.Warning, "boot-restore",
                $"Boot sector can be reconstructed from backup copy at LBA {backupLba}."));

        // FAT copies
        bool fatDamaged = false;
        // The deeper checks use the chosen geometry, primary or backup. Without one, FSInfo and
        // FAT checks are skipped and fatDamaged stays false.
        if (boot != null)
        {
            int bps = boot.BytesPerSector;
            // FSInfo is checked only for a sector number of 1 to 65,534. All three 32-bit
            // signature words at offsets 0, 484 and 508 must match. An unreadable sector and a bad
            // signature are separate warnings.
            if (boot.FsInfoSector is > 0 and < 65535)
            {
                var fsInfo = io.ReadBytes((long)boot.FsInfoSector * bps, 512);
                if (fsInfo == null)
                    findings.Add(new VolumeFinding(FindingSeverity.Warning, StringTable.GetString167(), StringTable.GetString168()));
                else if (ByteFieldReader.ReadUInt32(fsInfo, 0) != 0x41615252u
                         || ByteFieldReader.ReadUInt32(fsInfo, 484) != 0x61417272u
                         || ByteFieldReader.ReadUInt32(fsInfo, 508) != 0xAA550000u)
                    findings.Add(new VolumeFinding(FindingSeverity.Warning, StringTable.GetString169(), StringTable.GetString170()));
            }

            // At most 1 MiB of each FAT is read. Example: 8,000 FAT sectors of 512 bytes is
            // 4,096,000 bytes, capped to 1,048,576, which the mirror comparison splits into 2,048
            // chunks of 512.
            int size = (int)Math.Min(boot.FatSizeSectors * bps, 1048576L);
            // The first FAT starts right after the reserved sectors. A failed read is critical and
            // skips both the mirror and root-entry checks.
            var f0 = io.ReadBytes((long)boot.ReservedSectors * bps, size);
            if (f0 == null)
            {
                findings.Add(new VolumeFinding(FindingSeverity.Critical, "fat-primary-read", StringTable.GetString172()));
                fatDamaged = true;
            }
            else
            {
                if (boot.FatCount >= 2)
                {
                    // The second FAT starts FatSizeSectors after the first. A failed read only
                    // warns, and each differing 512-byte chunk adds one to syncErrs.
                    var f1 = io.ReadBytes((boot.ReservedSectors + boot.FatSizeSectors) * bps, size);
                    if (f1 == null) findings.Add(new VolumeFinding(FindingSeverity.Warning, "fat-mirror-read", StringTable.GetString174()));
                    else
                    {
                        int syncErrs = 0;
                        for (int o = 0; o < size; o += 512)
                            if (!f0.AsSpan(o, Math.Min(512, size - o)).SequenceEqual(f1.AsSpan(o, Math.Min(512, size - o)))) syncErrs++;
                        if (syncErrs > 0)
                            findings.Add(new VolumeFinding(FindingSeverity.Warning, "fat-mirror-desync",
                                $"FAT copies disagree in {syncErrs.ToString(StringTable.GetString11())} of {(size / 512).ToString(StringTable.GetString11())}{StringTable.GetString178()}"));
                    }
                }

                // FAT32 entries are 4 bytes, so the root cluster's entry sits at RootDirCluster
                // times 4; cluster 2 gives offset 8. An entry past the capped buffer is read
                // straight from disk. The top four bits are masked off because FAT32 entries use
                // 28 bits.
                long rootEntryOffset = boot.RootDirCluster * 4L;
                uint? rootEntry = null;
                if (rootEntryOffset + 4 <= f0.Length)
                    rootEntry = ByteFieldReader.ReadUInt32(f0, (int)rootEntryOffset) & 0x0FFFFFFF;
                else
                {
                    var entryBytes = io.ReadBytes((long)boot.ReservedSectors * bps + rootEntryOffset, 4);
                    if (entryBytes != null)
                        rootEntry = ByteFieldReader.ReadUInt32(entryBytes, 0) & 0x0FFFFFFF;
                }
                // A zero entry marks the root cluster free, and 0x0FFFFFF7 is the FAT32
                // bad-cluster marker; either is critical metadata damage. An unread entry stays
                // null and adds no finding.
                if (rootEntry == 0)
                {
                    findings.Add(new VolumeFinding(FindingSeverity.Critical, StringTable.GetString179(),
                        $"{StringTable.GetString180()}{boot.RootDirCluster}{StringTable.GetString181()}"));
                    fatDamaged = true;
                }
                else if (rootEntry == 0x0FFFFFF7)
                {
                    findings.Add(new VolumeFinding(FindingSeverity.Critical, StringTable.GetString182(),
                        $"{StringTable.GetString180()}{boot.RootDirCluster}{StringTable.GetString183()}"));
                    fatDamaged = true;
                }
            }
        }

        VolumeState state;
        // Precedence matches NTFS, except boot-sector damage means only that the primary isn't
        // authoritative.
        if (!primaryAuthoritative) state = VolumeState.BootSectorDamaged;
        else if (fatDamaged) state = VolumeState.MetadataDamaged;
        else if (findings.Any(f => f.Severity >= FindingSeverity.Warning)) state = VolumeState.Degraded;
        else state = VolumeState.Healthy;

        string summary = state switch
        {
            VolumeState.Healthy => "FAT32 volume is healthy: BPB valid, both FAT copies intact.",
            VolumeState.Degraded => "FAT32 volume has integrity warnings; file allocations may be inconsistent.",
            VolumeState.BootSectorDamaged => backup != null
                ? "FAT32 boot sector damaged or destroyed, but a valid copy can be restored from the backup."
                : "FAT32 boot sector unusable; geometry unknown, manual repair required.",
            _ => "FAT32 FAT metadata integrity cannot be verified."
        };

        var details = new Dictionary<string, string>();
        if (boot != null)
        {
            details["BytesPerSector"] = boot.BytesPerSector.ToString();
            details["SectorsPerCluster"] = boot.SectorsPerCluster.ToString();
            details[StringTable.GetString189()] = boot.ReservedSectors.ToString();
            details[StringTable.GetString190()] = boot.FatCount.ToString();
            details["FatSizeSectors"] = boot.FatSizeSectors.ToString(StringTable.GetString11());
            details["DataStartLba"] = boot.FirstDataSector.ToString(StringTable.GetString11());
            details["RootDirCluster"] = boot.RootDirCluster.ToString();
        }

        // BackupBootLba reports the recovered LBA in recovered mode, otherwise the BPB-derived or
        // default sector, plus the region start.
        return new VolumeReport
        {
            Filesystem = VolumeFs.Fat32, State = state, Summary = summary, StartLba = io.GetStartSector(), SectorCount = io.GetSectorCount(),
            BytesPerSector = boot?.BytesPerSector,
            SectorsPerCluster = boot?.SectorsPerCluster,
            VolumeSectors = boot?.TotalSectors,
            PrimaryBootValid = primaryAuthoritative,
            BackupBootLba = io.GetStartSector() + (recovered?.Lba ?? backupLba),
            BackupBootValid = backup != null,
            BackupMatchesPrimary = backupMatches,
            BootSectorRestorableFromBackup = !primaryAuthoritative && backup != null,
            Findings = findings,
            Details = details,
        };
    }

    #endregion

    #region exFAT

    /// <summary>
    /// Validates the 12-sector main boot region at volume sector 0 and the backup region at volume
    /// sector 12, each including its checksum sector, then compares the two. There is no recovered
    /// mode; whichever region validates supplies the geometry.
    /// </summary>
    private static VolumeReport AnalyzeExFat(SectorReader io, byte[] primary)
    {
        var findings = new List<VolumeFinding>();

        void AddFinding(FindingSeverity severity, string code, string message) => findings.Add(new VolumeFinding(severity, code, message));

        var parsed = ExFatBootSector.Parse(primary, io.GetSectorCount());
        // Regions are addressed in volume sectors of the primary's BytesPerSector when that parsed
        // positive, else the device sector size; both regions use the same size.
        int sectorSize = parsed.BytesPerSector > 0 ? parsed.BytesPerSector : io.GetSectorSize();

        // Reads 12 sectors from the given volume sector, parses the first 512 bytes, and requires
        // every 4-byte word of sector 11 to equal the checksum computed over the region. boot
        // starts as a placeholder so it is assigned on every failure path.
        bool TryRead(long lba, out byte[]? region, out ExFatBootSector boot, out string why)
        {
            why = StringTable.GetString78();
            region = io.ReadBytes(lba * sectorSize, sectorSize * 12);
            boot = new ExFatBootSector(0, 0, 0, 0, 0, 0, 0, 0, 0, new List<string> { StringTable.GetString221() });
            if (region == null) { why = StringTable.GetString221(); return false; }
            boot = ExFatBootSector.Parse(region.AsSpan(0, 512).ToArray(), io.GetSectorCount());
            if (!boot.IsValid()) { why = string.Join("; ", boot.Issues); return false; }
            uint chk = ExFatBootSector.ComputeChecksum(region, sectorSize);
            var checksumStored = region.AsSpan(11 * sectorSize, sectorSize);
            for (int i = 0; i < sectorSize; i += 4)
                if (BitConverter.ToUInt32(checksumStored.Slice(i, 4)) != chk)
                { why = StringTable.GetString222(); return false; }
            return true;
        }

        // Both regions are read even when the primary is valid, so backup status is always known.
        bool primaryOk = TryRead(0, out var primaryRegion, out var primaryBoot, out var primaryWhy);
        bool backupOk = TryRead(12, out var backupRegion, out var backupBoot, out var backupWhy);

        bool? bootEqual = null;
        if (primaryOk && backupOk)
        {
            bootEqual = true;
            // The first 11 sectors are compared byte by byte with the listed offsets skipped; the
            // checksum sectors are not compared.
            for (int i = 0; i < sectorSize * 11; i++)
            {
                if (i is 106 or 107 or 112) continue; // VolumeFlags and PercentInUse legitimately differ
                if (primaryRegion![i] != backupRegion![i]) { bootEqual = false; break; }
            }
            if (bootEqual == false) AddFinding(FindingSeverity.Warning, "boot-mismatch", "Backup VBR differs from main VBR outside mutable fields.");
        }

        if (!primaryOk) AddFinding(FindingSeverity.Critical, "boot-sector",
            $"Primary exFAT boot sector invalid: {primaryWhy}{StringTable.GetString109()}");
        if (!backupOk && primaryOk) AddFinding(FindingSeverity.Warning, "backup-boot",
            $"Backup VBR at LBA 12 {backupWhy}.");
        if (!primaryOk && backupOk) AddFinding(FindingSeverity.Warning, "boot-restore",
            "Primary boot sector corrupt but restorable from LBA 12 backup.");

        // Geometry details come from the primary when it validates, else from the backup, else
        // none are reported.
        var usableBoot = primaryOk ? primaryBoot : backupOk ? backupBoot : null;

        // Only a failed primary counts as boot damage. A failed backup or differing regions
        // degrade the volume. Nothing beyond the boot regions is inspected, so MetadataDamaged
        // never arises here.
        VolumeState state;
        if (!primaryOk)
            state = VolumeState.BootSectorDamaged;
        else if (!backupOk || bootEqual == false)
            state = VolumeState.Degraded;
        else
            state = VolumeState.Healthy;

        string summary = state switch
        {
            VolumeState.Healthy => "exFAT volume is healthy: main BPB and learning-in-action stripes match.",
            VolumeState.Degraded => "exFAT volume has warnings: main and backup BPBs differ.",
            _ => backupOk ? "exFAT boot sector corrupt; backup BPB stripes (LBA 12-23) provide a valid copy; restore is possible."
                          : "exFAT boot sector no longer reachable; manual geometry required."
        };

        var details = new Dictionary<string, string>();
        if (usableBoot != null)
        {
            details["BytesPerSector"] = usableBoot.BytesPerSector.ToString();
            details["SectorsPerCluster"] = usableBoot.SectorsPerCluster.ToString();
            details[StringTable.GetString204()] = usableBoot.VolumeLength.ToString(StringTable.GetString11());
            details["ClusterCount"] = usableBoot.ClusterCount.ToString(StringTable.GetString11());
            details["RootDirCluster"] = usableBoot.FirstClusterOfRoot.ToString();
        }

        // The backup LBA is converted from volume sectors to device sectors. Example: 4,096-byte
        // volume sectors on a 512-byte device with the region at LBA 2,048 give 2,048 + 96 =
        // 2,144.
        return new VolumeReport
        {
            Filesystem = VolumeFs.ExFat, State = state, Summary = summary,
            StartLba = io.GetStartSector(), SectorCount = io.GetSectorCount(),
            BytesPerSector = usableBoot?.BytesPerSector,
            SectorsPerCluster = usableBoot?.SectorsPerCluster,
            VolumeSectors = usableBoot?.VolumeLength,
            PrimaryBootValid = primaryOk,
            BackupBootLba = io.GetStartSector() + 12L * sectorSize / io.GetSectorSize(),
            BackupBootValid = backupOk,
            BackupMatchesPrimary = bootEqual,
            BootSectorRestorableFromBackup = !primaryOk && backupOk,
            Findings = findings,
            Details = details,
        };
    }
    #endregion

    #region Unknown

    /// <summary>
    /// Tries, in order, an NTFS boot sector in the region's last sector, a FAT32 boot sector at
    /// sector 6 and an exFAT boot sector at sector 12, and returns the first hit. Its own
    /// unreadable or unrecognized finding is placed ahead of the analyzer's findings. If nothing is
    /// found, the region is reported Unreadable or Raw.
    /// </summary>
    private static VolumeReport AnalyzeNoFilesystem(SectorReader io, byte[]? firstSector)
    {
        var findings = new List<VolumeFinding>();

        void AddFinding(FindingSeverity severity, string code, string message) => findings.Add(new VolumeFinding(severity, code, message));

        if (firstSector == null) AddFinding(FindingSeverity.Critical, "unreadable", "First sector of partition not readable.");
        else AddFinding(FindingSeverity.Warning, "partition-unrecognized", "No recognized filesystem at scanned offset.");

        long volumeBytes = io.GetSectorCount() * io.GetSectorSize();
        long lastLba = io.GetSectorCount() - 1;
        // With one sector, the last LBA is 0, the primary itself, so the NTFS probe is skipped.
        var lastSector = lastLba > 0 ? io.ReadSector(lastLba) : null;
        if (lastSector != null)
        {
            var bs = NtfsBootSector.Parse(lastSector, volumeBytes);
            if (bs.IsValid())
            {
                // A missing first sector is replaced by a zeroed buffer of the device sector size
                // so the analyzer has a primary to parse; in recovered mode the primary is never
                // authoritative.
                var r = AnalyzeNtfs(io, firstSector ?? new byte[io.GetSectorSize()],
                    recovered: (bs, lastLba));
                // Copies the analyzer's fields, prefixes the summary, and sets PrimaryBootValid to
                // false and BackupBootValid and BootSectorRestorableFromBackup to true.
                return new VolumeReport
                {
                    Filesystem = r.Filesystem, State = r.State, Summary = "Volume detected at end-of-partition (BTOS Append-style layout). " + r.Summary,
                    StartLba = r.StartLba, SectorCount = r.SectorCount, BytesPerSector = r.BytesPerSector,
                    SectorsPerCluster = r.SectorsPerCluster, VolumeSectors = r.VolumeSectors,
                    PrimaryBootValid = false, BackupBootLba = r.BackupBootLba, BackupBootValid = true,
                    MftLba = r.MftLba, MftMirrorLba = r.MftMirrorLba, MftRecordZeroValid = r.MftRecordZeroValid,
                    MirrorMatches = r.MirrorMatches, BootSectorRestorableFromBackup = true,
                    Findings = findings.Concat(r.Findings).ToList(),
                    Details = r.Details,
                };
            }
        }

        var fat32Backup = io.ReadSector(6);
        if (fat32Backup != null)
        {
            var bs = Fat32BootSector.Parse(fat32Backup, io.GetSectorCount());
            // The sector must parse as a valid FAT32 BPB and also pass DetectFilesystem's FAT32
            // test, which requires the 0x55AA trailer.
            if (bs.IsValid() && DetectFilesystem(fat32Backup) == VolumeFs.Fat32)
            {
                var r = AnalyzeFat32(io, firstSector ?? new byte[io.GetSectorSize()], recovered: (bs, 6L));
                return new VolumeReport
                {
                    Filesystem = r.Filesystem, State = r.State, Summary = "Volume detected at sector 6 (installer image layout). " + r.Summary,
                    StartLba = r.StartLba, SectorCount = r.SectorCount, BytesPerSector = r.BytesPerSector,
                    SectorsPerCluster = r.SectorsPerCluster, VolumeSectors = r.VolumeSectors,
                    PrimaryBootValid = false, BackupBootLba = r.BackupBootLba, BackupBootValid = true,
                    BootSectorRestorableFromBackup = true, Findings = findings.Concat(r.Findings).ToList(),
                    Details = r.Details,
                };
            }
        }

        var exFatBackup = io.ReadSector(12);
        // Checks the OEM name first, then reads the full 12-sector region at the parsed sector
        // size. Only the first checksum word is compared with the computed value, whereas TryRead
        // checks every word.
        if (exFatBackup != null && ByteFieldReader.MatchesAscii(exFatBackup, 3, "EXFAT   "))
        {
            var bs = ExFatBootSector.Parse(exFatBackup, io.GetSectorCount());
            if (bs.IsValid())
            {
                var region = io.ReadBytes(12L * bs.BytesPerSector, bs.BytesPerSector * 12);
                if (region != null)
                {
                    uint chk = ExFatBootSector.ComputeChecksum(region, bs.BytesPerSector);
                    if (BitConverter.ToUInt32(region, 11 * bs.BytesPerSector) == chk)
                    {
                        AddFinding(FindingSeverity.Critical, "boot-sector", "Primary boot sector lost; backup at LBA12 BPB parses and checksum matches.");
                        AddFinding(FindingSeverity.Warning, "boot-restore", "Backup VBR valid.");
                        // This report is built here directly, so no Details and no
                        // BackupMatchesPrimary value are set.
                        return new VolumeReport
                        {
                            Filesystem = VolumeFs.ExFat, State = VolumeState.BootSectorDamaged,
                            Summary = "exFAT volume with zeroed main VBR (common in BTOS sync mode); fully restorable from LBA 12.",
                            StartLba = io.GetStartSector(), SectorCount = io.GetSectorCount(), BytesPerSector = bs.BytesPerSector,
                            SectorsPerCluster = bs.SectorsPerCluster, VolumeSectors = bs.VolumeLength,
                            PrimaryBootValid = false, BackupBootLba = io.GetStartSector() + 12L * bs.BytesPerSector / io.GetSectorSize(),
                            BackupBootValid = true, BootSectorRestorableFromBackup = true, Findings = findings,
                        };
                    }
                }
            }
        }

        // Only the first MiB, or the whole region if smaller, is tested for all-zero content; a
        // failed read adds no finding.
        var first1m = io.ReadBytes(0, (int)Math.Min(1048576, volumeBytes));
        if (first1m != null && first1m.All(b => b == 0))
            AddFinding(FindingSeverity.Critical, "partition-empty", "First 1 MB of partition are all zero; partition data destroyed or encrypted at block level.");
        AddFinding(FindingSeverity.Critical, "partition-unknown", "No filesystem signature at NTFS, FAT or exFAT offsets.");

        // An unreadable first sector yields Unreadable; a readable one that matched nothing yields
        // Raw.
        return new VolumeReport
        {
            Filesystem = VolumeFs.Unknown,
            State = firstSector == null ? VolumeState.Unreadable : VolumeState.Raw,
            Summary = firstSector == null ? "Partition data is not readable." : "No recognized filesystem signature; volume needs dedicated recovery or creation.",
            StartLba = io.GetStartSector(),
            SectorCount = io.GetSectorCount(),
            PrimaryBootValid = false,
            BackupBootValid = false,
            Findings = findings,
        };
    }

    #endregion
}
