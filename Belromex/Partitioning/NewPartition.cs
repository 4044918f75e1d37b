namespace Belromex.Partitioning;

/// <summary>A partition the user would like built.</summary>
public sealed record NewPartition(
    long StartLba,
    long SectorCount,
    FilesystemHint Filesystem,
    string Label)
{
    /// <summary>
    /// End is inclusive, so 2048 sectors from LBA 2048 end at LBA 4095; a zero count gives an end
    /// below the start.
    /// </summary>
    public long EndLba => StartLba + SectorCount - 1;
}
