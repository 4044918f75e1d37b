/*
 * Turns a disk's existing partitions plus requested additions into an MBR or GPT table plan
 * without writing to the device. Plan validates the additions against the usable range, each other
 * and the kept partitions, then hands off to PlanMbr or PlanGpt. Those build the raw sectors and
 * collect them as SectorWrite items inside a TablePlan. PlanGpt uses GptUsableRange for its layout
 * and BuildGptHeader for both headers. Once the caller has applied the writes, Verify re-analyses
 * the device and compares it with the plan's scheme and entry ranges.
 */
using System.Text;
using DiskProbe;
using Resources.Text;
using Belromex.Core.Contracts;
using Belromex.Core;

namespace Belromex.Partitioning;

/// <summary>
/// Plans a new partition table: the existing partitions are kept, the additions are checked against
/// them, and the sectors to write are gathered in a <see cref="TablePlan"/>. Nothing is written here.
/// The target is GPT or MBR; <see cref="Verify"/> checks the disk against the plan after the write.
/// </summary>
public static class PartitionTableBuilder
{
    private const int GptEntryCount = 128;
    private const int GptEntrySize = 128;

    /// <summary>Plans the given additions in the target scheme. Nothing is written to the device.</summary>
    public static TablePlan Plan(IBlockDevice device, PartitionAnalysis existing,
        IReadOnlyList<NewPartition> additions, PartitionScheme target,
        Func<Guid>? newGuid = null)
    {
        // Any other target, such as None or GptDamaged, is rejected before the device is touched.
        if (target is not (PartitionScheme.Gpt or PartitionScheme.Mbr))
            throw new PartitionPlanException(StringTable.GetString253());
        if (additions.Count == 0)
            throw new PartitionPlanException(StringTable.GetString254());
        // Callers may pass their own GUID generator; otherwise each new GUID comes from
        // Guid.NewGuid.
        newGuid ??= Guid.NewGuid;

        int sectorSize = device.LogicalSectorSize;
        // Integer division drops any trailing partial sector from the capacity.
        long totalSectors = device.CapacityBytes / sectorSize;
        var notes = new List<string>();

        // Every existing partition is kept; an MBR extended container only when the target is MBR.
        var kept = existing.Partitions.Where(p => !p.IsExtendedContainer || target == PartitionScheme.Mbr).ToList();
        if ((existing.Scheme is PartitionScheme.None or PartitionScheme.GptDamaged)
            && existing.Partitions.Count == 0)
        {
            kept.Clear();
        }

        (long First, long Last) usable = target == PartitionScheme.Gpt
            ? GptUsableRange(sectorSize, totalSectors)
            : (1, totalSectors - 1);

        // The additions are checked in start order: each must have sectors, lie in the usable range
        // and overlap neither the addition before it nor a kept partition.
        var newSorted = additions.OrderBy(a => a.StartLba).ToList();
        // Because the list is sorted by start and the loop throws at the first overlap, every
        // earlier addition ends before the next one starts. The previous addition therefore has
        // the largest end so far, so comparing against it alone covers every earlier one.
        for (int i = 0; i < newSorted.Count; i++)
        {
            var candidate = newSorted[i];
            long start = candidate.StartLba;
            long end = candidate.EndLba;
            if (candidate.SectorCount <= 0)
                throw new PartitionPlanException(StringTable.GetString255()
                    + start.ToString(StringTable.GetString119())
                    + StringTable.GetString256());
            // The bounds are inclusive. For GPT on 512-byte sectors, an addition must lie within
            // 34 to totalSectors-34.
            if (start < usable.First || end > usable.Last)
                throw new PartitionPlanException(StringTable.GetString255()
                    + start.ToString(StringTable.GetString119())
                    + StringTable.GetString249()
                    + end.ToString(StringTable.GetString119())
                    + StringTable.GetString257()
                    + usable.First.ToString(StringTable.GetString119())
                    + StringTable.GetString249()
                    + usable.Last.ToString(StringTable.GetString119())
                    + StringTable.GetString133());
            if (i > 0 && start <= newSorted[i - 1].EndLba)
                throw new PartitionPlanException(StringTable.GetString258()
                    + newSorted[i - 1].StartLba.ToString(StringTable.GetString119())
                    + StringTable.GetString259()
                    + start.ToString(StringTable.GetString119())
                    + StringTable.GetString260());
            // This is an inclusive overlap test. An addition spanning 100..200 clashes with a kept
            // partition spanning 200..300, because both contain sector 200.
            var clash = kept.FirstOrDefault(p => start <= p.EndLba && end >= p.StartLba);
            if (clash != null)
                throw new PartitionPlanException(StringTable.GetString255()
                    + start.ToString(StringTable.GetString119())
                    + StringTable.GetString249()
                    + end.ToString(StringTable.GetString119())
                    + StringTable.GetString261()
                    + clash.Index
                    + StringTable.GetString135()
                    + clash.StartLba.ToString(StringTable.GetString119())
                    + StringTable.GetString249()
                    + clash.EndLba.ToString(StringTable.GetString119())
                    + StringTable.GetString133());
        }

        return target == PartitionScheme.Mbr
            ? PlanMbr(device, existing, kept, newSorted, sectorSize, totalSectors, notes)
            : PlanGpt(device, existing, kept, newSorted, sectorSize, totalSectors, notes, newGuid);
    }

    // ───────────────────────────────────────────────────────────── MBR

    private static TablePlan PlanMbr(IBlockDevice device, PartitionAnalysis existing,
        List<PartitionInfo> kept, List<NewPartition> additions, int sectorSize,
        long totalSectors, List<string> notes)
    {
        // A disk that already holds GPT, or only a protective MBR, cannot be planned as MBR.
        if (existing.Scheme == PartitionScheme.Gpt || existing.ProtectiveMbr)
            throw new PartitionPlanException(StringTable.GetString262());
        // MBR entries store their start and sector count as 32-bit values, so anything larger
        // cannot be encoded.
        foreach (var a in additions)
            if (a.StartLba > uint.MaxValue || a.SectorCount > uint.MaxValue)
                throw new PartitionPlanException(StringTable.GetString263());

        // When a signed sector 0 exists it is reused, which keeps its boot code and its present
        // entries.
        var mbr = existing.MbrSignaturePresent
            ? device.ReadSectors(0, 1).ToArray()
            : new byte[sectorSize];
        if (!existing.MbrSignaturePresent)
        {
            // A fresh sector gets a random 4-byte value at 0x1B8, and a note records this.
            BitConverter.GetBytes(Random.Shared.Next()).CopyTo(mbr, 0x1B8);
            notes.Add(StringTable.GetString264());
        }
        // 0x55 0xAA is the boot signature at the end of the MBR sector.
        mbr[510] = 0x55;
        mbr[511] = 0xAA;

        // A slot counts as free only when both its type byte (entry offset 4) and its sector count
        // (entry offset 12) are zero.
        var freeSlots = Enumerable.Range(0, 4)
            .Where(slot => mbr[0x1BE + slot * 16 + 4] == 0 && BitConverter.ToUInt32(mbr, 0x1BE + slot * 16 + 12) == 0)
            .ToList();
        if (freeSlots.Count < additions.Count)
            throw new PartitionPlanException(StringTable.GetString265()
                + freeSlots.Count
                + StringTable.GetString266()
                + additions.Count
                + StringTable.GetString267());

        // Kept partitions are already present in the reused sector, so they only enter the entry
        // list and are not rewritten.
        var entries = kept.Select(p => new PlanEntry(p.StartLba, p.EndLba, MbrTypeOf(p),
            Guid.Empty, Guid.Empty, p.Name ?? StringTable.GetString252(), 0, p.IsBootable, false)).ToList();

        // Additions, already in start order, fill the free slots in slot order.
        for (int i = 0; i < additions.Count; i++)
        {
            var add = additions[i];
            int slot = freeSlots[i];
            byte type = TypeForFs(add.Filesystem);
            int off = 0x1BE + slot * 16;
            mbr[off + 0] = 0x00;                       // not active
            // The CHS fields get a fixed pattern, and the location lives only in the LBA fields at
            // +8 and +12.
            mbr[off + 1] = 0xFE; mbr[off + 2] = 0xFF; mbr[off + 3] = 0xFF;
            mbr[off + 4] = type;
            mbr[off + 5] = 0xFE; mbr[off + 6] = 0xFF; mbr[off + 7] = 0xFF;
            BitConverter.GetBytes((uint)add.StartLba).CopyTo(mbr, off + 8);
            BitConverter.GetBytes((uint)add.SectorCount).CopyTo(mbr, off + 12);
            entries.Add(new PlanEntry(add.StartLba, add.EndLba, type, Guid.Empty, Guid.Empty,
                add.Label, 0, false, true));
        }

        // The MBR plan consists of exactly one write, a single sector at LBA 0.
        return new TablePlan
        {
            Scheme = PartitionScheme.Mbr,
            SectorSize = sectorSize,
            TotalSectors = totalSectors,
            Entries = entries,
            Warnings = notes,
            Writes = new[] { new SectorWrite(0, mbr, StringTable.GetString268()) }
        };
    }

    /// <summary>
    /// A four-character TypeId has its last two characters parsed as hex, so "0x83" gives 0x83. Any
    /// other form falls back to 0x07.
    /// </summary>
    private static byte MbrTypeOf(PartitionInfo p)
    {
        if (p.TypeId.Length == 4 && byte.TryParse(p.TypeId.AsSpan(2), System.Globalization.NumberStyles.HexNumber, null, out var t))
            return t;
        return 0x07;
    }

    /// <summary>
    /// Filesystems other than the three FAT variants all map to 0x07.
    /// </summary>
    private static byte TypeForFs(FilesystemHint fs) => fs switch
    {
        FilesystemHint.Fat32 => 0x0C,
        FilesystemHint.Fat16 => 0x0E,
        FilesystemHint.Fat12 => 0x01,
        _ => 0x07
    };

    // ───────────────────────────────────────────────────────────── GPT

    /// <summary>The first and last usable LBA of a GPT with 128 entries of 128 bytes.</summary>
    private static (long first, long last) GptUsableRange(int sectorSize, long totalSectors)
    {
        // This rounds the 16384-byte entry array up to whole sectors. 512-byte sectors give 32
        // table sectors, so first = 34 and last = totalSectors-34. 4096-byte sectors give 4, so
        // first = 6 and last = totalSectors-6.
        int tableSectors = (GptEntryCount * GptEntrySize + sectorSize - 1) / sectorSize;
        return (2 + tableSectors, totalSectors - 2 - tableSectors);
    }

    private static TablePlan PlanGpt(IBlockDevice device, PartitionAnalysis existing,
        List<PartitionInfo> kept, List<NewPartition> additions, int sectorSize,
        long totalSectors, List<string> notes, Func<Guid> newGuid)
    {
        // Conversion from MBR to GPT is refused while MBR partitions would be kept.
        if (existing.Scheme == PartitionScheme.Mbr && kept.Count > 0)
            throw new PartitionPlanException(StringTable.GetString269());

        var (first, last) = GptUsableRange(sectorSize, totalSectors);
        int tableSectors = (GptEntryCount * GptEntrySize + sectorSize - 1) / sectorSize;
        // The disk GUID comes from the primary header, then the backup, and a new one is generated
        // only when neither header supplies it.
        var diskGuid = existing.GptPrimary?.DiskGuid
                       ?? existing.GptBackup?.DiskGuid
                       ?? newGuid();
        if (existing.GptPrimary?.DiskGuid is null && existing.GptBackup?.DiskGuid is null)
            notes.Add(StringTable.GetString270());

        var entries = new List<PlanEntry>();
        foreach (var partition in kept)
        {
            // Kept partitions must carry a GUID type id. An MBR-style id such as "0x07" fails
            // here.
            if (!Guid.TryParse(partition.TypeId, out var typeGuid))
                throw new PartitionPlanException(StringTable.GetString271() + partition.Index + StringTable.GetString272());
            // A kept partition outside the GPT usable range would collide with the entry arrays or
            // headers.
            if (partition.StartLba < first || partition.EndLba > last)
                throw new PartitionPlanException(StringTable.GetString271() + partition.Index + StringTable.GetString273());
            entries.Add(new PlanEntry(partition.StartLba, partition.EndLba, 0, typeGuid,
                partition.UniqueId ?? newGuid(), partition.Name ?? StringTable.GetString252(),
                partition.GptAttributes, false, false));
        }
        foreach (var add in additions)
            entries.Add(new PlanEntry(add.StartLba, add.EndLba, 0, GptHeaderReader.BasicDataTypeGuid,
                newGuid(), add.Label, 0, false, true));

        // The array has room for exactly 128 entries, so more than that cannot be written.
        if (entries.Count > GptEntryCount)
            throw new PartitionPlanException(StringTable.GetString274());

        // Entries are written in start order.
        entries.Sort((a, b) => a.StartLba.CompareTo(b.StartLba));

        var entryArrayBytes = new byte[GptEntryCount * GptEntrySize];
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            int off = i * GptEntrySize;
            e.GptType.ToByteArray().CopyTo(entryArrayBytes, off);
            e.GptUnique.ToByteArray().CopyTo(entryArrayBytes, off + 16);
            BitConverter.GetBytes(e.StartLba).CopyTo(entryArrayBytes, off + 32);
            BitConverter.GetBytes(e.EndLba).CopyTo(entryArrayBytes, off + 40);
            BitConverter.GetBytes(e.GptAttributes).CopyTo(entryArrayBytes, off + 48);
            // The name field spans bytes 56..127 of the entry, which is 72 bytes, or 36 UTF-16
            // characters. Longer names are cut to fit, and unused bytes stay zero.
            var name = Encoding.Unicode.GetBytes(e.Name.Length > 36 ? e.Name[..36] : e.Name);
            Array.Copy(name, 0, entryArrayBytes, off + 56, name.Length);
        }

        // This buffer is padded to whole sectors for the write. The CRC, however, covers only the
        // 16384-byte array that the header's count and size describe.
        var arrayWrite = new byte[tableSectors * sectorSize];
        Array.Copy(entryArrayBytes, arrayWrite, entryArrayBytes.Length);
        var arrayCrc = Crc32.Compute(entryArrayBytes);

        // The primary header sits at LBA 1 and points to the backup at the last sector, with its
        // entries at LBA 2.
        var primary = BuildGptHeader(sectorSize, 1, totalSectors - 1, first, last,
            diskGuid, 2, arrayCrc);
        // The backup header swaps the current and backup LBAs. Its entry array ends just before
        // it: on 512-byte sectors it spans totalSectors-33 to totalSectors-2.
        var backup = BuildGptHeader(sectorSize, totalSectors - 1, 1, first, last,
            diskGuid, totalSectors - 1 - tableSectors, arrayCrc);

        var pmbr = new byte[sectorSize];
        var oldPmbr = existing.MbrSignaturePresent ? device.ReadSectors(0, 1) : null;
        // Only the first 440 bytes, the boot code area, are carried over. The rest of the old
        // sector, including all four partition slots, is left zero.
        if (oldPmbr is not null) Array.Copy(oldPmbr, pmbr, 440);
        pmbr[0x1BF] = 0x00;
        pmbr[0x1C0] = 0x02; // CHS 0/0/2
        pmbr[0x1C1] = 0x00;
        // 0xEE marks the single protective entry that covers the disk from LBA 1.
        pmbr[0x1C2] = 0xEE;
        pmbr[0x1C3] = 0xFF; pmbr[0x1C4] = 0xFF; pmbr[0x1C5] = 0xFF;
        BitConverter.GetBytes(1u).CopyTo(pmbr, 0x1C6);
        // The size is clamped to the 32-bit field. A disk of 1,000,000 sectors records 999,999,
        // and anything beyond 2^32 sectors records uint.MaxValue.
        BitConverter.GetBytes((uint)Math.Min(totalSectors - 1, uint.MaxValue)).CopyTo(pmbr, 0x1CA);
        pmbr[510] = 0x55;
        pmbr[511] = 0xAA;

        // Five writes are planned: the protective MBR, the primary header, the primary array, the
        // backup array and the backup header.
        return new TablePlan
        {
            Scheme = PartitionScheme.Gpt,
            SectorSize = sectorSize,
            TotalSectors = totalSectors,
            Entries = entries,
            Warnings = notes,
            Writes = new[]
            {
                new SectorWrite(0, pmbr, StringTable.GetString275()),
                new SectorWrite(1, primary, StringTable.GetString276()),
                new SectorWrite(2, arrayWrite, StringTable.GetString277()),
                new SectorWrite(totalSectors - 1 - tableSectors, arrayWrite, StringTable.GetString278()),
                new SectorWrite(totalSectors - 1, backup, StringTable.GetString279())
            }
        };
    }

    private static byte[] BuildGptHeader(int sectorSize, long currentLba, long backupLba,
        long first, long last, Guid diskGuid, long entryLba, uint arrayCrc)
    {
        var h = new byte[sectorSize];
        // Fields follow the GPT header layout: signature, revision 1.0 at 8, header size at 12,
        // own and alternate LBA at 24 and 32, usable range at 40 and 48, disk GUID at 56, and
        // array location, count, entry size and CRC from 72.
        Encoding.ASCII.GetBytes(StringTable.GetString80()).CopyTo(h, 0);
        BitConverter.GetBytes(0x00010000u).CopyTo(h, 8);
        BitConverter.GetBytes(GptHeaderReader.HeaderSize).CopyTo(h, 12);
        BitConverter.GetBytes(currentLba).CopyTo(h, 24);
        BitConverter.GetBytes(backupLba).CopyTo(h, 32);
        BitConverter.GetBytes(first).CopyTo(h, 40);
        BitConverter.GetBytes(last).CopyTo(h, 48);
        diskGuid.ToByteArray().CopyTo(h, 56);
        BitConverter.GetBytes(entryLba).CopyTo(h, 72);
        BitConverter.GetBytes(GptEntryCount).CopyTo(h, 80);
        BitConverter.GetBytes(GptEntrySize).CopyTo(h, 84);
        BitConverter.GetBytes(arrayCrc).CopyTo(h, 88);
        // The header CRC is computed last, while its own field at 16 is still zero, because the
        // CRC must be taken over the header with that field cleared.
        BitConverter.GetBytes(Crc32.Compute(h.AsSpan(0, GptHeaderReader.HeaderSize))).CopyTo(h, 16);
        return h;
    }

    // ───────────────────────────────────────────────────────────── Verify

    /// <summary>
    /// Analyses the disk again after the write and checks it against the plan: the same scheme, the
    /// same partition ranges (extended containers aside) and no critical finding.
    /// </summary>
    public static (bool ok, string message) Verify(IBlockDevice device, TablePlan plan)
    {
        var after = PartitionAnalyzer.Analyze(device);
        // Extended containers are left out on the disk side, just as entries of types 0x05, 0x0F
        // and 0x85 are left out on the plan side, so that the two sorted range lists are
        // comparable.
        var onDisk = after.Partitions.Where(p => !p.IsExtendedContainer)
            .Select(p => (p.StartLba, p.EndLba)).OrderBy(r => r).ToList();
        var wanted = plan.Entries.Where(e => e.MbrType != 0x05 && e.MbrType != 0x0F && e.MbrType != 0x85)
            .Select(e => (e.StartLba, e.EndLba)).OrderBy(r => r).ToList();

        // The checks run in order and the first failure is returned: scheme, then exact range
        // equality, then the first critical finding.
        if (after.Scheme != plan.Scheme)
            return (false, StringTable.GetString280() + after.Scheme + StringTable.GetString281()
                + plan.Scheme + StringTable.GetString183());
        if (!onDisk.SequenceEqual(wanted))
            return (false, StringTable.GetString282());
        if (after.HasCriticalFindings)
            return (false, StringTable.GetString283() + after.Findings.First(f => f.Severity == FindingSeverity.Critical).Message);
        return (true, StringTable.GetString284() + after.Scheme + StringTable.GetString285()
            + onDisk.Count + StringTable.GetString286());
    }
}

/// <summary>
/// A run of sectors that the write will change, saved to the backup file first so that it can be
/// restored.
/// </summary>
public sealed record BackupRange(long Lba, int Count);
