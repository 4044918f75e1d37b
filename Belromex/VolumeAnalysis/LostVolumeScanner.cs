/*
 * Searches a block device for lost volumes by testing sectors as NTFS, FAT32, exFAT or BitLocker
 * boot sectors within caller-given LBA ranges. Scan clamps and sorts the ranges and reads the
 * first FineWindowSectors of each densely in 256-sector blocks. It samples the rest at a stride,
 * then repeatedly scans the window just past each found volume. A shared set of classified LBAs
 * keeps the passes from testing a sector twice, and candidates are keyed by start LBA. TryClassify
 * parses the sector and grades a candidate Verified when a backup copy also checks out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Belromex.Core.Contracts;
using BootSectors;
using Localization;

namespace Belromex.VolumeAnalysis;

public sealed class LostVolumeScanOptions
{
    /// <summary>
    /// Zero or negative selects one MiB worth of logical sectors as the stride, e.g. 2048 at 512
    /// bytes.
    /// </summary>
    public long StepSectors { get; init; }

    public long FineWindowSectors { get; init; } = 2048;

    /// <summary>
    /// Checked only between blocks, strided positions and extension rounds, so the result can
    /// exceed it.
    /// </summary>
    public int MaxCandidates { get; init; } = 256;
}

public readonly record struct LostVolumeScanProgress(long PositionsChecked, long PositionsTotal, int CandidatesFound);

/// <summary>
/// Scans raw sectors for filesystem boot sectors when a partition
/// table is damaged: densely at the start of each search range, then as a
/// strided sweep over the rest of it, and finally just past each volume found.
/// </summary>
public static class LostVolumeScanner
{
    public static IReadOnlyList<LostVolumeCandidate> Scan(IBlockDevice device, IEnumerable<(long StartLba, long EndLba)> searchRanges, LostVolumeScanOptions? options = null, IProgress<LostVolumeScanProgress>? progress = null, CancellationToken cancellation = default)
    {
        options ??= new();
        int logical = device.LogicalSectorSize;
        long totalSectors = device.CapacityBytes / logical;
        long stride = options.StepSectors > 0 ? options.StepSectors : Math.Max(1, 1048576 / logical);
        // Ranges are clipped to the device, inverted ones dropped, and sorted by start.
        List<(long Start, long End)> ranges = searchRanges
            .Select(r => (Math.Max(0, r.StartLba), Math.Min(totalSectors - 1, r.EndLba)))
            .Where(r => r.Item2 >= r.Item1)
            .OrderBy(r => r.Item1)
            .ToList();
        // Precomputes the progress total: range 0..9999 with a 2048-sector window and stride 2048
        // gives 2048 dense positions plus 2048, 4096, 6144 and 8192, i.e. 2052.
        long positionsTotal = 0;
        foreach ((long start, long end) in ranges)
        {
            long fineEnd = Math.Min(end, start + options.FineWindowSectors - 1);
            positionsTotal += fineEnd - start + 1;
            positionsTotal += Count(Align(fineEnd + 1, stride), end, stride);
        }

        long positionsChecked = 0;
        Dictionary<long, LostVolumeCandidate> candidates = [];
        DateTime progressReported = DateTime.MinValue;

        // Throttled to one report per 200 ms unless forced; the checked count is clamped so it
        // never passes the total.
        void Report(bool force = false)
        {
            if (progress == null) return;
            if (!force && (DateTime.UtcNow - progressReported).TotalMilliseconds < 200) return;
            progressReported = DateTime.UtcNow;
            progress.Report(new(Math.Min(positionsChecked, positionsTotal), positionsTotal, candidates.Count));
        }

        HashSet<long> scanned = [];
        bool limitReached = false;

        foreach ((long start, long end) in ranges)
        {
            long fineEnd = Math.Min(end, start + options.FineWindowSectors - 1);
            for (long block = start; block <= fineEnd && !limitReached;)
            {
                cancellation.ThrowIfCancellationRequested();
                // A failed read leaves data null, and its positions count as checked without being
                // marked scanned, so the extension pass may retry them.
                int read = (int)Math.Min(256, fineEnd - block + 1);
                byte[]? data = TryRead(device, block, read);
                for (int i = 0; i < read; i++)
                {
                    long lba = block + i;
                    ++positionsChecked;
                    if (data == null || !scanned.Add(lba)) continue;
                    TryClassify(device, lba, data.AsSpan(i * logical, logical).ToArray(), totalSectors, candidates);
                }

                Report();
                limitReached = candidates.Count >= options.MaxCandidates;
                block += read;
            }

            // Strided positions are multiples of stride on the whole device, not offsets from the
            // range start: start 100 with a 2048 window ends at 2147, so sampling begins at 4096.
            for (long lba = Align(fineEnd + 1, stride); lba <= end && !limitReached; lba += stride)
            {
                cancellation.ThrowIfCancellationRequested();
                ++positionsChecked;
                if (!scanned.Add(lba)) continue;
                byte[]? data = TryRead(device, lba, 1);
                if (data != null) TryClassify(device, lba, data, totalSectors, candidates);
                Report();
                limitReached = candidates.Count >= options.MaxCandidates;
            }

            if (limitReached) break;
        }

        // Rounds repeat while any candidate is still unextended, because TryClassify can add new
        // ones during a round. Each window runs from one past the candidate's EndLba for
        // FineWindowSectors sectors, clipped to each range. These reads neither advance
        // positionsChecked nor report progress.
        HashSet<long> extended = [];
        bool grew = true;
        while (grew && candidates.Count < options.MaxCandidates)
        {
            grew = false;
            // A snapshot list is iterated because TryClassify adds to the dictionary inside the
            // loop.
            foreach (LostVolumeCandidate anchor in candidates.Values.OrderBy(c => c.StartLba).ToList())
            {
                if (!extended.Add(anchor.StartLba)) continue;
                grew = true;
                foreach ((long start, long end) in ranges)
                {
                    long scanStart = Math.Max(anchor.EndLba + 1, start);
                    long scanEnd = Math.Min(anchor.EndLba + options.FineWindowSectors, end);
                    for (long block = scanStart; block <= scanEnd;)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        int read = (int)Math.Min(256, scanEnd - block + 1);
                        byte[]? data = TryRead(device, block, read);
                        for (int i = 0; i < read; i++)
                        {
                            if (data != null && scanned.Add(block + i))
                            {
                                TryClassify(device, block + i, data.AsSpan(i * logical, logical).ToArray(), totalSectors, candidates);
                            }
                        }

                        block += read;
                    }
                }
            }
        }

        Report(true);

        return candidates.Values.OrderBy(c => c.StartLba).ToList();
    }

    /// <summary>
    /// Rounds up to a multiple of stride: Align(2049, 2048) = 4096 and Align(2048, 2048) = 2048.
    /// </summary>
    private static long Align(long value, long stride) => (value + stride - 1) / stride * stride;

    private static long Count(long from, long to, long stride) => from > to ? 0 : (to - from) / stride + 1;

    /// <summary>
    /// Only I/O, range and access failures become null; any other exception propagates out of Scan.
    /// </summary>
    private static byte[]? TryRead(IBlockDevice device, long lba, int count)
    {
        try
        {
            return device.ReadSectors(lba, count);
        }
        catch (Exception ex) when (ex is IOException or ArgumentOutOfRangeException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds a candidate only when the sector parses as a supported boot sector and the volume fits
    /// before the device end; Unknown and ReFs are dropped at once.
    /// </summary>
    private static void TryClassify(IBlockDevice device, long lba, byte[] bootSector, long imageSectors, Dictionary<long, LostVolumeCandidate> candidates)
    {
        VolumeFs fs = VolumeAnalyzer.DetectFilesystem(bootSector);
        if (fs is VolumeFs.Unknown or VolumeFs.ReFs) return;

        int logical = device.LogicalSectorSize;
        long bytesToEnd = (imageSectors - lba) * logical;
        LostVolumeCandidate? candidate = null;

        switch (fs)
        {
            case VolumeFs.Ntfs:
            {
                NtfsBootSector boot = NtfsBootSector.Parse(bootSector, bytesToEnd);
                if (!boot.IsValid()) break;
                // The backup boot sector is read at offset TotalSectors: 1,000,000 sectors of 512
                // bytes on a 512-byte device puts it at lba + 1,000,000, and the volume spans
                // 1,000,001 sectors.
                long backup = boot.TotalSectors * boot.BytesPerSector / logical;
                byte[]? backupSector = TryRead(device, lba + backup, 1);
                // Verified needs a valid backup whose bytes 3 through 27 match the primary.
                bool mirrored = backupSector != null && NtfsBootSector.Parse(backupSector, bytesToEnd).IsValid()
                    && bootSector.AsSpan(3, 25).SequenceEqual(backupSector.AsSpan(3, 25));
                candidate = new LostVolumeCandidate(lba, VolumeFs.Ntfs, backup + 1, mirrored ? CandidateConfidence.Verified : CandidateConfidence.Likely, mirrored ? StringTable.GetString68() : StringTable.GetString67());
                break;
            }
            case VolumeFs.Fat32:
            {
                Fat32BootSector boot = Fat32BootSector.Parse(bootSector, imageSectors - lba);
                if (!boot.IsValid()) break;
                long totalBytes = boot.TotalSectors * boot.BytesPerSector;
                // The recorded backup location is used only when it lies inside the reserved area;
                // otherwise sector 6 is tried.
                int backup = boot.BackupBootSector > 0 && boot.BackupBootSector < 65535 && boot.BackupBootSector < boot.ReservedSectors ? boot.BackupBootSector : 6;
                byte[]? backupSector = TryRead(device, lba + backup, 1);
                bool mirrored = backupSector != null && Fat32BootSector.Parse(backupSector, imageSectors - lba).IsValid()
                    && bootSector.AsSpan(0, 90).SequenceEqual(backupSector.AsSpan(0, 90));
                // Size converts to device sectors: 2,000,000 sectors of 512 bytes on a 4096-byte
                // device give 250,000.
                candidate = new LostVolumeCandidate(lba, VolumeFs.Fat32, totalBytes / logical, mirrored ? CandidateConfidence.Verified : CandidateConfidence.Likely, mirrored ? StringTable.GetString70() : StringTable.GetString69());
                break;
            }
            case VolumeFs.ExFat:
            {
                ExFatBootSector boot = ExFatBootSector.Parse(bootSector, imageSectors - lba);
                if (!boot.IsValid()) break;
                int sectorSize = boot.BytesPerSector;
                // Reads the 12-sector boot region in exFAT sector units; a primary whose stored
                // checksum, the first word of sector 11, mismatches is rejected outright.
                byte[]? region = ReadExtent(device, lba, sectorSize, 12);
                if (region == null) break;
                if (BitConverter.ToUInt32(region, 11 * sectorSize) != ExFatBootSector.ComputeChecksum(region, sectorSize)) break;
                // The backup region starts 12 exFAT sectors later, e.g. 96 logical sectors for
                // 4096-byte exFAT sectors on a 512-byte device.
                byte[]? backupRegion = ReadExtent(device, lba + 12L * sectorSize / logical, sectorSize, 12);
                bool mirrored = backupRegion != null && BitConverter.ToUInt32(backupRegion, 11 * sectorSize) == ExFatBootSector.ComputeChecksum(backupRegion, sectorSize);
                candidate = new LostVolumeCandidate(lba, VolumeFs.ExFat, boot.VolumeLength * sectorSize / logical, mirrored ? CandidateConfidence.Verified : CandidateConfidence.Likely, mirrored ? StringTable.GetString72() : StringTable.GetString71());
                break;
            }
            case VolumeFs.BitLocker:
            {
                // BitLocker gets no backup check and stays Likely; its size is this 64-bit count
                // times the 16-bit sector size at offset 11.
                long volumeSectors = (long)ByteFieldReader.ReadUInt64(bootSector, 40);
                // The sector-count field here must be positive and fit within the bytes left on
                // the device.
                if (volumeSectors <= 0 || volumeSectors * ByteFieldReader.ReadUInt16(bootSector, 11) > bytesToEnd) break;
                candidate = new LostVolumeCandidate(lba, VolumeFs.BitLocker, volumeSectors * ByteFieldReader.ReadUInt16(bootSector, 11) / logical, CandidateConfidence.Likely, StringTable.GetString73());
                break;
            }
        }

        // Final gate for every filesystem: a zero, negative or overrunning size discards the
        // candidate, and an entry at the same LBA is replaced.
        if (candidate == null || candidate.VolumeSectors <= 0 || lba + candidate.VolumeSectors > imageSectors) return;
        candidates[lba] = candidate;
    }

    /// <summary>
    /// Rounds the read up to whole logical sectors, then trims it: 12 sectors of 512 bytes on a
    /// 4096-byte device reads 2 sectors and keeps 6144 bytes.
    /// </summary>
    private static byte[]? ReadExtent(IBlockDevice device, long lba, int bytes, int sectorCount)
    {
        int sectors = (bytes * sectorCount + device.LogicalSectorSize - 1) / device.LogicalSectorSize;
        byte[]? data = TryRead(device, lba, sectors);
        return data == null ? null : data.AsSpan(0, bytes * sectorCount).ToArray();
    }
}
