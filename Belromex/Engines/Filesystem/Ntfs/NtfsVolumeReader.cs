/*
 * Reads an NTFS volume at a byte offset on a block device. The constructor checks the boot sector
 * and derives sector, cluster and MFT record sizes. Every other method starts from the $MFT
 * record's data runs, which ResolveMftRuns reads at MftStartLcn and caches. Records and file
 * content are read through those runs via RunDataReader, and paths are rebuilt from parent
 * references in a caller-supplied record map.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Belromex.Core.Contracts;
using NtfsRunData;

namespace Belromex.Engines.Filesystem.Ntfs;

/// <summary>
/// Reads an NTFS volume beginning at a partition byte offset on a block
/// device: boot sector geometry, the MFT and its records (including
/// non-resident MFT extents), file content through data runs, and full
/// paths reconstructed from the parent-reference graph.
/// </summary>
public sealed class NtfsVolumeReader
{
    private readonly IBlockDevice device;
    private readonly long partitionByteOffset;
    /// <summary>
    /// Runs of the $MFT's unnamed data, null until the first ResolveMftRuns call and reused after
    /// it.
    /// </summary>
    private IReadOnlyList<NtfsRun>? mftRuns;

    public int BytesPerSector { get; }
    public int SectorsPerCluster { get; }
    public int BytesPerCluster => BytesPerSector * SectorsPerCluster;
    public int MftRecordSize { get; }
    public long MftStartLcn { get; }

    public NtfsVolumeReader(IBlockDevice device, long partitionByteOffset)
    {
        this.device = device;
        this.partitionByteOffset = partitionByteOffset;

        byte[] boot = SectorSlicer.ReadSectorRange(device, partitionByteOffset, 512);
        string oemId = Encoding.ASCII.GetString(boot, 3, 8);
        if (!oemId.StartsWith("NTFS", StringComparison.Ordinal))
            throw new InvalidDataException("Регион не содержит тома NTFS");

        BytesPerSector = BitConverter.ToUInt16(boot, 11);
        SectorsPerCluster = boot[13];
        MftStartLcn = BitConverter.ToInt64(boot, 48);

        // Zero geometry would make every cluster-to-byte conversion zero, so such a boot sector is
        // rejected.
        if (BytesPerSector == 0 || SectorsPerCluster == 0)
            throw new InvalidDataException("Регион не содержит тома NTFS");

        // A positive byte counts clusters per record, and a negative one gives the size as a power
        // of two, so -10 gives 1 << 10 = 1024 bytes. Exponents of 31 or more yield 0, which the
        // next check rejects.
        sbyte mftRecordClusters = (sbyte)boot[64];
        long recordSize = mftRecordClusters > 0
            ? (long)mftRecordClusters * BytesPerCluster
            : -mftRecordClusters < 31 ? 1L << -mftRecordClusters : 0;
        if (recordSize < BytesPerSector || recordSize > int.MaxValue)
            throw new InvalidDataException("Регион не содержит тома NTFS");
        MftRecordSize = (int)recordSize;
    }

    /// <summary>True when the boot sector looks like an NTFS volume.</summary>
    public static bool LooksLikeNtfs(byte[] bootSector)
        => bootSector.Length >= 11
           && Encoding.ASCII.GetString(bootSector, 3, 8).StartsWith("NTFS", StringComparison.Ordinal);

    /// <summary>
    /// Enumerates every parsable file record by walking the MFT data
    /// runs record by record, starting with the $MFT record itself.
    /// </summary>
    public IEnumerable<NtfsFileRecord> EnumerateRecords()
    {
        IReadOnlyList<NtfsRun> mftRuns = ResolveMftRuns(out var mftNode);

        // The size counts every allocated MFT cluster, unused slots included: 64 clusters of 4096
        // bytes with 1024-byte records gives 256 records.
        long mftSizeBytes = mftRuns.Sum(r => r.Clusters) * BytesPerCluster;
        long recordCount = mftSizeBytes / MftRecordSize;

        // Record 0 was already parsed while resolving the runs, so it is yielded here and the loop
        // starts at 1.
        yield return mftNode;

        for (long n = 1; n < recordCount; n++)
        {
            byte[] rec;
            // A record whose read throws is skipped rather than ending the enumeration. Records
            // that fail parsing are skipped below.
            try { rec = RunDataReader.ReadRunRange(device, partitionByteOffset, BytesPerCluster, mftRuns, n * MftRecordSize, MftRecordSize); }
            catch { continue; }

            var parsed = NtfsFileRecordParser.Parse(rec, n, BytesPerSector);
            if (parsed == null)
                continue;

            yield return parsed;
        }
    }

    /// <summary>
    /// Reads and parses the $MFT record at the start of the MFT and returns
    /// its data runs (cached after the first call).
    /// </summary>
    private IReadOnlyList<NtfsRun> ResolveMftRuns(out NtfsFileRecord mftRecord)
    {
        long mftByteOffset = partitionByteOffset + MftStartLcn * BytesPerCluster;
        // Record 0 is read contiguously at MftStartLcn because no runs are known yet. It is
        // re-read on every call, even when the runs are cached.
        byte[] mftRecord0 = SectorSlicer.ReadSectorRange(device, mftByteOffset, MftRecordSize);
        mftRecord = NtfsFileRecordParser.Parse(mftRecord0, 0, BytesPerSector)
                    ?? throw new InvalidDataException("Не удалось разобрать $MFT");

        // If record 0 has no decoded runs, one run at MftStartLcn of MftRecordSize /
        // BytesPerCluster clusters is used. Whichever list is stored first stays cached.
        return mftRuns ??= mftRecord.DataRuns
            ?? new List<NtfsRun> { new NtfsRun(MftStartLcn, MftRecordSize / BytesPerCluster) };
    }

    /// <summary>
    /// Physical (device-relative) byte extents occupied by a file record
    /// inside the MFT.
    /// </summary>
    public IReadOnlyList<(long PhysicalOffset, int Length)> LocateRecordExtents(long recordNumber)
    {
        IReadOnlyList<NtfsRun> mftRunsLocal = ResolveMftRuns(out _);
        // The record spans logical MFT bytes [n * MftRecordSize, +MftRecordSize). A running
        // logical position finds the runs that overlap that span.
        long start = recordNumber * MftRecordSize;
        long end = start + MftRecordSize;
        var extents = new List<(long, int)>();
        long logical = 0;
        foreach (var run in mftRunsLocal)
        {
            long runBytes = run.Clusters * BytesPerCluster;
            long runStart = logical;
            long runEnd = logical + runBytes;
            logical = runEnd;
            if (runEnd <= start || runStart >= end)
                continue;
            if (run.Lcn < 0)
                continue;

            long overlapStart = Math.Max(runStart, start);
            long overlapEnd = Math.Min(runEnd, end);
            // A record straddling two runs yields two extents. Record 3 of 1024 bytes, in a first
            // run of one 4096-byte cluster at LCN 100, maps to partition offset + 409600 + 3072.
            long physical = partitionByteOffset + run.Lcn * BytesPerCluster + (overlapStart - runStart);
            extents.Add((physical, (int)(overlapEnd - overlapStart)));
        }
        return extents;
    }

    /// <summary>Physical extents of a file's unnamed $DATA content (sparse extents have Lcn -1).</summary>
    public IReadOnlyList<DataExtent> GetDataExtents(NtfsFileRecord record)
    {
        var extents = new List<DataExtent>();
        if (record.DataResident || record.DataRuns == null)
            return extents;

        // Extents are capped at RealSize. A 5000-byte file on 4096-byte clusters yields 4096 and
        // then 904 bytes, so the slack of its last cluster is left out.
        long remaining = record.RealSize;
        foreach (var run in record.DataRuns)
        {
            if (remaining <= 0) break;
            long runBytes = run.Clusters * BytesPerCluster;
            long take = Math.Min(runBytes, remaining);
            if (take <= 0) continue;
            extents.Add(new DataExtent(run.Lcn < 0 ? -1 : partitionByteOffset + run.Lcn * BytesPerCluster, take));
            remaining -= take;
        }
        return extents;
    }

    /// <summary>Reads the $Bitmap cluster-allocation bitmap, or null when unavailable.</summary>
    public NtfsClusterBitmap? TryReadClusterBitmap()
    {
        try
        {
            IReadOnlyList<NtfsRun> mftRunsLocal = ResolveMftRuns(out _);
            // Record 6 is the $Bitmap metadata file, read through the MFT runs like any other
            // record.
            long bitmapRecordOffset = 6L * MftRecordSize;
            byte[] recordBytes = RunDataReader.ReadRunRange(device, partitionByteOffset, BytesPerCluster,
                mftRunsLocal, bitmapRecordOffset, MftRecordSize);
            var record = NtfsFileRecordParser.Parse(recordBytes, 6, BytesPerSector);
            if (record == null || record.DataResident || record.DataRuns == null || record.RealSize <= 0 || record.RealSize > 512L * 1024 * 1024)
                return null;

            byte[] buffer = new byte[record.RealSize];
            int pos = 0;
            foreach (var extent in GetDataExtents(record))
            {
                // Sparse extents keep the buffer's zeros, and pos still advances so that later
                // extents land at their logical offsets.
                if (extent.IsSparse) { pos += (int)extent.Length; continue; }
                byte[] part = SectorSlicer.ReadSectorRange(device, extent.PhysicalOffset, (int)extent.Length);
                Array.Copy(part, 0, buffer, pos, part.Length);
                pos += part.Length;
            }
            return new NtfsClusterBitmap(buffer);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>True if any cluster of the record's data runs is marked in use.</summary>
    public bool AnyClusterAllocated(NtfsFileRecord record, NtfsClusterBitmap bitmap)
    {
        if (record.DataRuns == null)
            return false;
        foreach (var run in record.DataRuns)
        {
            if (run.Lcn < 0)
                continue;
            for (long c = 0; c < run.Clusters; c++)
                if (bitmap.IsAllocated(run.Lcn + c))
                    return true;
        }
        return false;
    }

    public byte[] ReadFileContent(NtfsFileRecord record)
    {
        if (record.DataResident)
            return record.ResidentData ?? Array.Empty<byte>();
        if (record.DataRuns == null)
            return Array.Empty<byte>();

        // Coverage is summed only until it reaches RealSize. If the runs end short of it, or the
        // size is negative or beyond int range, the read is refused.
        long covered = 0;
        foreach (var run in record.DataRuns)
        {
            if (run.Clusters > 0)
                covered += run.Clusters * BytesPerCluster;
            if (covered >= record.RealSize)
                break;
        }
        if (record.RealSize < 0 || record.RealSize > covered || record.RealSize > int.MaxValue)
            throw new InvalidDataException("Размер данных превышает размещённые кластеры");

        // Reading stops at RealSize, so cluster slack is not returned, and sparse runs come back
        // as zeros.
        return RunDataReader.ReadRunRange(device, partitionByteOffset, BytesPerCluster,
            record.DataRuns, 0, (int)record.RealSize);
    }

    /// <summary>
    /// Reconstructs the full path of a record by walking parent references up
    /// to the root directory (record 5).
    /// </summary>
    public static string ResolvePath(IReadOnlyDictionary<long, NtfsFileRecord> byRecordNumber,
        NtfsFileRecord record, int maxDepth = 64)
    {
        var parts = new List<string>();
        var current = record;
        int guard = 0;

        // Walking stops at the root (record 5) or after maxDepth steps, which keeps a parent cycle
        // from looping forever.
        while (current.RecordNumber != 5 && guard++ < maxDepth)
        {
            parts.Add(current.FileName ?? $"<record {current.RecordNumber}>");
            // A missing or self-referencing parent ends the path under <lost+found> instead of the
            // root.
            if (!byRecordNumber.TryGetValue(current.ParentRecordNumber, out var parent)
                || parent.RecordNumber == current.RecordNumber)
            {
                parts.Add("<lost+found>");
                break;
            }
            current = parent;
        }

        parts.Reverse();
        // Names were collected leaf first. Reversed, b under a under the root gives \a\b, and the
        // root alone gives a single backslash.
        return @"\" + string.Join(@"\", parts);
    }
}
