using Belromex.Core.Contracts;

namespace Belromex.Engines.Filesystem.Ntfs;

/// <summary>Cluster-allocation bitmap, indexed by LCN. Set bit = cluster in use.</summary>
public sealed class NtfsClusterBitmap
{
    private readonly byte[] _bits;
    public NtfsClusterBitmap(byte[] bits) => _bits = bits;
    /// <summary>
    /// Bit order is least significant first within each byte, so LCN 10 is bit 2 of byte 1. LCNs
    /// outside the bitmap, including negative ones, read as unallocated.
    /// </summary>
    public bool IsAllocated(long lcn) => lcn >= 0 && (lcn >> 3) < _bits.Length && (_bits[lcn >> 3] & (1 << (int)(lcn & 7))) != 0;
}

/// <summary>An extent of contiguous clusters: an Lcn of -1 is a sparse hole.</summary>
public sealed record NtfsRun(long Lcn, long Clusters);

/// <summary>Decodes NTFS mapping pairs (data run list). Pure value decoder; no I/O.</summary>
public static class NtfsDataRuns
{
    public static IReadOnlyList<NtfsRun> Decode(byte[] buffer, int start, int end)
    {
        var runs = new List<NtfsRun>();
        // Each run's offset is a signed delta from the previous non-sparse run, so sparse runs
        // leave previousLcn unchanged.
        long previousLcn = 0;
        int i = start;
        while (i < end)
        {
            byte header = buffer[i++];
            // A zero header byte terminates the run list.
            if (header == 0) break;
            // The low nibble gives the byte width of the cluster count and the high nibble the
            // width of the LCN delta; a zero delta width marks a sparse run.
            int lengthSize = header & 0x0F;
            int offsetSize = (header >> 4) & 0x0F;
            // A run whose fields would extend past end is dropped and decoding stops, so a
            // truncated list yields only its complete runs.
            if (i + lengthSize > end) break;

            long clusters = ReadLe(buffer, i, lengthSize);
            i += lengthSize;

            if (offsetSize == 0)
            {
                runs.Add(new NtfsRun(-1, clusters)); // sparse
            }
            else
            {
                if (i + offsetSize > end) break;
                long delta = ReadSigned(buffer, i, offsetSize);
                i += offsetSize;
                previousLcn += delta;
                runs.Add(new NtfsRun(previousLcn, clusters));
            }
        }
        return runs;
    }

    private static long ReadLe(byte[] b, int i, int n)
    {
        long v = 0;
        for (int k = 0; k < n; k++) v |= (long)b[i + k] << (8 * k);
        return v;
    }

    private static long ReadSigned(byte[] b, int i, int n)
    {
        long v = ReadLe(b, i, n);
        // Sign-extends from the top byte; e.g. the single byte 0xFF gives 255 - 256 = -1.
        if (n > 0 && (b[i + n - 1] & 0x80) != 0) v -= 1L << (8 * n);
        return v;
    }
}

/// <summary>
/// A single NTFS MFT file record with its original, recovered identity.
/// </summary>
public sealed class NtfsFileRecord
{
    public required long RecordNumber { get; init; }
    public bool InUse { get; init; }
    public bool IsDirectory { get; init; }
    /// <summary>Non-zero for an extension record belonging to another (base) record.</summary>
    public long BaseRecordNumber { get; init; }
    /// <summary>False when the record is damaged/torn.</summary>
    public bool FixupValid { get; init; } = true;
    public DateTime? Modified { get; set; }
    public bool DataCompressedOrEncrypted { get; set; }
    /// <summary>True if the file has an $ATTRIBUTE_LIST.</summary>
    public bool HasAttributeList { get; set; }

    public string? FileName { get; set; }
    public long ParentRecordNumber { get; set; }
    public long RealSize { get; set; }
    public bool HasData { get; set; }
    public bool DataResident { get; set; }
    public byte[]? ResidentData { get; set; }
    public IReadOnlyList<NtfsRun>? DataRuns { get; set; }
}
