/*
 * Copies a logical byte range of run-mapped data into a new buffer, reading from the device only
 * the parts that fall in allocated runs.
 */
using Belromex.Core.Contracts;
using Belromex.Engines.Filesystem.Ntfs;

namespace NtfsRunData;

/// <summary>
/// Reads a logical byte range addressed through a list of NTFS data runs.
/// Sparse runs leave zeros in the result.
/// </summary>
internal static class RunDataReader
{
    public static byte[] ReadRunRange(IBlockDevice device, long partitionByteOffset, int bytesPerCluster,
        IReadOnlyList<NtfsRun> runs, long logicalOffset, int length)
    {
        byte[] buffer = new byte[length];
        long start = logicalOffset;
        long end = logicalOffset + length;
        long logical = 0;

        foreach (NtfsRun run in runs)
        {
            long runBytes = run.Clusters * bytesPerCluster;
            long runStart = logical;
            long runEnd = logical + runBytes;
            logical = runEnd;
            if (runEnd <= start || runStart >= end)
                continue;

            long overlapStart = Math.Max(runStart, start);
            int count = (int)(Math.Min(runEnd, end) - overlapStart);
            int destination = (int)(overlapStart - start);
            // Sparse runs are skipped after measuring their overlap. Their bytes stay zero in the
            // new buffer, as do bytes past the last run.
            if (run.Lcn < 0)
                continue;

            // For example, after a one-cluster first run of 4096 bytes, range 5000..6000 starts
            // 904 bytes into the second run and is copied to destination 0.
            long physical = partitionByteOffset + run.Lcn * bytesPerCluster + (overlapStart - runStart);
            Array.Copy(SectorSlicer.ReadSectorRange(device, physical, count), 0, buffer, destination, count);
        }

        return buffer;
    }
}
