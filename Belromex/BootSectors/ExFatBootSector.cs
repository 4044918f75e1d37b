/*
 * Validates an exFAT boot sector and copies its layout fields into an immutable record. It
 * collects every failed check as a message rather than stopping at the first. Parse decodes
 * shift-encoded sizes and 32/64-bit offsets. ComputeChecksum separately recomputes the boot-region
 * checksum so a caller can compare it with the stored value.
 */
using System.Collections.Generic;
using Localization;

namespace BootSectors;

internal sealed record ExFatBootSector(int BytesPerSector, int SectorsPerCluster, long VolumeLength, long FatOffset, long FatLength, long ClusterHeapOffset, long ClusterCount, long FirstClusterOfRoot, int FatCount, List<string> Issues)
{
    /// <summary>
    /// A record counts as valid only when Parse recorded no issue; its numeric fields are filled in
    /// even when checks fail.
    /// </summary>
    public bool IsValid() => Issues.Count == 0;

    public static ExFatBootSector Parse(byte[] bootSector, long availableSectors)
    {
        List<string> issues = new List<string>();

        // A buffer shorter than one sector cannot be indexed up to the signature bytes, so it
        // returns zeroed fields with this single issue.
        if (bootSector.Length < 512)
        {
            issues.Add(StringTable.GetString0());

            return new ExFatBootSector(0, 0, 0L, 0L, 0L, 0L, 0L, 0L, 0, issues);
        }

        if (!ByteFieldReader.MatchesAscii(bootSector, 3, StringTable.GetString48()))
        {
            issues.Add(StringTable.GetString49());
        }


        // Bytes 510 and 511 must hold the 0x55, 0xAA boot signature.
        if (bootSector[510] != 85 || bootSector[511] != 170)
        {
            issues.Add(StringTable.GetString3());
        }


        // Any nonzero byte from 11 through 63 adds one issue; the break stops it from being
        // repeated for each byte.
        for (int index = 11; index < 64; index++)
        {
            if (bootSector[index] != 0)
            {
                issues.Add(StringTable.GetString50());
                break;
            }
        }

        int bytesPerSectorShift = bootSector[108];
        int sectorsPerClusterShift = bootSector[109];
        int fatCount = bootSector[110];
        if (bytesPerSectorShift is < 9 or > 12)
        {
            issues.Add($"{StringTable.GetString51()}{bytesPerSectorShift}{StringTable.GetString5()}");
        }

        // The two shifts together are capped at 25, so a cluster is at most 2^25 bytes.
        if (bytesPerSectorShift + sectorsPerClusterShift > 25)
        {
            issues.Add($"{StringTable.GetString52()}{sectorsPerClusterShift}{StringTable.GetString5()}");
        }

        if (fatCount is < 1 or > 2)
        {
            issues.Add($"{StringTable.GetString31()}{fatCount}{StringTable.GetString5()}");
        }

        long volumeLength = (long)ByteFieldReader.ReadUInt64(bootSector, 72);
        long fatOffset = ByteFieldReader.ReadUInt32(bootSector, 80);
        long fatLength = ByteFieldReader.ReadUInt32(bootSector, 84);
        long clusterHeapOffset = ByteFieldReader.ReadUInt32(bootSector, 88);
        long clusterCount = ByteFieldReader.ReadUInt32(bootSector, 92);
        long firstClusterOfRoot = ByteFieldReader.ReadUInt32(bootSector, 96);
        if (volumeLength < 24)
        {
            issues.Add(StringTable.GetString53());
        }
        else if (availableSectors > 0 && volumeLength > availableSectors)
        {
            issues.Add(StringTable.GetString54());
        }

        if (fatOffset < 24)
        {
            issues.Add($"{StringTable.GetString55()}{fatOffset}{StringTable.GetString56()}");
        }

        // The cluster heap must begin after all FAT copies: fatOffset 128, fatLength 64 and
        // fatCount 2 need an offset of at least 256.
        if (clusterHeapOffset < fatOffset + fatLength * fatCount)
        {
            issues.Add(StringTable.GetString57());
        }

        // Cluster numbers start at 2, so with clusterCount 1000 the root must lie in 2 through
        // 1001.
        if (firstClusterOfRoot < 2 || firstClusterOfRoot > clusterCount + 1)
        {
            issues.Add($"{StringTable.GetString37()}{firstClusterOfRoot}{StringTable.GetString38()}");
        }

        // Out-of-range shifts yield 0 instead of a shifted value; shift 9 gives 1 << 9 = 512.
        int bytesPerSector = ((bytesPerSectorShift is >= 9 and <= 12) ? (1 << bytesPerSectorShift) : 0);
        int sectorsPerCluster = ((bytesPerSectorShift + sectorsPerClusterShift <= 25 && sectorsPerClusterShift >= 0) ? (1 << sectorsPerClusterShift) : 0);

        return new ExFatBootSector(bytesPerSector, sectorsPerCluster, volumeLength, fatOffset, fatLength, clusterHeapOffset, clusterCount, firstClusterOfRoot, fatCount, issues);
    }

    /// <summary>
    /// Sums the first 11 sectors (5632 bytes at 512-byte sectors) and skips offsets 106, 107 and
    /// 112. The data must hold at least that many bytes.
    /// </summary>
    public static uint ComputeChecksum(byte[] data, int bytesPerSector)
    {
        uint checksum = 0u;
        for (int length = bytesPerSector * 11, index = 0; index < length; index++)
        {
            if (index is not (>= 106 and <= 107 or 112))
            {
                // Each step rotates the running value right by one bit and then adds the byte,
                // wrapping on uint overflow.
                checksum = (((checksum & 1) != 0) ? 2147483648u : 0u) + (checksum >> 1) + data[index];
            }
        }

        return checksum;
    }
}
