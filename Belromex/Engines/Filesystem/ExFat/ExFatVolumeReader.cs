using System.Text;
using Belromex.Core.Contracts;
using NtfsRunData;

namespace Belromex.Engines.Filesystem.ExFat;

/// <summary>
/// Walks an exFAT volume: boot-sector geometry, the directory tree from the root cluster
/// (including deleted entry sets) and file content through the FAT chain or a contiguous run.
/// </summary>
public sealed class ExFatVolumeReader
{
    private const uint ExFatEoc = 0xFFFFFFF7; // bad-cluster mark and above end a chain
    private const int DirEntrySize = 32;

    private readonly IBlockDevice device;
    private readonly long fatTableOffset;
    private readonly long clusterHeapOffset;
    private readonly uint clusterCount;
    private readonly uint rootCluster;
    private readonly int bytesPerCluster;

    public ExFatVolumeReader(IBlockDevice device, long volumeByteOffset)
    {
        this.device = device;
        byte[] boot = SectorSlicer.ReadSectorRange(device, volumeByteOffset, 512);
        if (!LooksLikeExFat(boot))
        {
            throw new InvalidDataException("Not an exFAT volume.");
        }

        // Sector and cluster sizes are stored as powers of two; FAT and heap offsets count
        // volume sectors.
        int bytesPerSector = 1 << boot[108];
        bytesPerCluster = bytesPerSector << boot[109];
        fatTableOffset = volumeByteOffset + BitConverter.ToUInt32(boot, 80) * bytesPerSector;
        clusterHeapOffset = volumeByteOffset + BitConverter.ToUInt32(boot, 88) * bytesPerSector;
        clusterCount = BitConverter.ToUInt32(boot, 92);
        rootCluster = BitConverter.ToUInt32(boot, 96);
    }

    public static bool LooksLikeExFat(byte[] boot)
    {
        if (boot.Length < 512 || boot[510] != 0x55 || boot[511] != 0xAA)
        {
            return false;
        }
        // Sectors of 512 to 4096 bytes, clusters of at most 32 MiB.
        return Encoding.ASCII.GetString(boot, 3, 8) == "EXFAT   "
            && boot[108] is >= 9 and <= 12
            && boot[108] + boot[109] <= 25;
    }

    public IEnumerable<ExFatEntry> EnumerateEntries()
    {
        // Shared across the whole walk so a directory cluster reached twice is parsed only once.
        var visited = new HashSet<uint> { rootCluster };
        byte[] root = ReadClusters(ChainFrom(rootCluster), out IReadOnlyList<long> rootClusters);
        return ParseDirectory(root, rootClusters, string.Empty, 0, visited);
    }

    /// <summary>Parses the entry sets of a directory read cluster by cluster.</summary>
    private IEnumerable<ExFatEntry> ParseDirectory(
        byte[] buffer,
        IReadOnlyList<long> clusterOffsets,
        string dirPath,
        int depth,
        HashSet<uint> visited)
    {
        for (int i = 0; i + DirEntrySize <= buffer.Length; i += DirEntrySize)
        {
            byte type = buffer[i];
            if (type == 0x00)
            {
                yield break; // end of directory
            }
            // 0x85 is a live file entry; 0x05 is the same entry with the in-use bit cleared.
            if ((type & 0x7F) != 0x05)
            {
                continue;
            }
            bool inUse = (type & 0x80) != 0;
            int secondaryCount = buffer[i + 1];
            int setEnd = i + (secondaryCount + 1) * DirEntrySize;
            // The first secondary must be a stream extension of the same in-use state.
            if (secondaryCount < 2 || setEnd > buffer.Length || buffer[i + DirEntrySize] != (inUse ? 0xC0 : 0x40))
            {
                continue;
            }

            int stream = i + DirEntrySize;
            int nameLength = buffer[stream + 3];
            var name = new StringBuilder();
            for (int s = stream + DirEntrySize; s < setEnd && buffer[s] == (inUse ? 0xC1 : 0x41); s += DirEntrySize)
            {
                name.Append(Encoding.Unicode.GetString(buffer, s + 2, 30));
            }
            if (name.Length < nameLength)
            {
                continue; // name entries missing: not a usable set
            }

            bool isDir = (BitConverter.ToUInt16(buffer, i + 4) & 0x10) != 0;
            bool noFatChain = (buffer[stream + 1] & 0x02) != 0;
            uint firstCluster = BitConverter.ToUInt32(buffer, stream + 20);
            long dataLength = (long)BitConverter.ToUInt64(buffer, stream + 24);
            string childPath = dirPath + "\\" + name.ToString(0, nameLength);

            yield return new ExFatEntry(childPath, isDir, inUse, dataLength, firstCluster, noFatChain,
                clusterOffsets[i / bytesPerCluster] + i % bytesPerCluster)
            {
                Modified = DateFromTimestamp(BitConverter.ToUInt32(buffer, i + 12), buffer[i + 21]),
            };

            // Recursion needs an in-range first cluster, not seen before, and depth under 40,
            // which bounds the walk on corrupt trees.
            if (isDir && firstCluster >= 2 && firstCluster < clusterCount + 2 && visited.Add(firstCluster) && depth < 40)
            {
                byte[] sub = ReadClusters(ClustersOf(firstCluster, dataLength, noFatChain || !inUse), out IReadOnlyList<long> subClusters);
                foreach (ExFatEntry e in ParseDirectory(sub, subClusters, childPath, depth + 1, visited))
                {
                    yield return e;
                }
            }
            i = setEnd - DirEntrySize;
        }
    }

    public byte[] ReadFileContent(ExFatEntry entry)
    {
        if (entry.DataLength <= 0)
        {
            return Array.Empty<byte>();
        }
        if (entry.DataLength > int.MaxValue || entry.FirstCluster < 2 || entry.FirstCluster >= clusterCount + 2)
        {
            throw new InvalidDataException($"Entry '{entry.Path}' has no readable cluster range.");
        }
        // A freed chain is gone, so deleted files are read as consecutive clusters from the first one.
        List<uint> clusters = ClustersOf(entry.FirstCluster, entry.DataLength, entry.NoFatChain || !entry.InUse);
        if ((long)clusters.Count * bytesPerCluster < entry.DataLength)
        {
            throw new InvalidDataException($"Cluster chain of '{entry.Path}' is shorter than its data length.");
        }

        byte[] result = new byte[entry.DataLength];
        int pos = 0;
        foreach (uint cluster in clusters)
        {
            int take = (int)Math.Min(bytesPerCluster, entry.DataLength - pos);
            if (take <= 0)
            {
                break;
            }
            Buffer.BlockCopy(SectorSlicer.ReadSectorRange(device, ClusterToOffset(cluster), take), 0, result, pos, take);
            pos += take;
        }
        return result;
    }

    /// <summary>
    /// Extents covering the first <see cref="ExFatEntry.DataLength" /> bytes of the entry, found like
    /// <see cref="ReadFileContent" /> finds its clusters. Contiguous clusters coalesce; the final extent is clipped.
    /// </summary>
    public IReadOnlyList<DataExtent> GetDataExtents(ExFatEntry entry)
    {
        var extents = new List<DataExtent>();
        if (entry.IsDirectory || entry.DataLength <= 0 || entry.FirstCluster < 2 || entry.FirstCluster >= clusterCount + 2)
        {
            return extents;
        }
        long remaining = entry.DataLength;
        foreach (uint cluster in ClustersOf(entry.FirstCluster, entry.DataLength, entry.NoFatChain || !entry.InUse))
        {
            if (remaining <= 0)
            {
                break;
            }
            long take = Math.Min(bytesPerCluster, remaining);
            long off = ClusterToOffset(cluster);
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

    private ExFatBitmap? bitmap;

    public bool AnyClusterAllocated(ExFatEntry entry)
    {
        bitmap ??= ReadBitmap();
        // Uses the same consecutive layout assumed for deleted files; a set bit means a cluster has
        // been given to another file, and a cluster outside the heap is suspect as well.
        long clustersNeeded = (entry.DataLength + bytesPerCluster - 1) / bytesPerCluster;
        for (long k = 0; k < clustersNeeded; k++)
        {
            long c = entry.FirstCluster + k;
            if (c < 2 || c >= clusterCount + 2 || bitmap.IsAllocated(c))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The allocation bitmap named by the root directory's bitmap entry (type 0x81), read as
    /// consecutive clusters. Flag bit 0 set marks the second bitmap of a two-FAT volume, which is passed over.
    /// </summary>
    private ExFatBitmap ReadBitmap()
    {
        byte[] root = ReadClusters(ChainFrom(rootCluster), out _);
        for (int i = 0; i + DirEntrySize <= root.Length && root[i] != 0x00; i += DirEntrySize)
        {
            if (root[i] == 0x81 && (root[i + 1] & 0x01) == 0)
            {
                uint first = BitConverter.ToUInt32(root, i + 20);
                long length = (long)BitConverter.ToUInt64(root, i + 24);
                byte[] bits = ReadClusters(ClustersOf(first, length, true), out _);
                return new ExFatBitmap(bits[..(int)Math.Min(bits.Length, length)]);
            }
        }
        throw new InvalidDataException("The root directory has no allocation bitmap entry.");
    }

    /// <summary>Clusters holding dataLength bytes: consecutive ones when contiguous, else the FAT chain.</summary>
    private List<uint> ClustersOf(uint firstCluster, long dataLength, bool contiguous)
    {
        if (!contiguous)
        {
            return ChainFrom(firstCluster);
        }
        long needed = (dataLength + bytesPerCluster - 1) / bytesPerCluster;
        // Capped at the end of the cluster heap.
        long available = clusterCount + 2L - firstCluster;
        return Enumerable.Range(0, (int)Math.Max(0, Math.Min(needed, available))).Select(c => firstCluster + (uint)c).ToList();
    }

    private byte[] ReadClusters(List<uint> clusters, out IReadOnlyList<long> clusterOffsets)
    {
        var offsets = new List<long>();
        byte[] result = new byte[clusters.Count * bytesPerCluster];
        for (int k = 0; k < clusters.Count; k++)
        {
            long off = ClusterToOffset(clusters[k]);
            offsets.Add(off);
            byte[] cluster = SectorSlicer.ReadSectorRange(device, off, bytesPerCluster);
            Buffer.BlockCopy(cluster, 0, result, k * bytesPerCluster, bytesPerCluster);
        }
        clusterOffsets = offsets;
        return result;
    }

    /// <summary>
    /// Cluster numbering starts at 2, so cluster 2 sits at the start of the cluster heap.
    /// </summary>
    private long ClusterToOffset(uint cluster) => clusterHeapOffset + (cluster - 2L) * bytesPerCluster;

    private List<uint> ChainFrom(uint cluster)
    {
        var chain = new List<uint>();
        // The length cap stops a looping chain after at most clusterCount + 1 clusters.
        for (uint c = cluster; c >= 2 && c < clusterCount + 2 && chain.Count <= clusterCount; c = FatValue(c))
        {
            chain.Add(c);
        }
        return chain;
    }

    private long cachedWindowStart = -1;
    private byte[] fatWindow = [];

    private uint FatValue(uint cluster)
    {
        long byteOffset = cluster * 4L;
        // The FAT is read in 4096-byte windows, and only the latest window is cached.
        long windowStart = byteOffset / 4096 * 4096;
        if (windowStart != cachedWindowStart)
        {
            long limit = (clusterCount + 2L) * 4;
            fatWindow = SectorSlicer.ReadSectorRange(device, fatTableOffset + windowStart, (int)Math.Min(4096, Math.Max(limit - windowStart, 4)));
            cachedWindowStart = windowStart;
        }
        uint next = BitConverter.ToUInt32(fatWindow, (int)(byteOffset - windowStart));
        // A bad-cluster mark or end-of-chain ends the walk (as does a free 0 through the loop bound).
        return next >= ExFatEoc ? 0 : next;
    }

    private static DateTime? DateFromTimestamp(uint stamp, byte tenMs)
    {
        // Bits: 0–4 double seconds, 5–10 minutes, 11–15 hours, 16–20 day, 21–24 month,
        // 25–31 year from 1980; the 10 ms field adds up to 1.99 s.
        int seconds = (int)(stamp & 0x1F) * 2;
        int minutes = (int)(stamp >> 5) & 0x3F;
        int hours = (int)(stamp >> 11) & 0x1F;
        int day = (int)(stamp >> 16) & 0x1F;
        int month = (int)(stamp >> 21) & 0x0F;
        int year = 1980 + (int)(stamp >> 25);
        if (month is < 1 or > 12 || day is < 1 or > 31 || hours > 23 || minutes > 59 || seconds > 59 || tenMs > 199)
        {
            return null;
        }
        try
        {
            return new DateTime(year, month, day, hours, minutes, seconds, DateTimeKind.Unspecified).AddMilliseconds(tenMs * 10);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
