using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using BelviDor.Core;
using BelviDor.Vbk;
using BelviDor.Vbk.Analysis;

namespace BelviDor.Recovery.Chain;

/// <summary>
/// Reads a backup folder and its .vbm, and reports which restore points can and
/// cannot be restored from it.
///
/// Two sources are reconciled: the folder's .vbm (used for the job name and backup
/// times) and what is actually on disk. A file on disk is only treated as a member of
/// the chain when it matches Veeam's own name pattern.
/// </summary>
public static partial class BackupChainAnalyzer
{
    /// <summary>How deep the scan looks below the chosen folder.</summary>
    /// <remarks>
    /// Deep enough for a repository-level folder containing one subfolder per job (job ->
    /// its jobfiles folder -> the files), without wandering arbitrarily far. The starting
    /// folder is always scanned as well.
    /// </remarks>
    public const int MaxFolderDepth = 2;

    /// <summary>
    /// Scans <paramref name="folder" /> and, up to <see cref="MaxFolderDepth" /> levels
    /// below it, every subfolder holding recognisable backup data.
    /// </summary>
    /// <exception cref="OperationCanceledException">Cancelled through <paramref name="ct" />.</exception>
    public static IReadOnlyList<ChainGroup> Analyze(
        string folder,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var groups = new List<ChainGroup>();
        var recursiveScan = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = MaxFolderDepth - 1,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
        };
        var fileScan = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Directory };

        // The starting folder is prepended because the recursive enumeration yields only
        // subfolders; with depth 2, a folder three levels down is never scanned.
        foreach (var candidate in Directory.EnumerateDirectories(folder, "*", recursiveScan).Prepend(folder))
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(Strings.ScanningFolder(candidate));
            var backups = Directory.EnumerateFiles(candidate, "*", fileScan)
                .Where(IsBackupRestorePoint).ToList();
            var vbm = Directory.EnumerateFiles(candidate, "*.vbm", fileScan).FirstOrDefault();
            // A folder with only a .vbm still yields a group, so all its listed files show as
            // missing.
            if (backups.Count == 0 && vbm is null)
            {
                continue;
            }

            groups.Add(AnalyzeFolder(candidate, backups, vbm, progress, ct));
        }

        return groups;
    }

    /// <summary>
    /// Whether <paramref name="path" /> is a backup file by Veeam's own name pattern.
    /// </summary>
    private static bool IsBackupRestorePoint(string path) => VeeamFileName.IsBackup(path);

    private static ChainGroup AnalyzeFolder(
        string folder,
        List<string> files,
        string? vbmPath,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var group = new ChainGroup { Folder = folder, VbmPath = vbmPath };

        // The .vbm is the controller's own index: the job name and per-file backup times.
        // It is keyed by file name (case-insensitively) for the reconciliation below.
        var vbm = new Dictionary<string, VbmBackupFile>(StringComparer.OrdinalIgnoreCase);
        if (vbmPath is not null)
        {
            try
            {
                (string? jobName, List<VbmBackupFile> entries) = ReadVbm(vbmPath);
                group.JobName = jobName;
                foreach (VbmBackupFile entry in entries)
                {
                    // A later entry with the same file name, in any letter case, replaces the
                    // earlier one.
                    vbm[entry.FileName] = entry;
                }

                group.VbmReadable = true;
            }
            catch (Exception ex) when (ex is XmlException or IOException or InvalidDataException or UnauthorizedAccessException)
            {
                group.VbmReadable = false;
            }
        }

        var scanned = new List<(ChainEntry Entry, bool IsFull, bool Readable)>();
        foreach (string path in files)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(Strings.ProgressAnalyzingFile(Path.GetFileName(path)));

            AnalysisReport report = VbkAnalyzer.Analyze(path, null, ct);
            // The .vbm job name wins; the first analysed file supplies one only when the .vbm gave
            // none.
            group.JobName ??= report.JobName;

            string fileName = Path.GetFileName(path);
            string kind = VeeamFileName.Kind(path);
            string pointType = kind == VeeamFileName.FullKind
                ? Strings.PointTypeFull
                : kind == VeeamFileName.OtherExtension ? Strings.PointTypeOther : Strings.PointTypeIncrement;

            (DateTime? pointTime, string detailTime) = ResolvePointTime(vbm, fileName, report);

            ChainFileStatus status = report.Outcome switch
            {
                AnalysisOutcome.Readable => ChainFileStatus.Readable,
                AnalysisOutcome.ReadableWithRepairs => ChainFileStatus.ReadableAfterRepairs,
                AnalysisOutcome.NeverWritten or AnalysisOutcome.Empty => ChainFileStatus.NeverWritten,
                _ => ChainFileStatus.Damaged
            };

            // Only Damaged and NeverWritten carry the analyser's own text; readable files show
            // whether the job was recorded as failed.
            string outcome = status switch
            {
                ChainFileStatus.Damaged => report.OutcomeText,
                ChainFileStatus.NeverWritten => report.OutcomeText,
                _ => report.JobRecordedAsFailed is true ? Strings.OutcomeReadableRecordedFailed : Strings.OutcomeReadable
            };

            bool isFull = pointType == Strings.PointTypeFull;
            bool usable = status is ChainFileStatus.Readable or ChainFileStatus.ReadableAfterRepairs;
            scanned.Add((new ChainEntry(fileName, path, pointType, pointTime, detailTime, status, outcome, RestorePointState.NotARestorePoint, null), isFull, usable));
        }

        // A .vbm entry with nothing on disk behind it is listed as missing.
        foreach (KeyValuePair<string, VbmBackupFile> entry in vbm)
        {
            // Matched by file name alone, so a file in another subfolder with the same name does
            // not count as present here.
            if (!files.Any(f => string.Equals(Path.GetFileName(f), entry.Key, StringComparison.OrdinalIgnoreCase)))
            {
                scanned.Add((new ChainEntry(
                    entry.Key,
                    null,
                    VeeamFileName.IsFull(entry.Key) ? Strings.PointTypeFull : Strings.PointTypeIncrement,
                    entry.Value.BackupTime,
                    Strings.DetailTimeFromVbm,
                    ChainFileStatus.Missing,
                    Strings.OutcomeMissing,
                    RestorePointState.NotARestorePoint,
                    null), VeeamFileName.IsFull(entry.Key), false));
            }
        }

        // Walk oldest -> newest; a link is good only while everything before it is good.
        bool chainIsGood = false;
        string? brokenAt = null;

        // Files with no known time sort last via DateTime.MaxValue, and equal times fall back to
        // file name, so the walk order is stable for a given folder.
        foreach ((ChainEntry entry, bool isFull, bool usable) in scanned.OrderBy(s => s.Entry.PointTime ?? DateTime.MaxValue).ThenBy(s => s.Entry.FileName))
        {
            ChainEntry next;
            // Files of the other kind are never counted as restore points and leave the chain
            // state unchanged.
            if (entry.Kind == Strings.PointTypeOther)
            {
                next = entry with
                {
                    RestorePoint = RestorePointState.Unsupported,
                    Detail = entry.Detail + Strings.RestorePointUnsupportedDetail
                };
            }
            else if (entry.Status == ChainFileStatus.NeverWritten)
            {
                // A file Veeam itself never finished writing is not a broken chain, just not a restore point.
                next = entry with { RestorePoint = RestorePointState.NotARestorePoint };
            }
            else if (isFull)
            {
                // A full backup restarts the chain: a usable one clears any earlier break, and an
                // unusable one becomes the new break point.
                chainIsGood = usable;
                brokenAt = usable ? null : entry.FileName;

                next = entry with
                {
                    RestorePoint = usable ? RestorePointState.Available : RestorePointState.Unavailable,
                    DependsOn = usable ? null : entry.FileName
                };
            }
            else if (!chainIsGood)
            {
                next = entry with
                {
                    RestorePoint = RestorePointState.DependsOnDamagedFile,
                    DependsOn = brokenAt ?? Strings.DependsOnBrokenChainUnknown
                };
            }
            else if (brokenAt is not null)
            {
                next = entry with
                {
                    RestorePoint = RestorePointState.DependsOnDamagedFile,
                    DependsOn = brokenAt
                };
            }
            else if (!usable)
            {
                // An unusable increment breaks the chain from here on.
                brokenAt = entry.FileName;
                // The increment names itself as the file it depends on, so later increments point
                // back here until the next full backup.
                next = entry with { RestorePoint = RestorePointState.DependsOnDamagedFile, DependsOn = entry.FileName };
            }
            else
            {
                next = entry with { RestorePoint = RestorePointState.Available };
            }

            group.Entries.Add(next);
        }

        return group;
    }

    /// <summary>
    /// The restore point time for <paramref name="fileName"/>: the .vbm's own
    /// <c>BackupTime</c> when it has an entry for this file, otherwise the backup date
    /// the file's own analysis reports, otherwise the date and time encoded in the
    /// filename itself. Also describes where the chosen time came from, for the
    /// Recovery tab's detail column.
    /// </summary>
    private static (DateTime? PointTime, string Detail) ResolvePointTime(
        Dictionary<string, VbmBackupFile> vbm,
        string fileName,
        AnalysisReport report)
    {
        // A .vbm entry whose backuptime failed to parse falls through to the file's own header
        // date.
        if (vbm.TryGetValue(fileName, out VbmBackupFile? fromVbm) && fromVbm.BackupTime is { } vbmTime)
        {
            return (vbmTime, Strings.DetailTimeFromVbm);
        }

        if (report.BackupDate is { } fileTime)
        {
            return (fileTime, Strings.DetailTimeFromFileHeader);
        }

        if (TryParseFileNameTime(fileName) is { } nameTime)
        {
            return (nameTime, Strings.DetailTimeFromFileName);
        }

        return (null, Strings.DetailTimeUnknown);
    }

    /// <summary>The date and time Veeam encodes in its restore-point filenames.</summary>
    private static DateTime? TryParseFileNameTime(string fileName)
    {
        Match match = FileNameTimeRegex().Match(fileName);
        // Joins both groups, e.g. "2024-03-05" and "142530" become "2024-03-05142530" for
        // 14:25:30; an invalid date such as month 13 gives null.
        return match.Success && DateTime.TryParseExact(
            match.Groups[1].Value + match.Groups[2].Value,
            "yyyy-MM-ddHHmmss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTime time)
            ? time
            : null;
    }

    /// <summary>Reads the folder's .vbm, transparently handling GZip framing.</summary>
    private static (string? JobName, List<VbmBackupFile> Entries) ReadVbm(string path)
    {
        byte[] raw = File.ReadAllBytes(path);
        string xml;
        // The 0x1F 0x8B pair is the GZip magic; anything else is read as plain UTF-8.
        if (raw.Length > 2 && raw[0] == 0x1F && raw[1] == 0x8B)
        {
            using var gz = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress);
            using var reader = new StreamReader(gz, System.Text.Encoding.UTF8);
            xml = reader.ReadToEnd();
        }
        else
        {
            xml = System.Text.Encoding.UTF8.GetString(raw);
        }

        // DTDs are prohibited and no resolver is set, so the XML cannot pull in external entities.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using XmlReader xr = XmlReader.Create(new StringReader(xml), settings);

        string? jobName = null;
        var entries = new List<VbmBackupFile>();

        while (xr.Read())
        {
            if (xr.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            if (xr.Name == "Job")
            {
                // Only the first Job element's name is kept.
                jobName ??= xr.GetAttribute("name");
                continue;
            }

            if (xr.Name != "BackupFile")
            {
                continue;
            }

            string? filePath = xr.GetAttribute("path");
            if (filePath is null)
            {
                continue;
            }

            // Splits on both separators so Windows and Unix style paths in the .vbm reduce to the
            // bare name used as the key.
            string fileName = filePath.Split('\\', '/').Last();
            // Requires exactly six fractional digits; any other precision leaves the time null.
            DateTime? time = DateTime.TryParseExact(
                xr.GetAttribute("backuptime"),
                "yyyy-MM-dd'T'HH:mm:ss.ffffff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime parsed)
                ? parsed
                : null;

            entries.Add(new VbmBackupFile(FileName: fileName, time));
        }

        return (jobName, entries);
    }

    /// <summary>
    /// NonBacktracking keeps matching time linear in the file name's length.
    /// </summary>
    [GeneratedRegex(@"(\d{4}-\d{2}-\d{2})T(\d{6})", RegexOptions.NonBacktracking)]
    private static partial Regex FileNameTimeRegex();

    /// <remarks>
    /// <paramref name="FileName" /> is the bare file name from the .vbm entry;
    /// <paramref name="BackupTime" /> is its recorded backup time, if it could be parsed.
    /// </remarks>
    private sealed record VbmBackupFile(string FileName, DateTime? BackupTime);
}
