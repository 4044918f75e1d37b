/*
 * Classifies a boot sector by matching ASCII strings from StringTable at fixed offsets. The first
 * match wins: the three checks at offset 0x03 come first, then FAT labels at 0x52 or 0x36, which
 * are tried only when bytes 510 and 511 are 0x55 and 0xAA. Any other sector is Unknown.
 */
using Belromex.Partitioning;
using Resources.Text;

namespace DiskProbe;

internal static class FilesystemDetector
{
    public static FilesystemHint Detect(ReadOnlySpan<byte> sector)
    {
        // Buffers shorter than 512 bytes give Unknown, which also keeps the reads at 510 and 511
        // in range.
        if (sector.Length < 512) return FilesystemHint.Unknown;

        if (HasAsciiTextAt(sector, 0x03, StringTable.GetString105())) return FilesystemHint.Ntfs;
        if (HasAsciiTextAt(sector, 0x03, StringTable.GetString106())) return FilesystemHint.ExFat;
        if (HasAsciiTextAt(sector, 0x03, StringTable.GetString107())) return FilesystemHint.ReFs;

        var hasFatTrailer = sector[510] == 0x55 && sector[511] == 0xAA;
        if (hasFatTrailer)
        {
            if (HasAsciiTextAt(sector, 0x52, StringTable.GetString108())) return FilesystemHint.Fat32;
            if (HasAsciiTextAt(sector, 0x36, StringTable.GetString109())) return FilesystemHint.Fat12;
            if (HasAsciiTextAt(sector, 0x36, StringTable.GetString110()) || HasAsciiTextAt(sector, 0x36, StringTable.GetString111()))
                return FilesystemHint.Fat16;
        }

        return FilesystemHint.Unknown;
    }

    private static bool HasAsciiTextAt(ReadOnlySpan<byte> sector, int offset, string ascii)
    {
        for (var i = 0; i < ascii.Length; i++)
            if (sector[offset + i] != (byte)ascii[i]) return false;
        return true;
    }
}
