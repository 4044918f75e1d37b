namespace Belromex.Engines.Filesystem;

/// <summary>A contiguous byte range on the device; a negative <see cref="PhysicalOffset"/> marks a sparse hole.</summary>
public readonly record struct DataExtent(long PhysicalOffset, long Length)
{
    /// <summary>
    /// Any negative offset counts as a hole, not only -1.
    /// </summary>
    public bool IsSparse => PhysicalOffset < 0;
}
