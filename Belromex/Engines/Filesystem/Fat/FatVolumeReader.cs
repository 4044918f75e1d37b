/*
 * Parses a FAT16 or FAT32 boot sector into a volume layout, then walks the directory tree from the
 * root, recursing into subdirectories and yielding each entry with its decoded name, size, first
 * cluster, timestamp and the device offset of its 32-byte record. Directory and file clusters are
 * located by following FAT chains; deleted entries, whose chains are freed, are instead assumed to
 * occupy contiguous clusters from their first cluster. GetDataExtents turns an entry into physical
 * byte runs, and AnyClusterAllocated reports whether a deleted file's clusters have since been
 * reused. Every FAT lookup goes through FatValue, which keeps one cached 4096-byte window of the
 * first FAT table as shared mutable state.
 */
using System.Text;
using Belromex.Core.Contracts;
using NtfsRunData;

namespace Belromex.Engines.Filesystem.Fat;

/// <summary>
/// Walks a FAT16/32 partition: directory tree, FAT chains (as <see cref="DataExtent" />
/// runs), LFN reassembly.
/// </summary>
public sealed class FatVolumeReader
{
    private const uint Fat32Eoc        = 0x0FFFFFF8; // chain terminator on Fat32
    private const int DirEntrySize = 32;

    private readonly IBlockDevice device;
    private readonly long partitionOffset;
    private readonly long fatTableOffset;
    private readonly long rootDirOffset;     // FAT16
    private readonly int rootDirBytes;
    /// <summary>
    /// Device offset of data cluster 2, the first addressable cluster.
    /// </summary>
    private readonly long firstDataByte;
    private readonly uint rootCluster;       // FAT32

    public int BytesPerSector { get; }
    public int BytesPerCluster { get; }
    public uint ClusterCount { get; }
    public bool IsFat32 { get; }

    public FatVolumeReader(IBlockDevice device, long partitionByteOffset)
    {
        this.device = device;
        partitionOffset = partitionByteOffset;
        // The first 512 bytes of the partition are treated as the boot sector and its BIOS
        // parameter block.
        byte[] boot = SectorSlicer.ReadSectorRange(device, partitionByteOffset, 512);
        if (!LooksLikeFat(boot))
        {
            throw new InvalidDataException("Not a FAT volume.");
        }

        BytesPerSector = BitConverter.ToUInt16(boot, 11);
        byte sectorsPerCluster = boot[13];
        ushort reservedSectors = BitConverter.ToUInt16(boot, 14);
        byte fatCount = boot[16];
        ushort rootEntries = BitConverter.ToUInt16(boot, 17);
        // A zero 16-bit total at offset 19 means the count lives in the 32-bit field at offset 32.
        uint totalSectors = BitConverter.ToUInt16(boot, 19) != 0
            ? BitConverter.ToUInt16(boot, 19)
            : BitConverter.ToUInt32(boot, 32);
        // FAT32 leaves the 16-bit sectors-per-FAT field at 22 zero and stores the value at offset
        // 36.
        uint sectorsPerFat = BitConverter.ToUInt16(boot, 22) != 0
            ? BitConverter.ToUInt16(boot, 22)
            : BitConverter.ToUInt32(boot, 36);

        BytesPerCluster = BytesPerSector * sectorsPerCluster;
        rootDirBytes = rootEntries * DirEntrySize;
        // Rounds up to whole sectors: 512 root entries give 16384 bytes, 32 sectors of 512; FAT32
        // has no fixed root, so this is 0.
        int rootDirSectors = (rootDirBytes + BytesPerSector - 1) / BytesPerSector;
        long dataSectors = totalSectors - reservedSectors - fatCount * (long)sectorsPerFat - rootDirSectors;
        // A negative result from a corrupt header clamps to zero; the divisor is nonzero because
        // LooksLikeFat rejected a zero sectors-per-cluster.
        ClusterCount = (uint)Math.Max(0, dataSectors / sectorsPerCluster);
        if (ClusterCount < 4085)
        {
            throw new NotSupportedException("Volume cluster count is below the FAT16 cluster floor; classification would be ambiguous.");
        }
        // The FAT width is chosen from the cluster count alone, not from any type label in the
        // boot sector.
        IsFat32 = ClusterCount >= 65525;

        fatTableOffset = partitionByteOffset + reservedSectors * (long)BytesPerSector;
        // Layout is reserved sectors, then fatCount FAT copies, then the FAT16 root region; on
        // FAT32 that region is empty, so rootDirOffset equals firstDataByte.
        rootDirOffset = fatTableOffset + fatCount * (long)sectorsPerFat * BytesPerSector;
        firstDataByte = rootDirOffset + rootDirSectors * (long)BytesPerSector;
        rootCluster = IsFat32 ? BitConverter.ToUInt32(boot, 44) : 0;
    }

    public static bool LooksLikeFat(byte[] boot)
    {
        // The 0x55 0xAA signature at bytes 510 and 511 is required before any field is trusted.
        if (boot.Length < 512 || boot[510] != 0x55 || boot[511] != 0xAA)
        {
            return false;
        }
        ushort bytesPerSector = BitConverter.ToUInt16(boot, 11);
        byte sectorsPerCluster = boot[13];
        ushort reservedSectors = BitConverter.ToUInt16(boot, 14);
        byte fatCount = boot[16];
        bool ok = bytesPerSector is 512 or 1024 or 2048 or 4096;
        // Sectors per cluster must be a nonzero power of two; n & (n - 1) clears the lowest set
        // bit, leaving zero only for powers of two.
        ok &= sectorsPerCluster > 0 && (sectorsPerCluster & (sectorsPerCluster - 1)) == 0;
        ok &= reservedSectors != 0 && fatCount is >= 1 and <= 2;
        if (!ok)
        {
            return false;
        }
        // NTFS and exFAT boot sectors carry the same signature, so their OEM name at offset 3 is
        // used to exclude them.
        string fs = Encoding.ASCII.GetString(boot, 3, 8);
        return !fs.StartsWith("NTFS", StringComparison.Ordinal) && !fs.StartsWith("EXFAT", StringComparison.Ordinal);
    }

    public IEnumerable<FatEntry> EnumerateEntries()
    {
        // One set spans the whole walk, so a directory cluster reached twice through a corrupted
        // tree is parsed only once and cycles end.
        var visited = new HashSet<uint>();
        if (IsFat32)
        {
            byte[] root = ReadChain(rootCluster, true, out IReadOnlyList<long> rootClusters);
            foreach (FatEntry e in ParseDirectory(root, rootClusters, string.Empty, 0, visited))
            {
                yield return e;
            }
        }
        else
        {
            // The FAT16 root is a fixed contiguous region outside the cluster area, so buffer
            // indexes map to device offsets by simple addition.
            byte[] root = SectorSlicer.ReadSectorRange(device, rootDirOffset, rootDirBytes);
            foreach (FatEntry e in ParseDirectory(root, RootDirectoryOffset, string.Empty, 0, visited))
            {
                yield return e;
            }
        }
    }

    /// <summary>Parses a directory read cluster by cluster; each byte index maps into the listed cluster offsets.</summary>
    private IEnumerable<FatEntry> ParseDirectory(
        byte[] buffer,
        IReadOnlyList<long> clusterOffsets,
        string dirPath,
        int depth,
        HashSet<uint> visited)
    {
        // Maps a buffer index through the cluster it falls in: with 4096-byte clusters, index 4128
        // becomes clusterOffsets[1] + 32.
        return ParseDirectory(buffer, i => clusterOffsets[i / BytesPerCluster] + i % BytesPerCluster, dirPath, depth, visited);
    }

    /// <summary>Parses the consecutive 32-byte entries of a directory buffer.</summary>
    private IEnumerable<FatEntry> ParseDirectory(
        byte[] buffer,
        Func<int, long> offsetOf,
        string dirPath,
        int depth,
        HashSet<uint> visited)
    {
        // Fragments accumulate until the next short record consumes them; every non-LFN record
        // clears the list so fragments never leak into a later entry.
        var pending = new List<(byte[] Units, byte Checksum)>(); // LFN fragments collected before the 8.3 record
        for (int i = 0; i + DirEntrySize <= buffer.Length; i += DirEntrySize)
        {
            byte first = buffer[i];
            // A zero first byte ends the directory, so any bytes after it, deleted records
            // included, are never examined.
            if (first == 0x00)
            {
                yield break; // end of directory
            }
            byte attr = buffer[i + 11];
            bool inUse = first != 0xE5;

            // Attribute 0x0F marks an LFN fragment; deleted fragments are dropped, so deleted
            // entries fall back to their short name.
            if (attr == 0x0F)
            {
                if (inUse)
                {
                    var units = new byte[26];
                    // Each fragment holds 13 UTF-16 units split over bytes 1–10, 14–25 and 28–31;
                    // byte 13 is the checksum of the short name it belongs to.
                    Buffer.BlockCopy(buffer, i + 1, units, 0, 10);
                    Buffer.BlockCopy(buffer, i + 14, units, 10, 12);
                    Buffer.BlockCopy(buffer, i + 28, units, 22, 4);
                    pending.Add((units, buffer[i + 13]));
                }
                continue;
            }
            if ((attr & 0x08) != 0 && (attr & 0x10) == 0)
            {
                pending.Clear();
                continue; // volume label
            }
            // A sub-folder's "." and ".." records name the folder itself and its parent.
            if (first == (byte)'.')
            {
                pending.Clear();
                continue;
            }

            string shortName = DecodeShortName(buffer, i, inUse, out bool firstCharacterLost);
            // The long name is used only when its fragments agree with the checksum of this
            // record's 11 name bytes; otherwise the short name stands.
            string name = ReassembleLongName(pending, ShortNameChecksum(buffer, i)) ?? shortName;
            pending.Clear();
            string childPath = dirPath + "/" + name;
            bool isDir = (attr & 0x10) != 0;
            // The cluster number's high word is at offset 20 and its low word at 26: high 0x0001
            // and low 0x0002 give 0x00010002.
            uint firstCluster = (uint)((BitConverter.ToUInt16(buffer, i + 20) << 16) | BitConverter.ToUInt16(buffer, i + 26));
            // Only the low 16 bits of this read are used, which is the modification time; the date
            // is read separately from offset 24.
            long modifiedFat = BitConverter.ToUInt32(buffer, i + 22);
            var modified = DateFromDosDateTime(BitConverter.ToUInt16(buffer, i + 24), (ushort)(modifiedFat & 0xFFFF));

            yield return new FatEntry(
                childPath, isDir, inUse,
                isDir ? 0 : BitConverter.ToUInt32(buffer, i + 28),
                firstCluster,
                modified,
                offsetOf(i),
                firstCharacterLost);

            // The entry is yielded before its contents, so a parent always precedes its children;
            // deleted directories read just their first cluster because their FAT chain is gone,
            // and depth stops at 40 levels.
            if (isDir && firstCluster >= 2 && firstCluster < ClusterCount + 2 && visited.Add(firstCluster) && depth < 40)
            {
                byte[] sub = ReadChain(firstCluster, inUse, out IReadOnlyList<long> subClusters);
                foreach (FatEntry e in ParseDirectory(sub, subClusters, childPath, depth + 1, visited))
                {
                    yield return e;
                }
            }
        }
    }

    /// <summary>Reads a directory's clusters, following the FAT chain when asked; returns the device offset of each cluster.</summary>
    private byte[] ReadChain(uint firstCluster, bool followChain, out IReadOnlyList<long> clusterOffsets)
    {
        // Without a chain only the first cluster is read; an out-of-range start yields an empty
        // chain and an empty buffer.
        List<uint> chain = followChain ? ChainFrom(firstCluster) : new List<uint> { firstCluster };
        var offsets = new List<long>();
        // Clusters are laid end to end in chain order, which the index-to-offset mapping relies
        // on.
        byte[] result = new byte[chain.Count * BytesPerCluster];
        for (int k = 0; k < chain.Count; k++)
        {
            long off = ClusterToOffset(chain[k]);
            offsets.Add(off);
            byte[] cluster = SectorSlicer.ReadSectorRange(device, off, BytesPerCluster);
            Buffer.BlockCopy(cluster, 0, result, k * BytesPerCluster, BytesPerCluster);
        }
        clusterOffsets = offsets;
        return result;
    }

    /// <summary>
    /// Extents covering the first <see cref="FatEntry.Size" /> bytes of the file.
    /// Contiguous clusters coalesce; the final extent is clipped to Size.
    /// </summary>
    public IReadOnlyList<DataExtent> GetDataExtents(FatEntry entry)
    {
        var extents = new List<DataExtent>();
        // Directories, empty files and first clusters outside 2..ClusterCount+1 produce no
        // extents.
        if (entry.IsDirectory || entry.Size <= 0 || entry.FirstCluster < 2 || entry.FirstCluster >= ClusterCount + 2)
        {
            return extents;
        }
        // Rounds up: a 5000-byte file with 4096-byte clusters needs 2 clusters.
        long clustersNeeded = (entry.Size + BytesPerCluster - 1) / BytesPerCluster;
        // Deleted files have no usable chain, so their clusters are assumed consecutive from
        // FirstCluster, capped at ClusterCount.
        IEnumerable<uint> chain = entry.InUse
            ? ChainFrom(entry.FirstCluster)
            : Enumerable.Range(0, (int)Math.Min(clustersNeeded, ClusterCount)).Select(c => entry.FirstCluster + (uint)c);

        long remaining = entry.Size;
        foreach (uint cluster in chain)
        {
            if (remaining <= 0 || cluster < 2)
            {
                break;
            }
            if (cluster >= ClusterCount + 2)
            {
                break; // chain walked off the FAT; stop rather than read wild offsets
            }
            // The last cluster contributes only the remaining bytes: for 5000 bytes, 4096 then
            // 904.
            long take = Math.Min(BytesPerCluster, remaining);
            long off = ClusterToOffset(cluster);
            // A cluster that starts exactly where the previous extent ends extends it, so clusters
            // 5 and 6 of that 5000-byte file become one 5000-byte extent.
            if (extents.Count > 0 && extents[^1].PhysicalOffset + extents[^1].Length == off)
            {
                extents[^1] = extents[^1] with { Length = extents[^1].Length + take };
            }
            else
            {
                extents.Add(new DataExtent(off, take));
            }
            remaining -= take;
        }
        return extents;
    }

    public bool AnyClusterAllocated(FatEntry entry)
    {
        // Checks the clusters a contiguous layout from FirstCluster would occupy; a zero-size
        // entry checks none and returns false.
        long clustersNeeded = (entry.Size + BytesPerCluster - 1) / BytesPerCluster;
        for (long k = 0; k < clustersNeeded; k++)
        {
            uint c = entry.FirstCluster + (uint)k;
            if (c < 2 || c >= ClusterCount + 2)
            {
                return true; // out-of-range → be suspicious, let the caller surface it
            }
            // A nonzero FAT value means the cluster is in use or marked, so the old contents may
            // have been overwritten.
            if (FatValue(c) != 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Cluster 2 maps to firstDataByte and cluster 3 to firstDataByte + BytesPerCluster.
    /// </summary>
    private long ClusterToOffset(uint cluster) => firstDataByte + (cluster - 2L) * BytesPerCluster;

    private List<uint> ChainFrom(uint cluster)
    {
        var chain = new List<uint>();
        // Stops on a cluster outside the data area, and the count cap ends cyclic chains after at
        // most ClusterCount + 1 entries.
        for (uint c = cluster; c >= 2 && c < ClusterCount + 2 && chain.Count <= ClusterCount; c = FatValue(c))
        {
            chain.Add(c);
            uint next = FatValue(c);
            // FAT values at or above the end-of-chain marker, or a free value of 0, end the chain
            // after the current cluster.
            if (next >= (IsFat32 ? Fat32Eoc : 0xFFF8) || next == 0)
            {
                break;
            }
        }
        return chain;
    }

    /// <summary>
    /// Device-relative start of the cached FAT window; -1 forces the first lookup to read.
    /// </summary>
    private long cachedWindowStart = -1;
    private byte[] fatWindow = [];

    private uint FatValue(uint cluster)
    {
        // Entries are 4 bytes on FAT32 and 2 on FAT16: FAT32 cluster 1500 is byte 6000, in window
        // 4096 at offset 1904.
        long byteOffset = cluster * (IsFat32 ? 4 : 2);
        long windowStart = byteOffset / 4096 * 4096;
        if (windowStart != cachedWindowStart)
        {
            long limit = (ClusterCount + 2L) * (IsFat32 ? 4 : 2);
            // The read stops at the end of the entries for the counted clusters but is never
            // shorter than one entry; only the first FAT copy is read.
            fatWindow = SectorSlicer.ReadSectorRange(device, fatTableOffset + windowStart, (int)Math.Min(4096, Math.Max(limit - windowStart, IsFat32 ? 4 : 2)));
            cachedWindowStart = windowStart;
        }
        int offset = (int)(byteOffset - windowStart);
        // The top 4 bits of a FAT32 entry are reserved and masked off.
        return IsFat32 ? BitConverter.ToUInt32(fatWindow, offset) & 0x0FFFFFFF : BitConverter.ToUInt16(fatWindow, offset);
    }

    private static string DecodeShortName(byte[] buf, int offset, bool inUse, out bool firstCharacterLost)
    {
        var raw = new byte[8];
        Buffer.BlockCopy(buf, offset, raw, 0, 8);
        firstCharacterLost = false;
        if (!inUse)
        {
            // Deletion overwrote the first byte with 0xE5, so it is replaced with '_' and the loss
            // is reported.
            raw[0] = (byte)'_'; // first byte was overwritten by the deletion marker
            firstCharacterLost = true;
        }
        else if (raw[0] == 0x05)
        {
            raw[0] = 0xE5; // 0x05 escape used for 0xE5-initial names
        }
        // Short names are space-padded to 8 and 3 bytes; the padding is trimmed after Latin-1
        // decoding.
        string baseName = Encoding.Latin1.GetString(raw).TrimEnd(' ');
        string extension = Encoding.Latin1.GetString(buf, offset + 8, 3).TrimEnd(' ');
        // Byte 12 flags 0x08 and 0x10 ask for a lowercase base name and a lowercase extension
        // respectively.
        if ((buf[offset + 12] & 0x08) != 0)
        {
            baseName = baseName.ToLowerInvariant();
        }
        if ((buf[offset + 12] & 0x10) != 0)
        {
            extension = extension.ToLowerInvariant();
        }
        if (extension.Length > 0)
        {
            return baseName + "." + extension;
        }
        return baseName;
    }

    private static byte ShortNameChecksum(byte[] buf, int offset)
    {
        byte sum = 0;
        for (int i = 0; i < 11; ++i)
        {
            // Rotates the running sum right by one bit and adds the next byte, modulo 256, across
            // all 11 name bytes.
            sum = (byte)(((sum & 1) != 0 ? 0x80 : 0) + (sum >> 1) + buf[offset + i]);
        }
        return sum;
    }

    /// <summary>Reassembles an LFN from pending fragments (stored in reverse order on disk).</summary>
    private static string? ReassembleLongName(List<(byte[] Units, byte Checksum)> fragments, byte? shortNameChecksum)
    {
        if (fragments.Count == 0)
        {
            return null;
        }
        // All fragments of one name carry the checksum of the 8.3 record they belong to.
        byte checksum = fragments[0].Checksum;
        // All fragments must share one checksum; a mix means fragments from different names were
        // collected.
        if (fragments.Any(f => f.Checksum != checksum))
        {
            return null; // mixed checksums ⇒ treat as garbage
        }
        if (shortNameChecksum.HasValue && shortNameChecksum != checksum)
        {
            return null;
        }
        var sb = new StringBuilder();
        // Fragments are stored last part first, so reading the list backwards restores name order.
        for (int i = fragments.Count - 1; i >= 0; --i)
        {
            sb.Append(Encoding.Unicode.GetString(fragments[i].Units));
        }
        string name = sb.ToString();
        // A NUL ends the name inside its last fragment, and 0xFFFF units pad out the rest.
        int nul = name.IndexOf('\0');
        if (nul >= 0)
        {
            name = name[..nul];
        }
        name = name.TrimEnd('\uFFFF');
        // An empty name or one with control characters yields null so the caller falls back to the
        // short name.
        return name.Length > 0 && !name.Any(char.IsControl) ? name : null;
    }

    private static DateTime? DateFromDosDateTime(ushort date, ushort time)
    {
        // Date bits are day 0–4, month 5–8 and years since 1980 in 9–15; time stores seconds
        // halved, so time 28074 decodes to 13:45:20.
        int day = date & 0x1F;
        int month = (date >> 5) & 0x0F;
        int year = 1980 + (date >> 9);
        int seconds = (time & 0x1F) * 2;
        int minutes = (time >> 5) & 0x3F;
        int hours = time >> 11;
        if (month is < 1 or > 12 || day is < 1 or > 31 || hours > 23 || minutes > 59 || seconds > 59)
        {
            return null;
        }
        // The range check allows day 31 in any month; the constructor throws on impossible dates
        // such as the 31st of a 30-day month, which become null.
        try
        {
            return new DateTime(year, month, day, hours, minutes, seconds, DateTimeKind.Unspecified);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Used only for the FAT16 root, whose buffer index is a direct offset into the contiguous root
    /// region.
    /// </summary>
    private long RootDirectoryOffset(int index) => rootDirOffset + index;
}
