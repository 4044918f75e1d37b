using System.Buffers.Binary;
using System.Text;

namespace BelviDor.Tests;

/// <summary>
/// Builds small but well-formed disk images in memory, following the published on-disk layouts
/// (MBR, NTFS, exFAT, FAT16/FAT32). Volume builders return the bytes of one volume; <see cref="MbrDisk"/>
/// places a volume in the single primary partition of an MBR disk. Paths in <see cref="ImageFile"/>
/// use '/' and may name one or more folders, which are created implicitly.
/// </summary>
public static partial class DiskImages
{
    public const int SectorSize = 512;
    public const long DefaultPartitionStartLba = 2048;

    /// <summary>Time stamp of every file and folder (even seconds, so FAT keeps it exactly).</summary>
    public static readonly DateTime FileTime = new(2024, 3, 15, 10, 20, 30, DateTimeKind.Utc);

    public sealed record ImageFile(string Path, byte[] Content, bool Deleted = false);

    public sealed record DiskImage(byte[] Bytes, long PartitionStartLba, long PartitionSectors)
    {
        public long PartitionByteOffset => PartitionStartLba * SectorSize;
        public MemoryBlockDevice Device(string id = "mem0") => new(Bytes, SectorSize, id);
    }

    /// <summary>A resident-size file, a long-named multi-cluster file, a file in a folder and a deleted file.</summary>
    public static IReadOnlyList<ImageFile> SampleFiles { get; } =
    [
        new("readme.txt", Encoding.ASCII.GetBytes("Hello from the test volume.\r\n")),
        new("Long File Name Example.bin", Pattern(6000, 7)),
        new("Docs/notes.txt", Pattern(5000, 11)),
        new("deleted.dat", Pattern(2500, 13), Deleted: true),
    ];

    public static byte[] Pattern(int length, int seed)
    {
        var b = new byte[length];
        for (int i = 0; i < length; i++) b[i] = (byte)(i * seed + i / 251);
        return b;
    }

    public static DiskImage NtfsDisk(IReadOnlyList<ImageFile>? files = null) => MbrDisk(NtfsVolume(files), 0x07);
    public static DiskImage ExFatDisk(IReadOnlyList<ImageFile>? files = null) => MbrDisk(ExFatVolume(files), 0x07);
    public static DiskImage Fat16Disk(IReadOnlyList<ImageFile>? files = null) => MbrDisk(FatVolume(false, files), 0x0E);
    public static DiskImage Fat32Disk(IReadOnlyList<ImageFile>? files = null) => MbrDisk(FatVolume(true, files), 0x0C);

    /// <summary>An MBR disk whose first primary entry holds <paramref name="volume"/> at <paramref name="startLba"/>.</summary>
    public static DiskImage MbrDisk(byte[] volume, byte partitionType, long startLba = DefaultPartitionStartLba)
    {
        long sectors = volume.Length / SectorSize;
        var disk = new byte[(startLba + sectors) * SectorSize];
        volume.CopyTo(disk, startLba * SectorSize);
        W32(disk, 440, 0x1D5C0B7E); // disk signature
        int e = 446;
        disk[e + 1] = disk[e + 5] = 0xFE; // CHS fields marked "use LBA"
        disk[e + 2] = disk[e + 3] = disk[e + 6] = disk[e + 7] = 0xFF;
        disk[e + 4] = partitionType;
        W32(disk, e + 8, startLba);
        W32(disk, e + 12, sectors);
        disk[510] = 0x55;
        disk[511] = 0xAA;
        return new DiskImage(disk, startLba, sectors);
    }

    // ---------------------------------------------------------------- NTFS

    /// <summary>
    /// A 2 MiB NTFS 3.1 volume (4 KiB clusters, 1 KiB file records, 32 MFT records). Layout: $Boot at
    /// LCN 0–1, $MFTMirr at 2, $Bitmap at 3, $MFT at 4–11, $UpCase at 12–43, then folder index blocks and file data.
    /// Records 0–10 exist ($LogFile, $AttrDef, $BadClus and $Secure are empty); user records start at 16
    /// (folders first, then files in list order). Files up to 512 bytes are resident; a live
    /// non-resident file of two or more clusters is split into two runs. Deleted files keep their record
    /// (flags 0), leave the MFT bitmap, $Bitmap and their folder index. The backup boot sector is the last sector.
    /// </summary>
    public static byte[] NtfsVolume(IReadOnlyList<ImageFile>? files = null, long hiddenSectors = DefaultPartitionStartLba)
    {
        files ??= SampleFiles;
        const int spc = 8, cluster = SectorSize * spc, recordSize = 1024, mftRecords = 32, volumeSectors = 4096;
        const long mftLcn = 4, mirrorLcn = 2, bitmapLcn = 3;
        long totalSectors = volumeSectors - 1;
        long clusterCount = totalSectors / spc;
        var vol = new byte[volumeSectors * SectorSize];
        var alloc = new ClusterAllocator(12);
        for (long c = 0; c < 12; c++) alloc.Used.Add(c);

        var nodes = Nodes(files);
        if (16 + nodes.Count > mftRecords) throw new ArgumentException("Too many files for the test MFT.");
        var recNo = new Dictionary<string, long> { [""] = 5 };
        for (int i = 0; i < nodes.Count; i++) recNo[nodes[i].Path] = 16 + i;

        var records = new Dictionary<long, byte[]>();
        var mftBitmap = new byte[8];
        mftBitmap[0] = 1; // $MFT itself
        void Put(long rec, bool inUse, bool isDir, params byte[][] attributes)
        {
            records[rec] = MftRecord(rec, (ushort)((inUse ? 1 : 0) | (isDir ? 2 : 0)), attributes);
            if (inUse) mftBitmap[rec >> 3] |= (byte)(1 << (int)(rec & 7));
        }
        byte[] Fn(long parent, string name, long size, uint flags, byte nameSpace) =>
            FileNameValue(parent, name, size, (size + cluster - 1) / cluster * cluster, flags, nameSpace);

        // Directory index: a large $INDEX_ROOT pointing at one INDX block that lists the live children.
        byte[][] DirectoryAttributes(IEnumerable<(long Rec, string Name, byte[] Key)> children)
        {
            long lcn = alloc.Take(1, true, false)[0].Start;
            IndexBlock(children).CopyTo(vol, lcn * cluster);
            return
            [
                Resident(0x90, IndexRootValue(cluster), "$I30"),
                NonResident(0xA0, [(lcn, 1)], cluster, cluster, "$I30"),
                Resident(0xB0, [1, 0, 0, 0, 0, 0, 0, 0], "$I30"),
            ];
        }
        List<(long Rec, string Name, byte[] Key)> LiveChildren(string dir) => nodes
            .Where(n => ParentOf(n.Path) == dir && !n.Deleted)
            .Select(n => (recNo[n.Path], n.Name, Fn(recNo[dir], n.Name, n.File?.Content.Length ?? 0, n.IsDir ? 0x10000000u : 0x20, 1)))
            .ToList();

        // System files; those of size 0 keep an empty resident $DATA ($Volume adds its name and version 3.1).
        var metaFiles = new (long Rec, string Name, long Size)[]
        {
            (1, "$MFTMirr", cluster), (2, "$LogFile", 0), (3, "$Volume", 0), (4, "$AttrDef", 0), (6, "$Bitmap", 64),
            (7, "$Boot", 2 * cluster), (8, "$BadClus", 0), (9, "$Secure", 0), (10, "$UpCase", 0x20000), (0, "$MFT", mftRecords * recordSize),
        };
        long upcaseLcn = alloc.Take(0x20000 / cluster, true, false)[0].Start;
        for (int ch = 0; ch < 0x10000; ch++) W16(vol, upcaseLcn * cluster + ch * 2, ch is >= 'a' and <= 'z' ? ch - 32 : ch);
        var rootChildren = LiveChildren("");
        rootChildren.AddRange(metaFiles.Select(m => (m.Rec, m.Name, Fn(5, m.Name, m.Size, 0x06, 3))));
        rootChildren.Add((5, ".", Fn(5, ".", 0, 0x10000006, 3)));
        Put(5, true, true, [Resident(0x10, StandardInformation(0x06)), Resident(0x30, Fn(5, ".", 0, 0x10000006, 3), indexed: true),
            .. DirectoryAttributes(rootChildren)]);

        foreach (var n in nodes)
        {
            long rec = recNo[n.Path];
            byte[] si = Resident(0x10, StandardInformation(n.IsDir ? 0u : 0x20));
            if (n.IsDir)
            {
                Put(rec, true, true, [si, Resident(0x30, Fn(recNo[ParentOf(n.Path)], n.Name, 0, 0x10000000, 1), indexed: true),
                    .. DirectoryAttributes(LiveChildren(n.Path))]);
                continue;
            }
            byte[] content = n.File!.Content;
            byte[] data;
            if (content.Length <= 512)
                data = Resident(0x80, content);
            else
            {
                var runs = alloc.Take((content.Length + cluster - 1) / cluster, !n.Deleted, !n.Deleted);
                WriteAcross(vol, content, Expand(runs).Select(c => c * cluster), cluster);
                data = NonResident(0x80, runs, runs.Sum(r => r.Count) * cluster, content.Length);
            }
            Put(rec, !n.Deleted, false, si, Resident(0x30, Fn(recNo[ParentOf(n.Path)], n.Name, content.Length, 0x20, 1), indexed: true), data);
        }

        // $MFT comes last so that its $BITMAP sees every record in use.
        foreach (var (rec, name, size) in metaFiles)
        {
            long lcn = rec switch { 0 => mftLcn, 1 => mirrorLcn, 6 => bitmapLcn, 10 => upcaseLcn, _ => 0 };
            long clusters = (size + cluster - 1) / cluster;
            var attrs = new List<byte[]> { Resident(0x10, StandardInformation(0x06)), Resident(0x30, Fn(5, name, size, 0x06, 3), indexed: true) };
            if (rec == 3)
                attrs.AddRange([Resident(0x60, Encoding.Unicode.GetBytes("TESTVOL")), Resident(0x70, [0, 0, 0, 0, 0, 0, 0, 0, 3, 1, 0, 0])]);
            attrs.Add(size == 0 ? Resident(0x80, []) : NonResident(0x80, [(lcn, clusters)], clusters * cluster, size));
            if (rec == 0) attrs.Add(Resident(0xB0, mftBitmap));
            Put(rec, true, false, [.. attrs]);
        }

        foreach (var (rec, bytes) in records) bytes.CopyTo(vol, mftLcn * cluster + rec * recordSize);
        Array.Copy(vol, mftLcn * cluster, vol, mirrorLcn * cluster, 4 * recordSize);

        var clusterBitmap = new byte[64];
        foreach (long c in alloc.Used) clusterBitmap[c >> 3] |= (byte)(1 << (int)(c & 7));
        clusterBitmap.CopyTo(vol, bitmapLcn * cluster);
        if (alloc.Next > clusterCount) throw new ArgumentException("Test NTFS volume is full.");

        var boot = new byte[SectorSize];
        boot[0] = 0xEB; boot[1] = 0x52; boot[2] = 0x90;
        Ascii(boot, 3, "NTFS    ");
        W16(boot, 0x0B, SectorSize);
        boot[0x0D] = spc;
        boot[0x15] = 0xF8;
        W16(boot, 0x18, 63);
        W16(boot, 0x1A, 255);
        W32(boot, 0x1C, hiddenSectors);
        W32(boot, 0x24, 0x00800080);
        W64(boot, 0x28, totalSectors);
        W64(boot, 0x30, mftLcn);
        W64(boot, 0x38, mirrorLcn);
        boot[0x40] = 0xF6; // 2^10 = 1024-byte file records
        boot[0x44] = 0x01; // one cluster per index block
        W64(boot, 0x48, 0x1234_5678_9ABC_DEF0);
        boot[510] = 0x55;
        boot[511] = 0xAA;
        boot.CopyTo(vol, 0);
        boot.CopyTo(vol, totalSectors * SectorSize);
        return vol;
    }

    private static ushort Sequence(long rec) => (ushort)(rec is > 0 and < 16 ? rec : 1);

    private static long FileReference(long rec) => rec | (long)Sequence(rec) << 48;

    /// <summary>One 1 KiB FILE record: header, update sequence array at 0x30, attributes from 0x38, fixups applied.</summary>
    private static byte[] MftRecord(long number, ushort flags, params byte[][] attributes) => MftRecord(1024, number, flags, attributes);

    /// <summary>A FILE record of <paramref name="size"/> bytes: one update sequence entry per 512-byte stride at 0x30, attributes after it.</summary>
    internal static byte[] MftRecord(int size, long number, ushort flags, params byte[][] attributes)
    {
        var r = new byte[size];
        int off = Align8(0x30 + 2 * (size / 512 + 1));
        Ascii(r, 0, "FILE");
        W16(r, 0x04, 0x30);
        W16(r, 0x06, size / 512 + 1);
        W16(r, 0x10, Sequence(number));
        W16(r, 0x12, 1);
        W16(r, 0x14, off);
        W16(r, 0x16, flags);
        ushort id = 0;
        foreach (byte[] a in attributes)
        {
            a.CopyTo(r, off);
            W16(r, off + 0x0E, id++);
            off += a.Length;
        }
        W32(r, off, 0xFFFFFFFF);
        off += 8;
        W32(r, 0x18, off);
        W32(r, 0x1C, r.Length);
        W16(r, 0x28, id);
        W32(r, 0x2C, number);
        ApplyFixups(r, 0x30);
        return r;
    }

    /// <summary>Moves the last two bytes of every 512-byte stride into the update sequence array and stamps the USN there.</summary>
    private static void ApplyFixups(byte[] block, int usaOffset)
    {
        const ushort usn = 1;
        W16(block, usaOffset, usn);
        for (int i = 0; i < block.Length / 512; i++)
        {
            int end = i * 512 + 510;
            block[usaOffset + 2 + 2 * i] = block[end];
            block[usaOffset + 3 + 2 * i] = block[end + 1];
            W16(block, end, usn);
        }
    }

    internal static byte[] Resident(uint type, byte[] value, string name = "", bool indexed = false)
    {
        int valueOffset = Align8(0x18 + name.Length * 2);
        var a = new byte[Align8(valueOffset + value.Length)];
        W32(a, 0, type);
        W32(a, 4, a.Length);
        a[9] = (byte)name.Length;
        W16(a, 0x0A, 0x18);
        W32(a, 0x10, value.Length);
        W16(a, 0x14, valueOffset);
        a[0x16] = (byte)(indexed ? 1 : 0);
        Encoding.Unicode.GetBytes(name).CopyTo(a, 0x18);
        value.CopyTo(a, valueOffset);
        return a;
    }

    private static byte[] NonResident(uint type, List<(long Start, long Count)> runs, long allocated, long realSize, string name = "")
    {
        var list = new List<byte>();
        long previous = 0;
        foreach (var (start, count) in runs)
        {
            // Mapping pair: header nibbles give the byte widths of the length and the signed LCN delta.
            byte[] length = MinimalLe(count), delta = MinimalLe(start - previous);
            list.Add((byte)(delta.Length << 4 | length.Length));
            list.AddRange(length);
            list.AddRange(delta);
            previous = start;
        }
        list.Add(0);
        int runsOffset = Align8(0x40 + name.Length * 2);
        var a = new byte[Align8(runsOffset + list.Count)];
        W32(a, 0, type);
        W32(a, 4, a.Length);
        a[8] = 1;
        a[9] = (byte)name.Length;
        W16(a, 0x0A, 0x40);
        W64(a, 0x18, runs.Sum(r => r.Count) - 1); // last VCN
        W16(a, 0x20, runsOffset);
        W64(a, 0x28, allocated);
        W64(a, 0x30, realSize);
        W64(a, 0x38, realSize);
        Encoding.Unicode.GetBytes(name).CopyTo(a, 0x40);
        list.CopyTo(a, runsOffset);
        return a;
    }

    /// <summary>Little-endian bytes of a non-negative value, with room for a clear sign bit (at least one byte).</summary>
    private static byte[] MinimalLe(long v)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Add((byte)v);
            v >>= 8;
        } while (v != 0 || (bytes[^1] & 0x80) != 0);
        return [.. bytes];
    }

    private static byte[] StandardInformation(uint attributes)
    {
        var v = new byte[0x48];
        for (int i = 0; i < 4; i++) W64(v, i * 8, FileTime.ToFileTimeUtc());
        W32(v, 0x20, attributes);
        return v;
    }

    private static byte[] FileNameValue(long parent, string name, long size, long allocated, uint flags, byte nameSpace)
    {
        var v = new byte[0x42 + name.Length * 2];
        W64(v, 0, FileReference(parent));
        for (int i = 0; i < 4; i++) W64(v, 8 + i * 8, FileTime.ToFileTimeUtc());
        W64(v, 0x28, allocated);
        W64(v, 0x30, size);
        W32(v, 0x38, flags);
        v[0x40] = (byte)name.Length;
        v[0x41] = nameSpace; // 1 = Win32, 3 = Win32 and DOS
        Encoding.Unicode.GetBytes(name).CopyTo(v, 0x42);
        return v;
    }

    /// <summary>$INDEX_ROOT value for a large $I30 index: only the end entry, with a sub-node at VCN 0.</summary>
    private static byte[] IndexRootValue(int indexBlockSize)
    {
        var v = new byte[0x20 + 24];
        W32(v, 0, 0x30);           // indexed attribute: $FILE_NAME
        W32(v, 4, 1);              // collation: file name
        W32(v, 8, indexBlockSize);
        v[12] = 1;                 // clusters per index block
        W32(v, 0x10, 0x10);        // entries start right after the index header
        W32(v, 0x14, 0x10 + 24);
        W32(v, 0x18, 0x10 + 24);
        v[0x1C] = 1;               // large index
        W16(v, 0x28, 24);
        W32(v, 0x2C, 3);           // sub-node + last entry; VCN 0 follows
        return v;
    }

    /// <summary>One 4 KiB INDX block (leaf) with the entries sorted by upper-cased name.</summary>
    private static byte[] IndexBlock(IEnumerable<(long Rec, string Name, byte[] Key)> entries)
    {
        var b = new byte[4096];
        Ascii(b, 0, "INDX");
        W16(b, 4, 0x28);
        W16(b, 6, b.Length / 512 + 1);
        int pos = 0x40;
        foreach (var (rec, _, key) in entries.OrderBy(e => e.Name.ToUpperInvariant(), StringComparer.Ordinal))
        {
            int length = Align8(16 + key.Length);
            W64(b, pos, FileReference(rec));
            W16(b, pos + 8, length);
            W16(b, pos + 10, key.Length);
            key.CopyTo(b, pos + 16);
            pos += length;
        }
        W16(b, pos + 8, 16);
        W32(b, pos + 12, 2); // last entry
        pos += 16;
        W32(b, 0x18, 0x40 - 0x18);
        W32(b, 0x1C, pos - 0x18);
        W32(b, 0x20, b.Length - 0x18);
        ApplyFixups(b, 0x28);
        return b;
    }

    // ---------------------------------------------------------------- exFAT

    /// <summary>
    /// A 2 MiB exFAT volume (4 KiB clusters, FAT at sector 32, cluster heap at sector 64, 504 clusters).
    /// Cluster 2 holds the allocation bitmap, 3 the (compressed) up-case table, 4 the root folder, then
    /// folders and files. Files in the root carry a FAT chain (a live one of two or more clusters is split
    /// around a free cluster); files in subfolders are contiguous with NoFatChain set. A deleted file's
    /// entry set has the in-use bits cleared and its clusters are freed in the FAT and bitmap.
    /// The main boot region (with checksum sector) is copied to the backup region at sector 12.
    /// </summary>
    public static byte[] ExFatVolume(IReadOnlyList<ImageFile>? files = null, long partitionOffsetSectors = DefaultPartitionStartLba)
    {
        files ??= SampleFiles;
        const int spc = 8, cluster = SectorSize * spc, volumeSectors = 4096, fatOffset = 32, fatLength = 8, heapOffset = 64;
        const int clusterCount = (volumeSectors - heapOffset) / spc;
        var vol = new byte[volumeSectors * SectorSize];
        var fat = new uint[clusterCount + 2];
        fat[0] = 0xFFFFFFF8;
        fat[1] = 0xFFFFFFFF;
        var alloc = new ClusterAllocator(2);
        long Offset(long c) => (heapOffset + (c - 2) * spc) * (long)SectorSize;
        long Place(byte[] content, bool chain, bool live)
        {
            if (content.Length == 0) return 0;
            var list = Expand(alloc.Take((content.Length + cluster - 1) / cluster, live, live && chain)).ToList();
            if (chain && live)
                for (int k = 0; k < list.Count; k++) fat[list[k]] = k + 1 < list.Count ? (uint)list[k + 1] : 0xFFFFFFFF;
            WriteAcross(vol, content, list.Select(Offset), cluster);
            return list[0];
        }

        var bitmap = new byte[(clusterCount + 7) / 8];
        byte[] upcase = UpcaseTable();
        long bitmapCluster = Place(bitmap, true, true); // contents written again once all clusters are known
        long upcaseCluster = Place(upcase, true, true);
        var nodes = Nodes(files);
        var dirCluster = new Dictionary<string, long> { [""] = Place(new byte[cluster], true, true) };
        foreach (var d in nodes.Where(n => n.IsDir)) dirCluster[d.Path] = Place(new byte[cluster], true, true);
        var fileCluster = nodes.Where(n => !n.IsDir)
            .ToDictionary(n => n.Path, n => Place(n.File!.Content, ParentOf(n.Path) == "", !n.Deleted));

        foreach (var (dir, dirFirst) in dirCluster)
        {
            var entries = new List<byte>();
            if (dir == "")
            {
                var label = new byte[32];
                label[0] = 0x83;
                label[1] = 7;
                Encoding.Unicode.GetBytes("TESTVOL").CopyTo(label, 2);
                var bitmapEntry = new byte[32];
                bitmapEntry[0] = 0x81;
                W32(bitmapEntry, 20, bitmapCluster);
                W64(bitmapEntry, 24, bitmap.Length);
                var upcaseEntry = new byte[32];
                upcaseEntry[0] = 0x82;
                W32(upcaseEntry, 4, Checksum32(upcase));
                W32(upcaseEntry, 20, upcaseCluster);
                W64(upcaseEntry, 24, upcase.Length);
                entries.AddRange([.. label, .. bitmapEntry, .. upcaseEntry]);
            }
            foreach (var n in nodes.Where(n => ParentOf(n.Path) == dir))
            {
                entries.AddRange(n.IsDir
                    ? ExFatEntrySet(n.Name, true, dirCluster[n.Path], cluster, false, false)
                    : ExFatEntrySet(n.Name, false, fileCluster[n.Path], n.File!.Content.Length, dir != "", n.Deleted));
            }
            if (entries.Count > cluster) throw new ArgumentException("Too many entries for a one-cluster test folder.");
            entries.CopyTo(vol, (int)Offset(dirFirst));
        }

        foreach (long c in alloc.Used) bitmap[(c - 2) >> 3] |= (byte)(1 << (int)((c - 2) & 7));
        bitmap.CopyTo(vol, Offset(bitmapCluster));
        for (int i = 0; i < fat.Length; i++) W32(vol, fatOffset * SectorSize + i * 4, fat[i]);
        if (alloc.Next > clusterCount + 2) throw new ArgumentException("Test exFAT volume is full.");

        var region = new byte[12 * SectorSize];
        region[0] = 0xEB; region[1] = 0x76; region[2] = 0x90;
        Ascii(region, 3, "EXFAT   ");
        W64(region, 64, partitionOffsetSectors);
        W64(region, 72, volumeSectors);
        W32(region, 80, fatOffset);
        W32(region, 84, fatLength);
        W32(region, 88, heapOffset);
        W32(region, 92, clusterCount);
        W32(region, 96, dirCluster[""]);
        W32(region, 100, 0x5EED1234);
        W16(region, 104, 0x0100);   // revision 1.0
        region[108] = 9;            // 512-byte sectors
        region[109] = 3;            // 8 sectors per cluster
        region[110] = 1;            // one FAT
        region[111] = 0x80;
        region[112] = (byte)(alloc.Used.Count * 100 / clusterCount);
        for (int s = 0; s <= 8; s++)
        {
            // Boot sector and extended boot sectors end with their signatures.
            region[s * SectorSize + 510] = 0x55;
            region[s * SectorSize + 511] = 0xAA;
        }
        uint checksum = 0;
        for (int i = 0; i < 11 * SectorSize; i++)
        {
            if (i is 106 or 107 or 112) continue; // VolumeFlags and PercentInUse are left out
            checksum = ((checksum & 1) != 0 ? 0x80000000 : 0) + (checksum >> 1) + region[i];
        }
        for (int i = 11 * SectorSize; i < 12 * SectorSize; i += 4) W32(region, i, checksum);
        region.CopyTo(vol, 0);
        region.CopyTo(vol, 12 * SectorSize);
        return vol;
    }

    /// <summary>File (0x85), stream extension (0xC0) and file name (0xC1) entries; in-use bits cleared when deleted.</summary>
    private static byte[] ExFatEntrySet(string name, bool isDir, long firstCluster, long dataLength, bool noFatChain, bool deleted)
    {
        int nameEntries = (name.Length + 14) / 15;
        var set = new byte[(2 + nameEntries) * 32];
        set[0] = 0x85;
        set[1] = (byte)(1 + nameEntries);
        W16(set, 4, isDir ? 0x10 : 0x20);
        uint stamp = (uint)((FileTime.Year - 1980) << 25 | FileTime.Month << 21 | FileTime.Day << 16
                            | FileTime.Hour << 11 | FileTime.Minute << 5 | FileTime.Second / 2);
        for (int i = 8; i <= 16; i += 4) W32(set, i, stamp);
        set[32] = 0xC0;
        set[33] = (byte)(firstCluster == 0 ? 0 : 0x01 | (noFatChain ? 0x02 : 0)); // AllocationPossible, NoFatChain
        set[35] = (byte)name.Length;
        ushort hash = 0;
        foreach (char ch in name)
        {
            char up = ch is >= 'a' and <= 'z' ? (char)(ch - 32) : ch; // same mapping as UpcaseTable
            hash = Rotate16(Rotate16(hash, (byte)up), (byte)(up >> 8));
        }
        W16(set, 36, hash);
        W64(set, 40, dataLength); // valid data length
        W32(set, 52, firstCluster);
        W64(set, 56, dataLength);
        for (int k = 0; k < nameEntries; k++)
        {
            set[64 + 32 * k] = 0xC1;
            Encoding.Unicode.GetBytes(name.Substring(15 * k, Math.Min(15, name.Length - 15 * k))).CopyTo(set, 64 + 32 * k + 2);
        }
        ushort setChecksum = 0;
        for (int i = 0; i < set.Length; i++)
            if (i is not (2 or 3)) setChecksum = Rotate16(setChecksum, set[i]);
        W16(set, 2, setChecksum);
        if (deleted)
            for (int i = 0; i < set.Length; i += 32) set[i] &= 0x7F;
        return set;
    }

    private static ushort Rotate16(ushort sum, byte b) => (ushort)(((sum & 1) != 0 ? 0x8000 : 0) + (sum >> 1) + b);

    private static uint Checksum32(byte[] data)
    {
        uint sum = 0;
        foreach (byte b in data) sum = ((sum & 1) != 0 ? 0x80000000 : 0) + (sum >> 1) + b;
        return sum;
    }

    /// <summary>Compressed up-case table: identity up to 'a', 'A'–'Z' for 'a'–'z', identity for the rest.</summary>
    private static byte[] UpcaseTable()
    {
        var units = new List<ushort> { 0xFFFF, 'a' };
        for (char c = 'A'; c <= 'Z'; c++) units.Add(c);
        units.AddRange([0xFFFF, (ushort)(0x10000 - 'z' - 1)]);
        return units.SelectMany(u => new[] { (byte)u, (byte)(u >> 8) }).ToArray();
    }

    // ---------------------------------------------------------------- FAT16 / FAT32

    /// <summary>
    /// A FAT16 (4200 clusters, 512-entry fixed root) or FAT32 (65600 clusters, root at cluster 2, FSInfo at
    /// sector 1, backup boot at 6) volume with one sector per cluster and two FAT copies: just past each
    /// type's cluster-count floor. Names that are not plain upper/lower-case 8.3 get long-name entries and
    /// a "~n" short name; all-lower-case 8.3 names use the NT case flags. Folders start with "." and "..".
    /// A live file of two or more clusters is split around a free cluster. Deleted files have 0xE5 in their
    /// short and long entries and a freed chain (data left in place).
    /// </summary>
    public static byte[] FatVolume(bool fat32, IReadOnlyList<ImageFile>? files = null, long hiddenSectors = DefaultPartitionStartLba)
    {
        files ??= SampleFiles;
        int reserved = fat32 ? 32 : 4, rootEntries = fat32 ? 0 : 512, rootSectors = rootEntries * 32 / SectorSize;
        int clusters = fat32 ? 65600 : 4200;
        int fatSectors = ((clusters + 2) * (fat32 ? 4 : 2) + SectorSize - 1) / SectorSize;
        long totalSectors = reserved + 2L * fatSectors + rootSectors + clusters;
        uint eoc = fat32 ? 0x0FFFFFFFu : 0xFFFF;
        var vol = new byte[totalSectors * SectorSize];
        var fat = new uint[clusters + 2];
        fat[0] = fat32 ? 0x0FFFFFF8u : 0xFFF8;
        fat[1] = eoc;
        long dataStart = (reserved + 2L * fatSectors + rootSectors) * SectorSize;
        long Offset(long c) => dataStart + (c - 2) * SectorSize;
        var alloc = new ClusterAllocator(2);
        List<long> Place(long bytes, bool live)
        {
            var list = Expand(alloc.Take(Math.Max(1, (bytes + SectorSize - 1) / SectorSize), live, live)).ToList();
            if (live)
                for (int k = 0; k < list.Count; k++) fat[list[k]] = k + 1 < list.Count ? (uint)list[k + 1] : eoc;
            return list;
        }

        var nodes = Nodes(files);
        var names = new Dictionary<string, (byte[] Short, byte Case, bool Lfn)>();
        foreach (var group in nodes.GroupBy(n => ParentOf(n.Path)))
        {
            var taken = new HashSet<string>();
            foreach (var n in group) names[n.Path] = ShortName(n.Name, taken);
        }
        int EntryCount(string dir) => (dir == "" ? 1 : 2) + nodes.Where(n => ParentOf(n.Path) == dir)
            .Sum(n => 1 + (names[n.Path].Lfn ? (n.Name.Length + 12) / 13 : 0));

        var dirClusters = new Dictionary<string, List<long>>();
        if (fat32) dirClusters[""] = Place(EntryCount("") * 32, true);
        foreach (var d in nodes.Where(n => n.IsDir)) dirClusters[d.Path] = Place(EntryCount(d.Path) * 32, true);
        var fileClusters = new Dictionary<string, List<long>>();
        foreach (var f in nodes.Where(n => !n.IsDir && n.File!.Content.Length > 0))
        {
            fileClusters[f.Path] = Place(f.File!.Content.Length, !f.Deleted);
            WriteAcross(vol, f.File.Content, fileClusters[f.Path].Select(Offset), SectorSize);
        }
        if (alloc.Next > clusters + 2) throw new ArgumentException("Test FAT volume is full.");

        foreach (string dir in new[] { "" }.Concat(nodes.Where(n => n.IsDir).Select(n => n.Path)))
        {
            var entries = new List<byte>();
            if (dir == "")
                entries.AddRange(FatShortEntry(Encoding.ASCII.GetBytes("TESTVOL    "), 0, 0x08, 0, 0));
            else
            {
                long parent = ParentOf(dir) == "" ? 0 : dirClusters[ParentOf(dir)][0];
                entries.AddRange(FatShortEntry(Encoding.ASCII.GetBytes(".          "), 0, 0x10, dirClusters[dir][0], 0));
                entries.AddRange(FatShortEntry(Encoding.ASCII.GetBytes("..         "), 0, 0x10, parent, 0));
            }
            foreach (var n in nodes.Where(n => ParentOf(n.Path) == dir))
            {
                var (shortName, caseFlags, lfn) = names[n.Path];
                long first = n.IsDir ? dirClusters[n.Path][0] : fileClusters.TryGetValue(n.Path, out var fc) ? fc[0] : 0;
                var set = new List<byte>();
                if (lfn) set.AddRange(LongNameEntries(n.Name, shortName));
                set.AddRange(FatShortEntry(shortName, caseFlags, (byte)(n.IsDir ? 0x10 : 0x20), first, n.File?.Content.Length ?? 0));
                if (n.Deleted)
                    for (int i = 0; i < set.Count; i += 32) set[i] = 0xE5;
                entries.AddRange(set);
            }
            if (dir == "" && !fat32)
                entries.CopyTo(vol, (int)(dataStart - rootSectors * SectorSize));
            else
                WriteAcross(vol, [.. entries], dirClusters[dir].Select(Offset), SectorSize);
        }

        for (int copy = 0; copy < 2; copy++)
        {
            long fatStart = (reserved + (long)copy * fatSectors) * SectorSize;
            for (int i = 0; i < fat.Length; i++)
            {
                if (fat32) W32(vol, fatStart + i * 4, fat[i]);
                else W16(vol, fatStart + i * 2, (int)fat[i]);
            }
        }

        var boot = new byte[SectorSize];
        boot[0] = 0xEB; boot[1] = (byte)(fat32 ? 0x58 : 0x3C); boot[2] = 0x90;
        Ascii(boot, 3, "MSWIN4.1");
        W16(boot, 11, SectorSize);
        boot[13] = 1;
        W16(boot, 14, reserved);
        boot[16] = 2;
        W16(boot, 17, rootEntries);
        W16(boot, 19, totalSectors < 0x10000 ? (int)totalSectors : 0);
        boot[21] = 0xF8;
        W16(boot, 22, fat32 ? 0 : fatSectors);
        W16(boot, 24, 63);
        W16(boot, 26, 255);
        W32(boot, 28, hiddenSectors);
        W32(boot, 32, totalSectors < 0x10000 ? 0 : totalSectors);
        int ext = fat32 ? 0x40 : 0x24;
        if (fat32)
        {
            W32(boot, 0x24, fatSectors);
            W32(boot, 0x2C, dirClusters[""][0]);
            W16(boot, 0x30, 1); // FSInfo sector
            W16(boot, 0x32, 6); // backup boot sector
        }
        boot[ext] = 0x80;
        boot[ext + 2] = 0x29;
        W32(boot, ext + 3, 0x5EED5678);
        Ascii(boot, ext + 7, "TESTVOL    ");
        Ascii(boot, ext + 18, fat32 ? "FAT32   " : "FAT16   ");
        boot[510] = 0x55;
        boot[511] = 0xAA;
        boot.CopyTo(vol, 0);
        if (fat32)
        {
            var fsInfo = new byte[SectorSize];
            W32(fsInfo, 0, 0x41615252);
            W32(fsInfo, 484, 0x61417272);
            W32(fsInfo, 488, clusters - alloc.Used.Count);
            W32(fsInfo, 492, alloc.Next);
            W32(fsInfo, 508, 0xAA550000);
            fsInfo.CopyTo(vol, SectorSize);
            vol[3 * SectorSize - 2] = 0x55; // third boot sector carries the signature only
            vol[3 * SectorSize - 1] = 0xAA;
            Array.Copy(vol, 0, vol, 6 * SectorSize, 3 * SectorSize);
        }
        return vol;
    }

    /// <summary>An 8.3 name (and NT case flags) when the name is a plain 8.3 name, else a "~n" alias and a long name.</summary>
    private static (byte[] Short, byte Case, bool Lfn) ShortName(string name, HashSet<string> taken)
    {
        int dot = name.LastIndexOf('.');
        string b = dot > 0 ? name[..dot] : name, e = dot > 0 ? name[(dot + 1)..] : "";
        static bool Plain(string s) => s.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');
        static bool OneCase(string s) => s == s.ToUpperInvariant() || s == s.ToLowerInvariant();
        static byte[] Pad(string bas, string ex) => Encoding.ASCII.GetBytes(bas.PadRight(8) + ex.PadRight(3));
        string ub = b.ToUpperInvariant(), ue = e.ToUpperInvariant();
        if (b.Length is >= 1 and <= 8 && e.Length <= 3 && Plain(b) && Plain(e) && taken.Add(ub + "." + ue))
        {
            if (OneCase(b) && OneCase(e))
                return (Pad(ub, ue), (byte)((b != ub ? 0x08 : 0) | (e != ue ? 0x10 : 0)), false);
            return (Pad(ub, ue), 0, true);
        }
        string basis = new(ub.Where(char.IsAsciiLetterOrDigit).Take(6).ToArray());
        string ext = new(ue.Where(char.IsAsciiLetterOrDigit).Take(3).ToArray());
        for (int n = 1; ; n++)
        {
            if (taken.Add(basis + "~" + n + "." + ext))
                return (Pad(basis + "~" + n, ext), 0, true);
        }
    }

    private static byte[] FatShortEntry(byte[] name11, byte caseFlags, byte attr, long firstCluster, long size)
    {
        var s = new byte[32];
        name11.CopyTo(s, 0);
        s[11] = attr;
        s[12] = caseFlags;
        int date = (FileTime.Year - 1980) << 9 | FileTime.Month << 5 | FileTime.Day;
        int time = FileTime.Hour << 11 | FileTime.Minute << 5 | FileTime.Second / 2;
        W16(s, 14, time);
        W16(s, 16, date);
        W16(s, 18, date);
        W16(s, 20, (int)(firstCluster >> 16));
        W16(s, 22, time);
        W16(s, 24, date);
        W16(s, 26, (int)(firstCluster & 0xFFFF));
        W32(s, 28, size);
        return s;
    }

    /// <summary>Long-name entries in on-disk order (last part first), 13 UTF-16 units each, NUL then 0xFFFF padded.</summary>
    private static byte[] LongNameEntries(string name, byte[] shortName11)
    {
        int count = (name.Length + 12) / 13;
        var units = name.Select(c => (ushort)c).ToList();
        if (units.Count % 13 != 0) units.Add(0);
        while (units.Count % 13 != 0) units.Add(0xFFFF);
        byte sum = 0;
        foreach (byte b in shortName11) sum = (byte)(((sum & 1) != 0 ? 0x80 : 0) + (sum >> 1) + b);
        int[] slots = [1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30];
        var result = new byte[count * 32];
        for (int k = count; k >= 1; k--)
        {
            int e = (count - k) * 32;
            result[e] = (byte)(k | (k == count ? 0x40 : 0));
            result[e + 11] = 0x0F;
            result[e + 13] = sum;
            for (int j = 0; j < 13; j++) W16(result, e + slots[j], units[(k - 1) * 13 + j]);
        }
        return result;
    }

    // ---------------------------------------------------------------- shared

    private sealed record Node(string Path, ImageFile? File)
    {
        public bool IsDir => File is null;
        public bool Deleted => File?.Deleted == true;
        public string Name => NameOf(Path);
    }

    /// <summary>Folders implied by the paths (sorted, parents first), then the files in list order.</summary>
    private static List<Node> Nodes(IReadOnlyList<ImageFile> files)
    {
        var dirs = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var f in files)
            for (string d = ParentOf(f.Path); d.Length > 0; d = ParentOf(d)) dirs.Add(d);
        return dirs.Select(d => new Node(d, null)).Concat(files.Select(f => new Node(f.Path, f))).ToList();
    }

    private static string ParentOf(string path) => path.LastIndexOf('/') is int i and >= 0 ? path[..i] : "";

    private static string NameOf(string path) => path[(path.LastIndexOf('/') + 1)..];

    /// <summary>Hands out clusters in order; a fragmented request is split in two around one free cluster.</summary>
    private sealed class ClusterAllocator(long first)
    {
        public long Next = first;
        public readonly HashSet<long> Used = [];

        public List<(long Start, long Count)> Take(long count, bool live, bool fragment)
        {
            long head = fragment && count >= 2 ? count / 2 : count;
            var runs = new List<(long Start, long Count)> { (Next, head) };
            Next += head;
            if (head < count)
            {
                runs.Add((Next + 1, count - head));
                Next += 1 + count - head;
            }
            if (live)
                foreach (long c in Expand(runs)) Used.Add(c);
            return runs;
        }
    }

    private static IEnumerable<long> Expand(List<(long Start, long Count)> runs) =>
        runs.SelectMany(r => Enumerable.Range(0, (int)r.Count).Select(k => r.Start + k));

    /// <summary>Writes content across units of unitSize bytes starting at the given volume offsets.</summary>
    private static void WriteAcross(byte[] vol, byte[] content, IEnumerable<long> offsets, int unitSize)
    {
        int pos = 0;
        foreach (long off in offsets)
        {
            if (pos >= content.Length) break;
            int take = Math.Min(unitSize, content.Length - pos);
            Array.Copy(content, pos, vol, off, take);
            pos += take;
        }
    }

    private static int Align8(int v) => (v + 7) & ~7;

    private static void Ascii(byte[] b, long o, string s) => Encoding.ASCII.GetBytes(s).CopyTo(b, o);
    private static void W16(byte[] b, long o, int v) => BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan((int)o), (ushort)v);
    private static void W32(byte[] b, long o, long v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan((int)o), (uint)v);
    private static void W64(byte[] b, long o, long v) => BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan((int)o), v);
}
