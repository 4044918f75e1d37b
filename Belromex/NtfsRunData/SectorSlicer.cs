/*
 * Reads any byte range by fetching the whole sectors that cover it and copying out the requested
 * slice.
 */
using Belromex.Core.Contracts;

namespace NtfsRunData;

/// <summary>Reads an arbitrary byte range from a sector-addressed device.</summary>
internal static class SectorSlicer
{
    public static byte[] ReadSectorRange(IBlockDevice device, long logicalOffset, int count)
    {
        int sector = device.LogicalSectorSize;
        long firstSector = logicalOffset / sector;
        int lead = (int)(logicalOffset % sector);
        // For offset 1000, count 512 and 512-byte sectors: firstSector is 1, lead is 488, and
        // totalSectors is 2023 / 512 - 1 = 2. That covers bytes 512–1535.
        int totalSectors = (int)((logicalOffset + count + sector - 1) / sector - firstSector);
        byte[] chunk = device.ReadSectors(firstSector, totalSectors);
        var result = new byte[count];
        Array.Copy(chunk, lead, result, 0, count);
        return result;
    }
}
