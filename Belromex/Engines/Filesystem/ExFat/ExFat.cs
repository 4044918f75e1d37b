/*
 * Holds an exFAT allocation bitmap that answers per-cluster allocation queries, and a record
 * describing one directory entry and where its primary record sits on the device.
 */
using Belromex.Core.Contracts;

namespace Belromex.Engines.Filesystem.ExFat;

/// <summary>Decoded allocation bitmap: one bit per data cluster; set ⇒ allocated.</summary>
public sealed class ExFatBitmap(byte[] bits)
{
    public bool IsAllocated(long cluster)
    {
        // Data clusters start at 2, so cluster 13 gives i = 11, which is bit 3 of byte 1; clusters
        // below 2 or past the bitmap report unallocated.
        long i = cluster - 2;
        return i >= 0 && i >> 3 < bits.Length && (bits[i >> 3] & 1 << (int)(i & 7)) != 0;
    }
}

public sealed record ExFatEntry(
    string Path,
    bool IsDirectory,
    bool InUse,
    long DataLength,
    uint FirstCluster,
    bool NoFatChain,
    long PrimaryEntryPhysicalOffset)
{
    public DateTime? Modified { get; init; }
}
