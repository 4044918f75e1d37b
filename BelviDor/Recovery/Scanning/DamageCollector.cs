namespace BelviDor.Recovery.Scanning;

/// <summary>Accumulates recovered file regions across blocks and merges adjacent run-ups.</summary>
public sealed class DamageCollector
{
    private readonly long _blockSize;
    private readonly List<DamageRange> _ranges = new();

    /// <summary>Creates a collector where block addresses are scaled by <paramref name="blockSize"/>.</summary>
    public DamageCollector(long blockSize) => _blockSize = blockSize;

    /// <summary>Number of ranges recorded so far.</summary>
    public int Count => _ranges.Count;

    /// <summary>Records a region of <paramref name="length"/> bytes at block <paramref name="blockIndex"/>. Adjacent ranges
    /// with the same reason are merged so a fully lost file surfaces as one region, not one per chain link.</summary>
    public void Add(long blockIndex, long length, string reason)
    {
        // Offsets are block index times block size, so adjacency is tested in bytes, not in
        // indices.
        var offset = blockIndex * _blockSize;
        if (_ranges.Count > 0)
        {
            var last = _ranges[^1];
            // Merges only with the most recent entry, so ranges added out of order stay separate
            // until ToRanges.
            if (last.Reason == reason && last.Offset + last.Length == offset)
            {
                _ranges[^1] = last with { Length = last.Length + length };
                return;
            }
        }
        _ranges.Add(new DamageRange(offset, length, reason));
    }

    /// <summary>Sorts recorded regions by offset and merges adjacent ranges that share the same reason.</summary>
    public IReadOnlyList<DamageRange> ToRanges()
    {
        // Sorting first lets ranges added out of order merge too; overlapping ranges are kept
        // separate because only exact adjacency merges.
        var sorted = _ranges.OrderBy(r => r.Offset).ToList();
        var merged = new List<DamageRange>(sorted.Count);
        foreach (var r in sorted)
        {
            if (merged.Count > 0)
            {
                var last = merged[^1];
                if (last.Reason == r.Reason && last.Offset + last.Length == r.Offset)
                {
                    merged[^1] = last with { Length = last.Length + r.Length };
                    continue;
                }
            }
            merged.Add(r);
        }
        return merged;
    }
}
