using Belromex.Core.Contracts;
using NtfsRunData;

namespace Belromex.Engines.Filesystem.Mbr;

/// <summary>
/// Parses a classic MBR partition table. Returns an empty list when the
/// signature is missing (not an MBR disk); only primary entries are decoded.
/// </summary>
public static class MbrReader
{
    public static IReadOnlyList<MbrPartition> ReadPartitions(IBlockDevice device)
    {
        byte[] sector = SectorSlicer.ReadSectorRange(device, 0, 512);
        // Without the 0x55 0xAA signature at bytes 510-511 the disk is treated as having no MBR.
        if (sector[510] != 0x55 || sector[511] != 0xAA)
            return Array.Empty<MbrPartition>();

        var result = new List<MbrPartition>();
        for (int i = 0; i < 4; i++)
        {
            // The four 16-byte primary entries start at byte 446.
            int entry = 446 + i * 16;
            byte type = sector[entry + 4];
            // Type 0 marks an unused slot.
            if (type == 0)
                continue;
            // Start and size are 32-bit sector counts, widened to long in the record.
            uint startLba = BitConverter.ToUInt32(sector, entry + 8);
            uint sectors = BitConverter.ToUInt32(sector, entry + 12);
            result.Add(new MbrPartition(type, startLba, sectors));
        }
        return result;
    }
}
