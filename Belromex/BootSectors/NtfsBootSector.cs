using System.Collections.Generic;

namespace BootSectors;

/// <summary>
/// Parsed NTFS boot sector; Issues collects every failed check, and the record is valid only when
/// none failed.
/// </summary>
internal sealed record NtfsBootSector(int BytesPerSector, int SectorsPerCluster, long TotalSectors, long MftFirstCluster, long MftMirrFirstCluster, int MftRecordSizeBytes, ulong VolumeSerialNumber, List<string> Issues)
{
    public long BytesPerCluster => (long)BytesPerSector * SectorsPerCluster;

    public bool IsValid() => Issues.Count == 0;

    /// <summary>
    /// maxVolumeBytes bounds TotalSectors × BytesPerSector; zero or less disables that check.
    /// </summary>
    public static NtfsBootSector Parse(byte[] bootSector, long maxVolumeBytes)
    {
        List<string> issues = new List<string>();

        // A short buffer yields an all-zero record with one issue, since later field offsets reach
        // byte 511.
        if (bootSector.Length < 512)
        {
            issues.Add("Boot sector shorter than 512 bytes.");

            return new NtfsBootSector(0, 0, 0L, 0L, 0L, 0, 0UL, issues);
        }

        if (!ByteFieldReader.MatchesAscii(bootSector, 3, "NTFS    "))
        {
            issues.Add("OEM name is not NTFS.");
        }

        // The sector must end with the 0x55 0xAA signature at offsets 510 and 511.
        if (bootSector[510] != 85 || bootSector[511] != 170)
        {
            issues.Add("Missing 0x55AA signature.");
        }

        int bytesPerSector = ByteFieldReader.ReadUInt16(bootSector, 11);
        int sectorsPerCluster = bootSector[13];
        long totalSectors = (long)ByteFieldReader.ReadUInt64(bootSector, 40);
        long mftFirstCluster = (long)ByteFieldReader.ReadUInt64(bootSector, 48);
        long mftMirrFirstCluster = (long)ByteFieldReader.ReadUInt64(bootSector, 56);
        ulong volumeSerialNumber = ByteFieldReader.ReadUInt64(bootSector, 72);

        if (!ByteFieldReader.IsPowerOfTwo(bytesPerSector) || bytesPerSector is < 512 or > 4096)
        {
            issues.Add($"Bytes per sector {bytesPerSector} is not a power of two from 512 to 4096.");
        }

        if (!ByteFieldReader.IsPowerOfTwo(sectorsPerCluster))
        {
            issues.Add($"Sectors per cluster {sectorsPerCluster} is not a power of two.");
        }

        if (totalSectors <= 0)
        {
            issues.Add("Total sector count is zero.");
        }
        else if (maxVolumeBytes > 0 && totalSectors > maxVolumeBytes / Math.Max(1, bytesPerSector))
        {
            issues.Add("Volume is larger than the space available.");
        }

        // A positive value counts clusters per record; a negative value n means 2^-n bytes, e.g.
        // -10 gives 1024. A size that cannot be worked out stays 0, which callers treat as an
        // MFT that cannot be located.
        sbyte clustersPerRecord = (sbyte)bootSector[64];
        long recordSize = clustersPerRecord > 0
            ? clustersPerRecord * (long)bytesPerSector * sectorsPerCluster
            : -clustersPerRecord is > 0 and < 31 ? 1L << -clustersPerRecord : 0;
        int mftRecordSizeBytes = recordSize is > 0 and <= int.MaxValue ? (int)recordSize : 0;

        return new NtfsBootSector(bytesPerSector, sectorsPerCluster, totalSectors, mftFirstCluster, mftMirrFirstCluster, mftRecordSizeBytes, volumeSerialNumber, issues);
    }
}
