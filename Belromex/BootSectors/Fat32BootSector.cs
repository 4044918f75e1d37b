/*
 * Parses a FAT32 boot sector from raw bytes into a record, reading fixed-offset fields through
 * ByteFieldReader and then checking them. Each failed check adds a message to one issues list, and
 * parsing continues, so a single call reports every problem at once. A buffer shorter than 512
 * bytes is the only early exit. IsValid just tests whether that list is empty.
 */
using System.Collections.Generic;

namespace BootSectors;

/// <summary>
/// Parsed FAT32 boot sector (BPB and extended BPB); Issues collects every failed check, and the
/// record is valid only when none failed.
/// </summary>
internal sealed record Fat32BootSector(int BytesPerSector, int SectorsPerCluster, int ReservedSectors, int FatCount, long TotalSectors, long FatSizeSectors, uint RootDirCluster, int FsInfoSector, int BackupBootSector, List<string> Issues)
{
    /// <summary>First sector after the reserved area and all FAT copies.</summary>
    public long FirstDataSector => ReservedSectors + FatCount * FatSizeSectors;

    public bool IsValid() => Issues.Count == 0;

    /// <summary>
    /// availableSectors bounds TotalSectors; zero or less disables that check.
    /// </summary>
    public static Fat32BootSector Parse(byte[] bootSector, long availableSectors)
    {
        List<string> issues = new List<string>();

        if (bootSector.Length < 512)
        {
            issues.Add("Boot sector shorter than 512 bytes.");

            // Later reads reach byte 511, so a short buffer returns at once with all fields zero
            // and one issue.
            return new Fat32BootSector(0, 0, 0, 0, 0L, 0L, 0u, 0, 0, issues);
        }

        // A missing signature is only recorded; the fields are still read and checked.
        if (bootSector[510] != 85 || bootSector[511] != 170)
        {
            issues.Add("Missing 0x55AA signature.");
        }

        int bytesPerSector = ByteFieldReader.ReadUInt16(bootSector, 11);
        int sectorsPerCluster = bootSector[13];
        int reservedSectors = ByteFieldReader.ReadUInt16(bootSector, 14);
        int fatCount = bootSector[16];
        // The sector counts are read as unsigned 32-bit values and held in long, so later products
        // and comparisons stay non-negative and cannot overflow int.
        long totalSectors = ByteFieldReader.ReadUInt32(bootSector, 32);
        long fatSizeSectors = ByteFieldReader.ReadUInt32(bootSector, 36);
        uint rootDirCluster = ByteFieldReader.ReadUInt32(bootSector, 44);
        int fsInfoSector = ByteFieldReader.ReadUInt16(bootSector, 48);
        int backupBootSector = ByteFieldReader.ReadUInt16(bootSector, 50);

        if (!ByteFieldReader.IsPowerOfTwo(bytesPerSector) || bytesPerSector is < 512 or > 4096)
        {
            issues.Add($"Bytes per sector {bytesPerSector} is not a power of two from 512 to 4096.");
        }

        if (!ByteFieldReader.IsPowerOfTwo(sectorsPerCluster))
        {
            issues.Add($"Sectors per cluster {sectorsPerCluster} is not a power of two.");
        }

        if (reservedSectors < 1)
        {
            issues.Add("Reserved sector count is zero.");
        }

        if (fatCount < 1)
        {
            issues.Add("FAT count is zero.");
        }

        if (fatSizeSectors == 0)
        {
            issues.Add("FAT size is zero.");
        }

        // Cluster numbering starts at 2.
        if (rootDirCluster < 2)
        {
            issues.Add($"Root directory cluster {rootDirCluster} is below 2.");
        }

        // fatCount is widened to long by fatSizeSectors. For example, 32 reserved + 2 × 1000 FAT
        // sectors gives 2032.
        long firstDataSector = reservedSectors + fatCount * fatSizeSectors;
        // With the 2032 example, a total of 2032 or less fails here. The available-space bound is
        // then not checked, because of the else.
        if (totalSectors <= firstDataSector)
        {
            issues.Add("Total sectors do not reach past the FAT area.");
        }
        else if (availableSectors > 0 && totalSectors > availableSectors)
        {
            issues.Add("Volume is larger than the space available.");
        }

        return new Fat32BootSector(bytesPerSector, sectorsPerCluster, reservedSectors, fatCount, totalSectors, fatSizeSectors, rootDirCluster, fsInfoSector, backupBootSector, issues);
    }
}
