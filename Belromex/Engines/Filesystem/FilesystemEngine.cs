/*
 * Recovers files from the first volume on a block device by reading filesystem metadata instead of
 * carving. RunAsync takes the volume's byte offset from the partition table and reads that
 * volume's 512-byte boot sector. It then runs the NTFS path or the exFAT path, depending on which
 * signature check passes; if neither passes, it returns a completed result with no objects and a
 * note that points to carving. Each path lists file entries, reads their content and gives each a
 * confidence level. It can also write the content under the output directory through WriteOut.
 * Both paths add to the shared object and message lists and report progress as a percentage.
 */
using Belromex.Core.Contracts;
using Belromex.Engines.Filesystem.ExFat;
using Belromex.Engines.Filesystem.Mbr;
using Belromex.Engines.Filesystem.Ntfs;
using NtfsRunData;

namespace Belromex.Engines.Filesystem;

/// <summary>
/// Filesystem-aware recovery engine for NTFS and exFAT partitions. Unlike carving it reconstructs
/// original file names, paths, and sizes from the metadata (NTFS MFT / exFAT directory entries),
/// enabling full name+size+path recovery where the filesystem is readable.
/// </summary>
public sealed class FilesystemEngine : IRecoveryEngine
{
    public string EngineId => "FilesystemEngine";

    public Capability Capabilities(ISourceHandle source) => Capability.ReadOnlyScan | Capability.StructureReconstruction;

    public RiskReport AssessRisk(ISourceHandle source) => RiskReport.SafeDefault();

    public async Task<EngineResult> RunAsync(ISourceHandle source, EngineOptions options,
        IProgress<EngineProgress> progress, CancellationToken cancellationToken)
    {
        // Yielding lets the caller get the task back before the synchronous device reads below
        // start.
        await Task.Yield();

        if (source is not IBlockDevice device)
            throw new InvalidOperationException($"{EngineId} requires a block-device source.");

        string? outputDirectory = options.Get<string?>("OutputDirectory", null);

        // Locate the first volume from the partition table; default to sector 0 for a superfloppy / partition image.
        var partitions = MbrReader.ReadPartitions(device);
        // The start LBA times the sector size gives the byte offset, so LBA 2048 with 512-byte
        // sectors gives 1,048,576. With no partitions, the whole device is read as one volume at
        // offset 0.
        long volumeOffset = partitions.Count > 0 ? partitions[0].StartLba * device.LogicalSectorSize : 0;
        var boot = SectorSlicer.ReadSectorRange(device, volumeOffset, 512);

        var messages = new List<string>();
        var objects = new List<RecoveredObject>();

        // NTFS is tested before exFAT, and only one recovery path runs.
        if (NtfsVolumeReader.LooksLikeNtfs(boot))
            RecoverNtfs(device, volumeOffset, outputDirectory, objects, messages, progress);
        else if (ExFatVolumeReader.LooksLikeExFat(boot))
            RecoverExFat(device, volumeOffset, outputDirectory, objects, messages, progress);
        else
        {
            messages.Add("No NTFS or exFAT volume detected at the start of this source.");
            return new EngineResult(EngineResultStatus.Completed, objects, messages,
                "Not a readable NTFS/exFAT partition — fall back to the carving engine.");
        }

        return new EngineResult(EngineResultStatus.Completed, objects, messages);
    }

    private static void RecoverNtfs(IBlockDevice device, long volumeOffset, string? outputDirectory,
        List<RecoveredObject> objects, List<string> messages, IProgress<EngineProgress> progress)
    {
        var reader = new NtfsVolumeReader(device, volumeOffset);
        var records = reader.EnumerateRecords().ToList();

        // Build the parent chain so every record resolves to a full, original path.
        var byRecord = records.ToDictionary(r => r.RecordNumber);

        // Directories, records without data, and records numbered below 16 (reserved for NTFS
        // metadata files) are skipped. Deleted records stay in the list, and their InUse flag is
        // false.
        var files = records.Where(r => r.RecordNumber >= 16 && !r.IsDirectory && r.HasData).ToList();

        for (int i = 0; i < files.Count; i++)
        {
            var record = files[i];
            // The full dictionary is passed, not the filtered list, so parent links can be
            // followed through directory records.
            string path = NtfsVolumeReader.ResolvePath(byRecord, record);
            var attrs = new Dictionary<string, string>
            {
                ["FilesystemEngine"] = "NTFS",
                ["Size"] = record.RealSize.ToString(),
                ["Deleted"] = (!record.InUse).ToString(),
            };

            ConfidenceLevel confidence;
            try
            {
                // Content is read before confidence is set, so a read failure goes to the catch
                // and marks only this file Unknown; the rest of the scan continues.
                byte[] content = reader.ReadFileContent(record);
                // Confidence is Verified only when the record's fixups checked out and it is in use,
                // Likely when intact but not in use, and Partial for a torn record whatever its state.
                confidence = record.FixupValid ? (record.InUse ? ConfidenceLevel.Verified : ConfidenceLevel.Likely) : ConfidenceLevel.Partial;

                // WriteOut runs inside the try, so a path that it rejects also leaves this file
                // Unknown, with the error message attached.
                if (outputDirectory is not null)
                    attrs["RecoveredTo"] = WriteOut(outputDirectory, path, content);
            }
            catch (Exception ex)
            {
                confidence = ConfidenceLevel.Unknown;
                attrs["Error"] = ex.Message;
            }

            objects.Add(new RecoveredObject(path, confidence, attrs));
            // Progress counts finished files; the third of four reports (2 + 1) * 100 / 4 = 75.
            progress.Report(new EngineProgress((i + 1) * 100.0 / Math.Max(files.Count, 1), "Recovering " + path));
        }

        // The recovered count includes files whose read or write failed, since those are still
        // added with Unknown confidence.
        messages.Add($"NTFS volume: enumerated {records.Count} MFT records; recovered {objects.Count} files with original names and paths.");
    }

    private static void RecoverExFat(IBlockDevice device, long volumeOffset, string? outputDirectory,
        List<RecoveredObject> objects, List<string> messages, IProgress<EngineProgress> progress)
    {
        var reader = new ExFatVolumeReader(device, volumeOffset);
        // Only directories are filtered out; deleted entries are kept and marked by InUse.
        var entries = reader.EnumerateEntries().Where(e => !e.IsDirectory).ToList();

        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var attrs = new Dictionary<string, string>
            {
                ["FilesystemEngine"] = "exFAT",
                ["Size"] = entry.DataLength.ToString(),
                ["Deleted"] = (!entry.InUse).ToString(),
            };

            ConfidenceLevel confidence;
            try
            {
                byte[] content = reader.ReadFileContent(entry);
                // There is no fixup check on this path, so confidence depends only on whether the
                // entry is in use.
                confidence = entry.InUse ? ConfidenceLevel.Verified : ConfidenceLevel.Likely;
                if (outputDirectory is not null)
                    attrs["RecoveredTo"] = WriteOut(outputDirectory, entry.Path, content);
            }
            catch (Exception ex)
            {
                confidence = ConfidenceLevel.Unknown;
                attrs["Error"] = ex.Message;
            }

            objects.Add(new RecoveredObject(entry.Path, confidence, attrs));
            progress.Report(new EngineProgress((i + 1) * 100.0 / Math.Max(entries.Count, 1), "Recovering " + entry.Path));
        }

        messages.Add($"exFAT volume: enumerated directory tree; recovered {objects.Count} files with original names and paths.");
    }

    private static string WriteOut(string outputDirectory, string recoveredPath, byte[] content)
    {
        // Leading backslashes are stripped so that Path.Combine does not treat the path as rooted
        // and drop outputDirectory. For example, "\Docs\a.txt" becomes "Docs/a.txt" on a '/'
        // platform.
        string relative = recoveredPath.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar);
        string target = Path.Combine(outputDirectory, relative);
        if (!IsWithinDirectory(outputDirectory, target))
            throw new IOException($"Recovered path '{recoveredPath}' resolves outside the output directory.");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // WriteAllBytes replaces an existing file, so two recovered entries with the same path
        // leave only the later content.
        File.WriteAllBytes(target, content);
        return target;
    }

    private static bool IsWithinDirectory(string baseDirectory, string target)
    {
        // An empty base is changed to the current directory, because GetFullPath rejects an empty
        // string.
        string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
        string targetFull = Path.GetFullPath(target);
        string rel = Path.GetRelativePath(baseFull, targetFull);
        // A result of "." means the target is the base itself, and a rooted result means the
        // target is on another root or drive; both are rejected.
        if (rel == "." || Path.IsPathRooted(rel))
            return false;
        // A result of "..", or one that starts with ".." and a separator, climbs out of the base.
        // With base /out and target /out/../etc/x, the result is "../etc/x", which is rejected. A
        // name such as "..x" still passes.
        return rel != ".."
            && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Pause and Resume do nothing.
    /// </summary>
    public void Pause() { }

    public void Resume() { }

    /// <summary>
    /// The state holds only the engine ID, an empty payload and false.
    /// </summary>
    public SessionState SerializeState() => new(EngineId, Array.Empty<byte>(), false);
}
