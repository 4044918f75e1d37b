using System.Globalization;
using Belromex.Core.Contracts;
using Belromex.Engines.Filesystem;
using Belromex.Engines.Filesystem.ExFat;
using Belromex.Engines.Filesystem.Fat;
using Belromex.Engines.Filesystem.Mbr;
using Belromex.Engines.Filesystem.Ntfs;
using NtfsRunData;

namespace Belromex.Recovery;

/// <summary>
/// File recovery on any block device: volumes from the partition table, their files and folders
/// (deleted ones included) from the NTFS, FAT and exFAT readers, content read through each file's
/// extents, and export of chosen files with a manifest.
/// </summary>
public sealed class RecoverySession
{
    private const int ChunkSize = 1024 * 1024;
    private const int ReportEvery = 1000;

    private readonly IBlockDevice device;
    // The FAT and exFAT readers cache a FAT window, so extents are never resolved by two threads at
    // once (a preview and an export may run together).
    private readonly object gate = new();

    public RecoverySession(IBlockDevice device)
    {
        this.device = device;
        Volumes = FindVolumes(device);
    }

    /// <summary>The readable volumes: an NTFS, FAT or exFAT boot sector at a partition's start.</summary>
    public IReadOnlyList<RecoveryVolume> Volumes { get; }

    private static IReadOnlyList<RecoveryVolume> FindVolumes(IBlockDevice device)
    {
        // A volume boot sector ends in 0x55AA like an MBR, so sector 0 is probed first: a disk with no
        // partition table is one whole-disk volume.
        if (Probe(device, 0) is { } whole)
            return [new RecoveryVolume($"Volume ({Name(whole)})", whole, 0)];

        var volumes = new List<RecoveryVolume>();
        var partitions = MbrReader.ReadPartitions(device);
        for (int i = 0; i < partitions.Count; i++)
        {
            long offset = partitions[i].StartLba * device.LogicalSectorSize;
            if (Probe(device, offset) is { } filesystem)
                volumes.Add(new RecoveryVolume($"Partition {i + 1} ({Name(filesystem)})", filesystem, offset));
        }
        return volumes;
    }

    private static RecoveryFilesystem? Probe(IBlockDevice device, long offset)
    {
        byte[] boot;
        try { boot = SectorSlicer.ReadSectorRange(device, offset, 512); }
        catch (Exception ex) when (ex is IOException or ArgumentOutOfRangeException) { return null; }

        return NtfsVolumeReader.LooksLikeNtfs(boot) ? RecoveryFilesystem.Ntfs
            : ExFatVolumeReader.LooksLikeExFat(boot) ? RecoveryFilesystem.ExFat
            : FatVolumeReader.LooksLikeFat(boot) ? RecoveryFilesystem.Fat
            : null;
    }

    private static string Name(RecoveryFilesystem filesystem) => filesystem switch
    {
        RecoveryFilesystem.Ntfs => "NTFS",
        RecoveryFilesystem.ExFat => "exFAT",
        _ => "FAT",
    };

    /// <summary>
    /// Lists every file and folder of the volume, deleted ones included. A read failure part-way keeps
    /// what was listed and adds a warning.
    /// </summary>
    public FileListing Scan(RecoveryVolume volume, IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var files = new List<RecoverableFile>();
        var warnings = new List<string>();
        try
        {
            if (volume.Filesystem == RecoveryFilesystem.Ntfs)
                ListNtfs(volume, files, warnings, progress, cancellationToken);
            else if (volume.Filesystem == RecoveryFilesystem.Fat)
                ListFat(volume, files, progress, cancellationToken);
            else
                ListExFat(volume, files, progress, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or ArgumentOutOfRangeException)
        {
            warnings.Add($"{volume.Label}: listing stopped after {files.Count} entries ({ex.Message}).");
        }
        progress?.Report(new ScanProgress(100, files.Count));
        return new FileListing(files, warnings);
    }

    private void ListNtfs(RecoveryVolume volume, List<RecoverableFile> files, List<string> warnings,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var reader = new NtfsVolumeReader(device, volume.Offset);
        var records = new List<NtfsFileRecord>();
        long recordCount = 0;
        foreach (var record in reader.EnumerateRecords())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Record 0 is $MFT itself: its runs give the record count the percentage is measured against.
            if (record.RecordNumber == 0)
                recordCount = (record.DataRuns?.Sum(r => r.Clusters) ?? 0) * reader.BytesPerCluster / reader.MftRecordSize;
            records.Add(record);
            if (records.Count % ReportEvery == 0)
                progress?.Report(new ScanProgress(recordCount > 0 ? Math.Min(100, record.RecordNumber * 100.0 / recordCount) : 0, records.Count));
        }

        var byRecord = records.ToDictionary(r => r.RecordNumber);
        // Reuse of a deleted file's clusters can only be judged from the cluster bitmap.
        bool deletedRuns = records.Any(r => !r.InUse && r.DataRuns != null);
        var bitmap = deletedRuns ? reader.TryReadClusterBitmap() : null;
        if (deletedRuns && bitmap is null)
            warnings.Add($"{volume.Label}: the cluster bitmap could not be read; deleted files were not checked for reused clusters.");

        foreach (var record in records)
        {
            // Records below 16 are the volume's own metadata files; an extension record belongs to its base record.
            if (record.RecordNumber < 16 || record.BaseRecordNumber != 0 || record.FileName is null)
                continue;

            var quality = !record.FixupValid ? RecoveryQuality.Damaged
                : record.InUse ? RecoveryQuality.Intact
                : bitmap is not null && reader.AnyClusterAllocated(record, bitmap) ? RecoveryQuality.Overwritten
                : RecoveryQuality.Recoverable;
            var notes = new List<string>();
            if (!record.FixupValid)
                notes.Add("MFT record torn (fixup mismatch)");
            if (record.DataCompressedOrEncrypted)
                notes.Add("compressed or encrypted");
            if (record.HasAttributeList)
                notes.Add("attributes continue in other MFT records");

            files.Add(Entry(NtfsVolumeReader.ResolvePath(byRecord, record), record.IsDirectory, !record.InUse,
                record.IsDirectory ? 0 : record.RealSize, record.Modified, quality, notes, () => reader.GetDataExtents(record),
                record.DataResident ? record.ResidentData ?? [] : null,
                record.DataCompressedOrEncrypted ? "The content is NTFS-compressed or encrypted and is not decoded." : null));
        }
    }

    private void ListFat(RecoveryVolume volume, List<RecoverableFile> files, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var reader = new FatVolumeReader(device, volume.Offset);
        foreach (var entry in reader.EnumerateEntries())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var quality = entry.InUse ? RecoveryQuality.Intact
                : reader.AnyClusterAllocated(entry) ? RecoveryQuality.Overwritten
                : RecoveryQuality.Recoverable;
            var notes = entry.NameIncomplete ? new List<string> { "first character of the name lost" } : [];
            files.Add(Entry(entry.Path, entry.IsDirectory, !entry.InUse, entry.Size, entry.Modified, quality, notes,
                () => reader.GetDataExtents(entry)));
            if (files.Count % ReportEvery == 0)
                progress?.Report(new ScanProgress(0, files.Count));
        }
    }

    private void ListExFat(RecoveryVolume volume, List<RecoverableFile> files, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var reader = new ExFatVolumeReader(device, volume.Offset);
        foreach (var entry in reader.EnumerateEntries())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var quality = entry.InUse ? RecoveryQuality.Intact
                : reader.AnyClusterAllocated(entry) ? RecoveryQuality.Overwritten
                : RecoveryQuality.Recoverable;
            files.Add(Entry(entry.Path, entry.IsDirectory, !entry.InUse, entry.IsDirectory ? 0 : entry.DataLength, entry.Modified,
                quality, [], () => reader.GetDataExtents(entry)));
            if (files.Count % ReportEvery == 0)
                progress?.Report(new ScanProgress(0, files.Count));
        }
    }

    /// <summary>A listed entry from a reader's path ("/a/b" on FAT, "\a\b" on NTFS and exFAT).</summary>
    private static RecoverableFile Entry(string readerPath, bool isDirectory, bool isDeleted, long size, DateTime? modified,
        RecoveryQuality quality, List<string> notes, Func<IReadOnlyList<DataExtent>> extents, byte[]? resident = null, string? unsupported = null)
    {
        string path = readerPath.Replace('/', '\\').TrimStart('\\');
        int slash = path.LastIndexOf('\\');
        string name = path[(slash + 1)..];
        return new RecoverableFile
        {
            Name = name,
            Directory = slash < 0 ? string.Empty : path[..slash],
            Path = path,
            Extension = isDirectory ? string.Empty : System.IO.Path.GetExtension(name).ToLowerInvariant(),
            Size = size,
            Modified = modified,
            IsDeleted = isDeleted,
            IsDirectory = isDirectory,
            Quality = quality,
            Note = string.Join("; ", notes),
            Resident = resident,
            Extents = new(extents, LazyThreadSafetyMode.PublicationOnly),
            Unsupported = isDirectory ? null : unsupported,
        };
    }

    /// <summary>
    /// Reads up to <paramref name="length"/> bytes of the file from <paramref name="offset"/> (fewer at its
    /// end). Bytes that cannot be read come back as zeros; <paramref name="backedUp"/> counts the bytes that
    /// came from stored data (the device or the metadata), not from holes or failed reads.
    /// </summary>
    public byte[] ReadContent(RecoverableFile file, long offset, int length, out long backedUp)
    {
        if (file.IsDirectory)
            throw new ArgumentException($"'{file.Path}' is a folder and has no content.", nameof(file));
        if (file.Unsupported is { } reason)
            throw new NotSupportedException(reason);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(length);

        var buffer = new byte[(int)Math.Clamp(file.Size - offset, 0, length)];
        backedUp = Read(file, offset, buffer, buffer.Length, out long unreadable);
        if (backedUp == 0 && unreadable > 0)
            throw new IOException($"The content of '{file.Path}' could not be read.");
        return buffer;
    }

    /// <summary>
    /// Fills the first <paramref name="count"/> bytes of the buffer with the file's content from
    /// <paramref name="offset"/>. Returns the bytes that came from stored data; bytes that failed to read
    /// or that no extent reaches (a chain cut short, runs kept in another record) are zero and counted
    /// in <paramref name="unreadable"/>. Sparse holes are zero and counted in neither.
    /// </summary>
    private long Read(RecoverableFile file, long offset, byte[] buffer, int count, out long unreadable)
    {
        Array.Clear(buffer, 0, count);
        if (file.Resident is { } resident)
        {
            int copied = (int)Math.Clamp(resident.Length - offset, 0, count);
            if (copied > 0)
                Array.Copy(resident, offset, buffer, 0, copied);
            unreadable = count - copied;
            return copied;
        }

        // Extents that cannot be resolved (an unreadable FAT sector) leave the whole range unreadable.
        IReadOnlyList<DataExtent> extents = [];
        lock (gate)
            try { extents = file.Extents?.Value ?? []; }
            catch (Exception ex) when (ex is IOException or ArgumentOutOfRangeException) { }

        long stored = 0, failed = 0, covered = 0, logical = 0;
        long end = offset + count;
        foreach (var extent in extents)
        {
            long from = Math.Max(logical, offset);
            long to = Math.Min(logical + extent.Length, end);
            if (from < to)
            {
                covered += to - from;
                if (!extent.IsSparse)
                {
                    int read = ReadDevice(extent.PhysicalOffset + (from - logical), buffer, (int)(from - offset), (int)(to - from));
                    stored += read;
                    failed += to - from - read;
                }
            }
            logical += extent.Length;
            if (logical >= end)
                break;
        }
        unreadable = failed + count - covered;
        return stored;
    }

    /// <summary>
    /// Reads a device range into the buffer in chunks; a chunk that fails is read again sector by sector
    /// so only the failing sectors stay zero. Returns the bytes read.
    /// </summary>
    private int ReadDevice(long position, byte[] buffer, int index, int count)
    {
        int read = 0;
        int sector = device.LogicalSectorSize;
        for (int done = 0; done < count;)
        {
            int take = Math.Min(ChunkSize, count - done);
            if (TryRead(position + done, buffer, index + done, take))
                read += take;
            else
                for (int part = 0; part < take;)
                {
                    long at = position + done + part;
                    int piece = (int)Math.Min(take - part, sector - at % sector);
                    if (TryRead(at, buffer, index + done + part, piece))
                        read += piece;
                    part += piece;
                }
            done += take;
        }
        return read;
    }

    private bool TryRead(long position, byte[] buffer, int index, int count)
    {
        try
        {
            SectorSlicer.ReadSectorRange(device, position, count).CopyTo(buffer, index);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the chosen files into <paramref name="folder"/> (under their folders when
    /// <paramref name="keepStructure"/> is set), never over an existing file, then a manifest.csv listing
    /// each file's status. Unreadable bytes are zero-filled (Partial); a file none of whose content can
    /// be read is not written (Failed); folders are Skipped.
    /// </summary>
    public ExportSummary Export(IReadOnlyList<RecoverableFile> files, string folder, bool keepStructure,
        IProgress<ExportProgress>? progress, CancellationToken cancellationToken)
    {
        System.IO.Directory.CreateDirectory(folder);
        var items = new List<ExportItem>();
        var targets = new List<string>();
        long written = 0;
        for (int i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = files[i];
            progress?.Report(new ExportProgress(file.Path, i, files.Count, written));

            string target = string.Empty;
            ExportItem item;
            if (file.IsDirectory)
                item = new ExportItem(file, ExportStatus.Skipped, 0, 0, "A folder: only files are written.");
            else if (file.Unsupported is { } reason)
                item = new ExportItem(file, ExportStatus.Failed, 0, file.Size, reason);
            else
            {
                var segments = keepStructure ? file.Directory.Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(SafeName) : [];
                target = UniquePath(Path.Combine([folder, .. segments, SafeName(file.Name)]));
                item = WriteFile(file, target, cancellationToken);
                written += item.BytesWritten;
            }
            items.Add(item);
            targets.Add(item.Status is ExportStatus.Complete or ExportStatus.Partial ? Path.GetRelativePath(folder, target) : string.Empty);
        }
        progress?.Report(new ExportProgress(string.Empty, files.Count, files.Count, written));

        string manifest = UniquePath(Path.Combine(folder, "manifest.csv"));
        var lines = new List<string> { "Status,Path,Size,Deleted,Quality,BytesWritten,UnreadableBytes,Target,Message" };
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            lines.Add(string.Join(",", item.Status.ToString(), Csv(item.File.Path), item.File.Size.ToString(CultureInfo.InvariantCulture),
                item.File.IsDeleted ? "yes" : "no", item.File.Quality.ToString(), item.BytesWritten.ToString(CultureInfo.InvariantCulture),
                item.UnreadableBytes.ToString(CultureInfo.InvariantCulture), Csv(targets[i]), Csv(item.Message ?? string.Empty)));
        }
        File.WriteAllLines(manifest, lines);

        return new ExportSummary(items,
            items.Count(i => i.Status == ExportStatus.Complete), items.Count(i => i.Status == ExportStatus.Partial),
            items.Count(i => i.Status == ExportStatus.Skipped), items.Count(i => i.Status == ExportStatus.Failed), manifest);
    }

    private ExportItem WriteFile(RecoverableFile file, string target, CancellationToken cancellationToken)
    {
        long stored = 0, unreadable = 0;
        try
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
            {
                var buffer = new byte[(int)Math.Min(ChunkSize, file.Size)];
                for (long offset = 0; offset < file.Size; offset += buffer.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int count = (int)Math.Min(buffer.Length, file.Size - offset);
                    stored += Read(file, offset, buffer, count, out long failed);
                    unreadable += failed;
                    output.Write(buffer, 0, count);
                }
            }
        }
        catch (OperationCanceledException)
        {
            File.Delete(target);
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (File.Exists(target))
                File.Delete(target);
            return new ExportItem(file, ExportStatus.Failed, 0, unreadable, ex.Message);
        }

        if (stored == 0 && unreadable > 0)
        {
            File.Delete(target);
            return new ExportItem(file, ExportStatus.Failed, 0, unreadable, "None of the content could be read.");
        }
        return unreadable > 0
            ? new ExportItem(file, ExportStatus.Partial, file.Size, unreadable, $"{unreadable} bytes could not be read and were written as zeros.")
            : new ExportItem(file, ExportStatus.Complete, file.Size, 0, null);
    }

    /// <summary>A name usable as one path segment: no separators, reserved or control characters, no "." or "..".</summary>
    private static string SafeName(string name)
    {
        string safe = new string(name.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray()).TrimEnd('.', ' ');
        return safe.Length == 0 ? "_" : safe;
    }

    /// <summary>The path itself, or "name (2).ext", "name (3).ext"… when something already has that name.</summary>
    private static string UniquePath(string path)
    {
        string candidate = path;
        for (int n = 2; File.Exists(candidate) || System.IO.Directory.Exists(candidate); n++)
            candidate = Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}");
        return candidate;
    }

    private static string Csv(string value)
        => value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
