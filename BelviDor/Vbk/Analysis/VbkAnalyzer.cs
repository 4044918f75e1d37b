/*
 * Builds an AnalysisReport for one .vbk file by opening it through VbkStorage and walking its
 * metadata. Analyze records file-system facts first, then either maps an open failure to an
 * outcome and returns early, or goes on to the slots, header, block index and directory tree. It
 * then reads every entry of each top-level folder with ReadFile and ParseVbkMeta. Later stages can
 * overwrite the outcome set right after opening. FinalizeReport and AssessRecoverability run last
 * because they turn the collected repairs, notes, slot states and per-file results into
 * indicators, recovered objects and the recoverability text.
 */
using System.Text.RegularExpressions;
using App.Localization;
using BelviDor.Core;
using BelviDor.Core.Results;
using BelviDor.Utilities;

namespace BelviDor.Vbk.Analysis;

/// <summary>
/// Runs the read-only forensic pass over a .vbk file and produces an <see cref="AnalysisReport"/>.
/// </summary>
public static partial class VbkAnalyzer
{
    /// <summary>
    /// Returns a report for every open failure and every metadata failure instead of throwing. Only
    /// cancellation through ct escapes, and it can be raised at several points during the read.
    /// </summary>
    public static AnalysisReport Analyze(string path, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // A missing file does not throw here. Its size becomes 0 and both dates become null, so
        // the open below is what reports the problem.
        var fileInfo = new FileInfo(path);
        var report = new AnalysisReport
        {
            FilePath = fileInfo.FullName,
            FileName = fileInfo.Name,
            FileSize = fileInfo.Exists ? fileInfo.Length : 0,
            Created = fileInfo.Exists ? fileInfo.CreationTime : null,
            Modified = fileInfo.Exists ? fileInfo.LastWriteTime : null,
            AnalyzedAt = DateTime.Now,
            EngineVersion = Branding.Version
        };

        var kind = VeeamFileName.Kind(path);
        // Maps the kind taken from the file name onto a display type. A name matching none of the
        // three known kinds gets the fallback value, which is replaced after the directory walk at
        // the end of Analyze.
        report.BackupType = kind == StringTable.Text141() ? StringTable.Text165()
            : kind == StringTable.Text142() ? StringTable.Text166()
            : kind == StringTable.Text143() ? StringTable.Text167()
            : StringTable.Text164();
        var appendedSuffix = VeeamFileName.AppendedSuffix(path);
        // A non-null suffix only adds a critical indicator. Analysis still continues on the same
        // path.
        if (appendedSuffix is not null)
        {
            report.Indicators.Add(new Indicator(IndicatorSeverity.Critical,
                $"File name ends with '{appendedSuffix}' — an added tag like this is what breaks Veeam's own parser and is how a converted CLOUD repository turns up. The standard name is recognised here, but this is no longer the path Veeam recorded and it should be renamed."));
        }

        progress?.Report("Reading header");
        VbkStorage storage;
        try
        {
            storage = VbkStorage.Open(path);
        }
        catch (VbkFormatException ex)
        {
            // Maps each open failure to its own outcome. Any failure value not listed falls
            // through to NotRecognized.
            report.Outcome = ex.Failure switch
            {
                VbkOpenFailure.EmptyFile => AnalysisOutcome.Empty,
                VbkOpenFailure.NeverWritten => AnalysisOutcome.NeverWritten,
                VbkOpenFailure.MetadataDestroyed => AnalysisOutcome.MetadataDestroyed,
                VbkOpenFailure.HeaderUninterpretable => AnalysisOutcome.Uninterpretable,
                VbkOpenFailure.DataTruncated => AnalysisOutcome.TruncatedCapture,
                _ => AnalysisOutcome.NotRecognized
            };
            report.OutcomeText = ex.Message;
            // Empty and never-written files are reported as Info rather than Critical, since they
            // hold no data rather than damaged data.
            report.Indicators.Add(new Indicator(
                ex.Failure == VbkOpenFailure.EmptyFile || ex.Failure == VbkOpenFailure.NeverWritten
                    ? IndicatorSeverity.Info
                    : IndicatorSeverity.Critical, ex.Message));
            // The whole file is the only object listed. It is Corrupted when only the metadata was
            // destroyed and CorruptedNotAccessible for every other failure.
            report.Objects.Add(new RecoveredObject(
                "File", null, null, "This file",
                ex.Failure == VbkOpenFailure.MetadataDestroyed
                    ? RecoveryStatus.Corrupted
                    : RecoveryStatus.CorruptedNotAccessible,
                Confidence.Confirmed, ex.Message));
            report.Recoverability = ex.Failure switch
            {
                VbkOpenFailure.NeverWritten or VbkOpenFailure.EmptyFile
                    => "There is nothing to recover – this file never held any backup data.",
                VbkOpenFailure.MetadataDestroyed
                    => "The metadata area is gone; the backups themselves are probably intact on disk but cannot be located directly.",
                _ => "This file cannot be recovered; manually sift the original media for more information."
            };
            // Nothing past this point runs without an opened storage, so slots, blocks and VMs
            // stay empty in this report.
            return report;
        }

        // The using disposes storage on every later return, including the never-written and
        // directory-failure exits.
        using (storage)
        {
            ct.ThrowIfCancellationRequested();

            // This is a provisional outcome. The block-index, uninitialized-header and
            // directory-tree checks below can replace it.
            report.Outcome = storage.Repairs.Count > 0 ? AnalysisOutcome.ReadableWithRepairs : AnalysisOutcome.Readable;
            report.OutcomeText = storage.Repairs.Count > 0
                ? "Recoverable – the primary metadata area is unusable and the data was reached through a fallback"
                : "Healthy – every checksum verified";

            report.Repairs.AddRange(storage.Repairs);
            report.Notes.AddRange(storage.Notes);
            report.FormatVersion = storage.FormatVersion;
            report.BlockSize = storage.BlockSize;
            // An empty digest type is stored as null so the report does not carry a blank value.
            report.DigestType = string.IsNullOrEmpty(storage.Header.DigestType) ? null : storage.Header.DigestType;
            report.HeaderAssumed = storage.HeaderAssumed;
            report.MetadataBanks = storage.Slot.Banks.Count;
            report.RecordedFileSize = (long)storage.Slot.StorageEof;

            foreach (var slot in storage.AllSlots)
            {
                // The last argument flags the slot VbkStorage chose, found by reference comparison
                // with storage.Slot.
                report.Slots.Add(new SlotInfo(slot.Offset, slot.CrcOk, slot.Version, slot == storage.Slot));
            }

            // The header is listed as the fixed range from offset 0 of 4096 bytes. It is Corrupted
            // only when the layout had to be assumed.
            report.Objects.Add(new RecoveredObject(
                "File header", 0, 4096, "This file",
                storage.HeaderAssumed ? RecoveryStatus.Corrupted : RecoveryStatus.Recovered,
                Confidence.Confirmed,
                storage.HeaderAssumed ? "Unreadable – the format version couldn't be confirmed, so the 4 KB layout used below is a guess. Worth verifying before trusting any fallback." : null));
            foreach (var slot in storage.AllSlots)
            {
                // Each slot gets its own object. A passing checksum is marked Verified, while a
                // failing one is only Confirmed as corrupt.
                report.Objects.Add(new RecoveredObject(
                    $"Snapshot 0x{slot.Offset:X}", slot.Offset, null, "Backup file list",
                    slot.CrcOk ? RecoveryStatus.Recovered : RecoveryStatus.Corrupted,
                    slot.CrcOk ? Confidence.Verified : Confidence.Confirmed,
                    slot.CrcOk ? null : "Checksum doesn't match – likely overwritten."));
            }

            try
            {
                // Reading StoreCount can throw VbkMetadataException. The catch records the
                // destroyed index but does not return, so the directory tree is still attempted.
                report.StoredBlocks = storage.StoreCount;
                report.Objects.Add(new RecoveredObject("Block index", null, null, "This file", RecoveryStatus.Recovered, Confidence.Confirmed, null));
            }
            catch (VbkMetadataException ex)
            {
                report.Outcome = AnalysisOutcome.MetadataDestroyed;
                report.OutcomeText = "The backup list is gone – the block index (IDX) is destroyed";
                report.Indicators.Add(new Indicator(
                    IndicatorSeverity.Critical, "Block index destroyed: " + ex.Message));
                report.Objects.Add(new RecoveredObject("Block index", null, null, "This file", RecoveryStatus.Corrupted, Confidence.Confirmed, ex.Message));
            }

            // The initialized flag is trusted only when the header was really read and passed its
            // sanity check. With zero stored blocks the file is treated as never written and the
            // report returns before any directory read. With blocks present it only warns and
            // continues.
            if (!storage.HeaderAssumed && storage.Header.Sane && storage.Header.Initialized == 0)
            {
                if (report.StoredBlocks == 0)
                {
                    report.Outcome = AnalysisOutcome.NeverWritten;
                    report.OutcomeText = "The file exists but was never written with data";
                    report.Indicators.Add(new Indicator(IndicatorSeverity.Warning, "The header belongs to a file that Veeam touched but never filled in, e.g. after a cancelled backup."));
                    report.Recoverability = "There is nothing to recover – this file never held any backup data.";
                    return report;
                }
                report.Indicators.Add(new Indicator(IndicatorSeverity.Warning,
                    "The 'initialized' flag was 0 but the rest of the header was intact. This is the normal state for a file still being written when the job was cut off – the data read below may be incomplete."));
            }

            progress?.Report("Reading directory tree");
            IReadOnlyList<DirEntry> root;
            try
            {
                // A failure here ends analysis, since without the tree no VM folder or file can be
                // enumerated.
                root = storage.ReadDirectory();
            }
            catch (VbkMetadataException ex)
            {
                report.Outcome = AnalysisOutcome.MetadataDestroyed;
                report.OutcomeText = "The backup list is gone – the directory tree is destroyed";
                report.Indicators.Add(new Indicator(
                    IndicatorSeverity.Critical, "Directory tree destroyed: " + ex.Message));
                report.Recoverability = "The block store itself may still be intact; recovery would have to search the raw data for known backup file formats without its index.";
                return report;
            }

            var anyIncrement = false;
            // Only folders at the root are treated as VMs. Root-level files are not read.
            foreach (var vmDir in root.Where(d => d.IsFolder))
            {
                ct.ThrowIfCancellationRequested();
                var files = new List<BackupFileInfo>();
                // The name is reset for each folder, so one VM's .vbkMeta never names another VM.
                string? vmName = null;

                foreach (var child in vmDir.Children)
                {
                    ct.ThrowIfCancellationRequested();

                    if (child is { Name: ".vbkMeta", IsFile: true })
                    {
                        // Metadata documents are read only up to 16 MiB, and a null result is
                        // skipped. The .vbkMeta entry is still added to the file list below like
                        // any other child.
                        var meta = storage.ReadSmallFile(child, 16 * 1024 * 1024);
                        if (meta != null)
                            ParseVbkMeta(report, System.Text.Encoding.UTF8.GetString(meta), ref vmName);
                    }

                    // The flag is collected across all VMs and decides the backup type when the
                    // file name gave none.
                    anyIncrement |= child.IsIncrement;
                    files.Add(ReadFile(storage, vmDir, child, progress));
                }

                report.Vms.Add(new VmInfo(vmDir.Name, vmName, files));
            }

            if (report.BackupType == StringTable.Text164())
                report.BackupType = anyIncrement ? StringTable.Text196() : StringTable.Text195();

            FinalizeReport(report);
            AssessRecoverability(report);
            return report;
        }
    }

    private static BackupFileInfo ReadFile(VbkStorage storage, DirEntry vmDir, DirEntry file, IProgress<string>? progress)
    {
        // The role is decided in order. Virtual disks come first, then disk-like name endings,
        // then the exact metadata names or the prefix that yield "File", and everything else gets
        // the last value.
        var role = file.IsVirtualDisk
            ? StringTable.Text197()
            : file.Name.EndsWith(StringTable.Text198(), StringComparison.OrdinalIgnoreCase) ||
              file.Name.EndsWith(StringTable.Text199(), StringComparison.OrdinalIgnoreCase) ||
              file.Name.EndsWith(StringTable.Text200(), StringComparison.OrdinalIgnoreCase) ||
              file.Name.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase) ||
              (file.Name.EndsWith(StringTable.Text202(), StringComparison.OrdinalIgnoreCase) && file.Name.Contains(StringTable.Text203(), StringComparison.OrdinalIgnoreCase))
                ? StringTable.Text204()
                : file.Name == ".vbkMeta" || file.Name == StringTable.Text205() || file.Name == StringTable.Text206() || file.Name == StringTable.Text207()
                  || file.Name.StartsWith(StringTable.Text208(), StringComparison.Ordinal)
                    ? "File"
                    : StringTable.Text209();

        // A metadata failure while reading one table is kept as text. The other files of the VM
        // are still read, and FinalizeReport later raises it as a critical indicator.
        string? tableError = null;
        long total = 0, sparse = 0;
        try
        {
            if (file.IsVirtualDisk && progress != null)
                progress.Report($"Reading block table of {file.Name}...");
            if (file.IsFile)
            {
                // Only complete files are read by block table and only increments by their change
                // list. Any other entry keeps total and sparse at 0.
                foreach (var block in storage.ReadBlockTable(file))
                {
                    total++;
                    if (block.Sparse) sparse++;
                }
            }
            else if (file.IsIncrement)
            {
                foreach (var (_, block) in storage.ReadIncrement(file))
                {
                    total++;
                    if (block.Sparse) sparse++;
                }
            }
        }
        catch (VbkMetadataException ex)
        {
            tableError = ex.Message;
        }

        ulong? diskSize = null;

        if (file.IsVirtualDisk && file.Name.EndsWith(".flat", StringComparison.OrdinalIgnoreCase))
        {
            // Strips the five characters of ".flat" to find the sibling descriptor in the same
            // folder. For example, "disk.flat" looks for "disk.vmdk", and the match must be a
            // file.
            var descriptorName = file.Name[..^5] + ".vmdk";
            var descriptor = vmDir.Children.FirstOrDefault(c => c.Name == descriptorName && c.IsFile);
            if (descriptor != null)
            {
                var bytes = storage.ReadSmallFile(descriptor, 1024 * 1024);
                if (bytes != null)
                {
                    // Sum of the sector counts of every 'RW <sectors> <type> "<name>"' extent line.
                    ulong blocks = 0;
                    foreach (Match m in ExtentRegex().Matches(System.Text.Encoding.UTF8.GetString(bytes)))
                        blocks += ulong.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    if (blocks > 0) diskSize = blocks * 512; // sector is a fixed 512 B, not the store block size
                }
            }
        }

        // Stored entries are all entries minus sparse ones. For example, 10 table entries with 3
        // sparse gives 7 stored.
        return new(file.Name, role, file.Size, file.IsIncrement, total, sparse, total - sparse, diskSize, tableError);
    }

    /// <summary>
    /// Reads the VM name, job name, backup date, recorded job failure and encryption state from a `.vbkMeta` document.
    /// </summary>
    private static void ParseVbkMeta(AnalysisReport report, string xml, ref string? vmName)
    {
        // Returns the first matching attribute value in the text, or null. The \b after the
        // element stops <Info from matching <InfoX, and the \b before the attribute stops
        // StartTime from matching inside JobStartTime. Only double-quoted values are captured.
        static string? Get(string xml, string element, string attribute)
        {
            var m = Regex.Match(xml, $"<{element}\\b[^>]*\\b{attribute}=\"([^\"]*)\"", RegexOptions.NonBacktracking);
            // Attribute values are XML-escaped, so entities such as &amp; are decoded before use.
            return m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        // The ??= assignments let the first .vbkMeta that supplies a value win. Later documents
        // only fill fields that are still empty.
        vmName ??= Get(xml, "Configuration", "VmName");
        report.VmName ??= vmName;
        report.JobName ??= Get(xml, "BackupJobInfo", "JobName");

        // The start time is looked up on three elements in order. It is accepted only if it parses
        // in the round-trip "o" format, so a malformed value leaves BackupDate unset for a later
        // document to fill.
        string? startTime = Get(xml, "Info", "StartTime") ?? Get(xml, "BackupJobInfo", "StartTime") ?? Get(xml, "Configuration", "StartTime");
        if (!report.BackupDate.HasValue && startTime != null &&
            DateTime.TryParseExact(startTime, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var started))
            report.BackupDate = started;

        string? status = Get(xml, "Configuration", "status");
        string? result = Get(xml, "Configuration", "result");
        if (status != null || result != null)
            report.JobRecordedAsFailed = report.JobRecordedAsFailed.GetValueOrDefault() || status == "Failed" || result == StringTable.Text222();

        string? cryptoKey = Get(xml, "BackupJobInfo", "CryptoKeyId");
        // The encryption state is left null unless the attribute is present.
        if (cryptoKey != null)
            report.BackupEncrypted = cryptoKey != "00000000-0000-0000-0000-000000000000";
    }

    private static void FinalizeReport(AnalysisReport report)
    {
        // Repairs always become warnings. Notes become warnings only when their text marks a parse
        // issue or a rejected structure, and Info otherwise.
        foreach (var repair in report.Repairs)
            report.Indicators.Add(new Indicator(IndicatorSeverity.Warning, repair));
        foreach (var note in report.Notes)
            report.Indicators.Add(new Indicator(
                note.StartsWith("Storage parse issue", StringComparison.Ordinal) || note.Contains("rejected as corrupt")
                    ? IndicatorSeverity.Warning
                    : IndicatorSeverity.Info, note));

        // For example, 1 bad slot out of 2 yields the text "1 of 2 snapshot slots".
        var staleSlots = report.Slots.Count(s => !s.ChecksumValid);
        if (staleSlots > 0)
            report.Indicators.Add(new Indicator(IndicatorSeverity.Warning,
                $"{staleSlots} of {report.Slots.Count} snapshot slots have a broken checksum and are ignored. If the one in use were the broken one, the fallback slot is used instead – meaning some metadata written after that snapshot may be missing."));

        if (report.JobRecordedAsFailed.GetValueOrDefault())
            report.Indicators.Add(new Indicator(IndicatorSeverity.Warning, StringTable.Text228()));
        if (report.BackupEncrypted.GetValueOrDefault())
            report.Indicators.Add(new Indicator(IndicatorSeverity.Critical, StringTable.Text229()));

        foreach (var vm in report.Vms)
        {
            foreach (var f in vm.Files)
            {
                if (f.TableError != null)
                    report.Indicators.Add(new Indicator(IndicatorSeverity.Critical, f.Name + " could not be read: " + f.TableError + StringTable.Text231()));

                // Compares the stored size against the descriptor-derived size only for complete
                // files. Increments are skipped since they hold partial data. For example, a 500
                // MB file whose descriptor gives 1 GB raises this warning.
                if (f.FullDiskSize is ulong disk && f.Size < disk && !f.IsChangeSet)
                    report.Indicators.Add(new Indicator(IndicatorSeverity.Warning, $"{f.Name} holds {ByteSize.Format((long)f.Size)}, but its flat-file descriptor (V stanza) points at {ByteSize.Format((long)disk)} of reachable storage – this file may be an undercounted truncated sibling of the full disk."));
            }
        }
    }

    private static void AssessRecoverability(AnalysisReport report)
    {
        foreach (var vm in report.Vms)
        {
            // Each virtual-disk file is listed with a size of stored entries times the block size.
            // A missing block size counts as 0, and a table error marks the disk Partial.
            foreach (var disk in vm.Files.Where(f => f.Role == StringTable.Text197()))
            {
                report.Objects.Add(new RecoveredObject(
                    vm.FolderName + StringTable.Text235() + disk.Name + StringTable.Text236(), null,
                    disk.StoredEntries * report.BlockSize.GetValueOrDefault(), StringTable.Text237(),
                    disk.TableError == null ? RecoveryStatus.Recovered : RecoveryStatus.Partial,
                    Confidence.Confirmed, disk.TableError));
            }
        }

        var disks = report.Vms.SelectMany(vm => vm.Files).Where(f => f.Role == StringTable.Text197()).ToList();
        // For example, disks with 1000 and 500 stored entries and a 1048576-byte block size give
        // 1572864000 bytes.
        var storedBytes = disks.Sum(f => f.StoredEntries) * report.BlockSize.GetValueOrDefault();

        // Encryption takes precedence over every other verdict, even when disks were found.
        if (report.BackupEncrypted.GetValueOrDefault())
        {
            report.Recoverability = StringTable.Text238();
            return;
        }
        if (disks.Count == 0)
        {
            // With no disks, the trailing text is chosen by whether BackupType starts with a given
            // prefix. That prefix comparison is ordinal and case-sensitive.
            report.Recoverability = StringTable.Text239() + (report.BackupType.StartsWith(StringTable.Text240(), StringComparison.Ordinal) ? StringTable.Text242() : StringTable.Text241());
            return;
        }
        // Combines the disk count and the formatted stored bytes into the final verdict.
        report.Recoverability = $"{disks.Count}{StringTable.Text243()}{ByteSize.Format(storedBytes)}{StringTable.Text244()}" + StringTable.Text245();
    }

    /// <summary>
    /// Matches a `.vmdk` descriptor extent line (`RW &lt;sectors&gt; &lt;type&gt; &quot;&lt;name&gt;&quot;`) and captures its sector count.
    /// </summary>
    [GeneratedRegex(@"RW\s+(\d+)\s+\S+\s+""[^""]+""", RegexOptions.NonBacktracking)]
    private static partial Regex ExtentRegex();
}
