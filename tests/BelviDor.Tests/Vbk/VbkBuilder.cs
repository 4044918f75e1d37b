using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using BelviDor.Vbk;

namespace BelviDor.Tests.Vbk;

/// <summary>
/// Writes a VBK file the way VbkStorage reads it: a header page, two snapshot
/// slot copies at 4096 (version 2) and 8192 (version 1), LZ4-framed blocks from 0x10000, then one
/// metadata bank. Formats below 12 use chained vectors, 12 and above the two-level ones. Store ids are
/// given to the non-sparse blocks in the order the files and their blocks were added; nothing is
/// de-duplicated. Only the IsV7 layouts (format 9 and up) are written.
/// </summary>
public sealed partial class VbkBuilder
{
    public const int Page = 4096;
    public const long DataStart = 0x10000;
    private const int GroupBlocks = 1088;

    private readonly List<(string Vm, string Name, ulong Size, byte[]?[] Blocks)> _files = [];

    public uint Format { get; set; } = 9;
    public uint BlockSize { get; set; } = 1 << 20;
    /// <summary>Minimum file length. When set, the bank is written 56 MiB before that end (where the
    /// salvage's window scan samples) and everything between data and bank stays a hole.</summary>
    public long PadTo { get; set; }
    /// <summary>Store id whose stored bytes are damaged after framing, or -1.</summary>
    public int CorruptBlock { get; set; } = -1;
    /// <summary>Slot copies given a bad CRC: 1 = the newest (at 4096), 2 = both.</summary>
    public int BrokenSlots { get; set; }
    /// <summary>Junk bytes inserted at <c>At</c> (a negative count deletes bytes there) after the layout
    /// is done: a shifted header or slot.</summary>
    public (long At, int Count) Insert { get; set; }
    /// <summary>Header and slot pages zeroed: the metadata is unreachable, only the bank pages remain.</summary>
    public bool DropMetadata { get; set; }

    /// <summary>The file's content cut into blocks; all-zero blocks are stored as sparse.</summary>
    public VbkBuilder AddFile(string vm, string name, byte[] content)
    {
        var blocks = new byte[]?[(content.Length + BlockSize - 1) / BlockSize];
        for (int i = 0; i < blocks.Length; i++)
        {
            var b = content.AsSpan(i * (int)BlockSize, Math.Min((int)BlockSize, content.Length - i * (int)BlockSize));
            blocks[i] = b.IndexOfAnyExcept((byte)0) < 0 ? null : b.ToArray();
        }
        return AddFile(vm, name, (ulong)content.Length, blocks);
    }

    /// <summary>A file given block by block; null is a sparse block. Stored blocks are padded to BlockSize.</summary>
    public VbkBuilder AddFile(string vm, string name, ulong size, params byte[]?[] blocks)
    {
        _files.Add((vm, name, size, blocks));
        return this;
    }

    /// <summary>The minimal sample: VM "TestVM" with disk.vhdx (data, sparse, half data; 2.5 MiB) and a
    /// .vbkMeta document (store ids 0 and 1 for the disk, 2 for the document).</summary>
    public static VbkBuilder Minimal(uint format)
    {
        var b = new VbkBuilder { Format = format };
        b.AddFile("TestVM", "disk.vhdx", MinimalDisk());
        b.AddFile("TestVM", ".vbkMeta", Encoding.UTF8.GetBytes(MinimalMeta));
        return b;
    }

    public const string MinimalMeta = "<?xml version=\"1.0\"?><Root><Configuration VmName=\"TestVM\" StartTime=\"2024-05-01T10:00:00.0000000Z\" status=\"Success\"/><BackupJobInfo JobName=\"Job1\" CryptoKeyId=\"00000000-0000-0000-0000-000000000000\"/></Root>";

    public static byte[] MinimalDisk()
    {
        const int bs = 1 << 20;
        var disk = new byte[2 * bs + bs / 2];
        Pattern(bs, 7, 3).CopyTo(disk, 0);
        Pattern(bs / 2, 13, 1).CopyTo(disk, 2 * bs);
        return disk;
    }

    /// <summary>Bytes (i * mul + add) &amp; 0xFF.</summary>
    public static byte[] Pattern(int length, int mul, int add)
    {
        var p = new byte[length];
        for (int i = 0; i < length; i++) p[i] = (byte)((i * mul + add) & 0xFF);
        return p;
    }

    /// <summary>12-byte frame (0xF800000F, CRC32C, length) around a literal-only LZ4 block.</summary>
    public static byte[] Frame(byte[] data)
    {
        var n = data.Length;
        var out_ = new List<byte>(n + n / 255 + 16);
        Span<byte> head = stackalloc byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(head, VbkConst.Lz4Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(head[4..], Checksums.Crc32C(data));
        BinaryPrimitives.WriteUInt32LittleEndian(head[8..], (uint)n);
        out_.AddRange(head.ToArray());
        out_.Add((byte)(Math.Min(n, 15) << 4));
        if (n >= 15)
        {
            int rest = n - 15;
            for (; rest >= 255; rest -= 255) out_.Add(255);
            out_.Add((byte)rest);
        }
        out_.AddRange(data);
        return [.. out_];
    }

    public void Write(string path)
    {
        // ---- data: every stored block, page-aligned from DataStart
        var data = new MemoryStream();
        var store = new List<byte[]>();
        var entries = new List<byte[][]>(); // per file: one 46-byte entry per block
        foreach (var f in _files)
        {
            var fileEntries = new byte[f.Blocks.Length][];
            for (int i = 0; i < f.Blocks.Length; i++)
            {
                var e = Entry(f.Blocks, i);
                BinaryPrimitives.WriteUInt32LittleEndian(e, BlockSize);
                fileEntries[i] = e;
                if (f.Blocks[i] is not byte[] src) { e[4] = 1; continue; }
                if (src.Length < BlockSize && !KeepShortBlocks) Array.Resize(ref src, (int)BlockSize);
                var md5 = MD5.HashData(src);
                var framed = Frame(src);
                if (store.Count == CorruptBlock) framed[12 + framed.Length / 2] ^= 0xFF;
                md5.CopyTo(e, 5);
                BinaryPrimitives.WriteUInt64LittleEndian(e.AsSpan(21), (ulong)store.Count);
                store.Add(StoreRecord(DataStart + data.Length, framed, src, md5));
                data.Write(framed);
                data.Write(new byte[(Page - data.Length % Page) % Page]);
            }
            entries.Add(fileEntries);
        }
        long dataEnd = DataStart + data.Length;

        // ---- metadata pages of bank 0; page 0 stays blank (ref 0 cannot be told from "none" by the salvage)
        var pages = new List<byte[]> { new byte[Page] };
        var vmRecords = new List<byte[]>();
        foreach (var vm in _files.Select(f => f.Vm).Distinct())
        {
            var children = new List<byte[]>();
            for (int k = 0; k < _files.Count; k++)
            {
                if (_files[k].Vm != vm) continue;
                bool changes = IsIncrement(_files[k].Blocks);
                var descs = new List<byte[]>();
                for (int g = 0; !changes && g < entries[k].Length; g += GroupBlocks)
                {
                    var group = entries[k][g..Math.Min(g + GroupBlocks, entries[k].Length)];
                    bool allSparse = group.All(e => e[4] != 0);
                    var d = new byte[24];
                    BinaryPrimitives.WriteInt64LittleEndian(d, allSparse ? -1 : Vector(pages, group, 46));
                    BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(8), BlockSize);
                    BinaryPrimitives.WriteInt64LittleEndian(d.AsSpan(16), allSparse ? 0 : group.Length);
                    descs.Add(d);
                }
                var rec = DirRecord(changes ? 5u : 3u, _files[k].Name);
                BinaryPrimitives.WriteInt64LittleEndian(rec.AsSpan(152), changes ? Vector(pages, entries[k], 53) : Vector(pages, descs, 24));
                BinaryPrimitives.WriteUInt64LittleEndian(rec.AsSpan(160), (ulong)entries[k].Length);
                BinaryPrimitives.WriteUInt64LittleEndian(rec.AsSpan(168), _files[k].Size);
                children.Add(rec);
            }
            var folder = DirRecord(1, vm);
            BinaryPrimitives.WriteInt64LittleEndian(folder.AsSpan(148), Vector(pages, children, 192));
            BinaryPrimitives.WriteUInt32LittleEndian(folder.AsSpan(156), (uint)children.Count);
            vmRecords.Add(folder);
        }
        long storeRoot = Vector(pages, store, 60);
        long dirRoot = Vector(pages, vmRecords, 192);

        // Bank: a header page (page count, a power of two >= 16, as the salvage expects) and the pages.
        int pageCount = (int)Math.Max(16, System.Numerics.BitOperations.RoundUpToPowerOf2((uint)pages.Count));
        var bank = new byte[Page * (1 + pages.Count)];
        BinaryPrimitives.WriteInt32LittleEndian(bank, pageCount);
        for (int i = 0; i < pages.Count; i++) pages[i].CopyTo(bank, Page * (1 + i));
        long bankAt = PadTo > 0 ? (PadTo - (56L << 20)) & -Page : dataEnd;
        if (bankAt < dataEnd) throw new InvalidOperationException("PadTo leaves no room for the data");
        long length = Math.Max(bankAt + Page * (1L + pageCount), PadTo);

        // ---- header and slots
        var head = new byte[dataEnd];
        BinaryPrimitives.WriteUInt32LittleEndian(head, Format);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(8), 3);
        "MD5"u8.CopyTo(head.AsSpan(12));
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(263), Format);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(267), BlockSize);
        for (int copy = 0; copy < 2; copy++)
        {
            var s = head.AsSpan(Page * (1 + copy), Page);
            BinaryPrimitives.WriteUInt32LittleEndian(s[4..], 1);
            BinaryPrimitives.WriteUInt64LittleEndian(s[8..], (ulong)(2 - copy));
            BinaryPrimitives.WriteUInt64LittleEndian(s[16..], (ulong)length);
            BinaryPrimitives.WriteUInt32LittleEndian(s[24..], 1);
            BinaryPrimitives.WriteInt64LittleEndian(s[28..], dirRoot);
            BinaryPrimitives.WriteUInt64LittleEndian(s[36..], (ulong)vmRecords.Count);
            BinaryPrimitives.WriteInt64LittleEndian(s[44..], storeRoot);
            BinaryPrimitives.WriteUInt64LittleEndian(s[52..], (ulong)store.Count);
            BinaryPrimitives.WriteUInt32LittleEndian(s[116..], 1); // MaxBanks
            BinaryPrimitives.WriteUInt32LittleEndian(s[120..], 1); // AllocatedBanks
            BinaryPrimitives.WriteInt64LittleEndian(s[128..], bankAt);
            BinaryPrimitives.WriteUInt32LittleEndian(s[136..], (uint)(Page * (1 + pageCount)));
            BinaryPrimitives.WriteUInt32LittleEndian(s, Checksums.Crc32(s[4..(124 + 16)]));
            if (copy < BrokenSlots) s[100] ^= 0xFF; // covered by the CRC, read by nobody
        }
        if (DropMetadata) Array.Clear(head, 0, 3 * Page);
        data.ToArray().CopyTo(head, DataStart);

        // ---- write, applying the insertion last
        var (at, count) = Insert;
        if (count != 0)
        {
            head = [.. head[..(int)at], .. Enumerable.Repeat((byte)0xEE, Math.Max(0, count)), .. head[(int)(at - Math.Min(0, count))..]];
            bankAt += count;
            length += count;
        }
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        fs.Write(head);
        fs.Position = bankAt;
        fs.Write(bank);
        fs.SetLength(length);
    }

    /// <summary>Stores records as a vector in <paramref name="pages"/> and returns its root ref (bank 0).</summary>
    private long Vector(List<byte[]> pages, IReadOnlyList<byte[]> records, int size)
    {
        if (Format < 12)
        {
            // A chain: each page is the next page's ref and floor(4088 / size) records.
            int per = (Page - 8) / size, first = pages.Count;
            int n = Math.Max(1, (records.Count + per - 1) / per);
            for (int c = 0; c < n; c++)
            {
                var p = new byte[Page];
                BinaryPrimitives.WriteInt64LittleEndian(p, c + 1 < n ? first + c + 1 : -1);
                for (int r = 0; r < per && c * per + r < records.Count; r++) records[c * per + r].CopyTo(p, 8 + r * size);
                pages.Add(p);
            }
            return first;
        }
        // Two-level: data pages without header, then one pointer page (next -1, its own ref, the data
        // refs, -1 for the unused rest).
        int perPage = Page / size;
        var refs = new List<long>();
        for (int c = 0; c == 0 || c * perPage < records.Count; c++)
        {
            var p = new byte[Page];
            for (int r = 0; r < perPage && c * perPage + r < records.Count; r++) records[c * perPage + r].CopyTo(p, r * size);
            refs.Add(pages.Count);
            pages.Add(p);
        }
        if (refs.Count > 510) throw new NotSupportedException("vector needs more than one pointer page");
        var ptr = new byte[Page];
        var q = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, long>(ptr.AsSpan());
        q.Fill(-1);
        q[1] = pages.Count;
        for (int i = 0; i < refs.Count; i++) q[2 + i] = refs[i];
        pages.Add(ptr);
        return q[1];
    }

    private static byte[] DirRecord(uint kind, string name)
    {
        var r = new byte[192];
        var n = Encoding.UTF8.GetBytes(name);
        BinaryPrimitives.WriteUInt32LittleEndian(r, kind);
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(4), (uint)n.Length);
        n.CopyTo(r, 8);
        BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(136), -1);
        return r;
    }

    private static byte[] StoreRecord(long offset, byte[] framed, byte[] src, byte[] md5)
    {
        var r = new byte[60];
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(1), 1); // usage count (not read)
        BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(5), offset);
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(13), (uint)framed.Length);
        md5.CopyTo(r, 18);
        r[34] = (byte)VbkConst.CompLz4;
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(36), (uint)framed.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(40), (uint)src.Length);
        return r;
    }
}

/// <summary>A temp folder deleted on dispose.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("belvidor-vbk-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
