namespace Belromex.Partitioning;

/// <summary>
/// One sector-aligned write the partitioning step will perform. Carries the LBA,
/// the exact bytes and a human-readable <see cref="Purpose"/> tag.
/// </summary>
public sealed record SectorWrite(long Lba, byte[] Data, string Purpose)
{
    /// <summary>
    /// Integer division, so a trailing partial sector is dropped: 1536 bytes at 512-byte sectors
    /// counts as 3, and 1000 bytes as 1.
    /// </summary>
    public int SectorCount(int sectorSize) => Data.Length / sectorSize;
}
