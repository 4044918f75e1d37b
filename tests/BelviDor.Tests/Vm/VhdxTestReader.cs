using System.Buffers.Binary;
using System.Text;

namespace BelviDor.Tests;

/// <summary>
/// Reads a small .vhdx back into the bytes of its virtual disk, written from the MS-VHDX spec and
/// independent of the writer: checks the signatures and CRC32C of the current header and the
/// region table, then follows the metadata and the block allocation table.
/// </summary>
public static class VhdxTestReader
{
    static readonly Guid Bat = new("2DC27766-F623-4200-9D64-115E9BFD4A08");
    static readonly Guid Metadata = new("8B7CA206-4790-4B9A-B8FE-575F050F886E");
    static readonly Guid FileParameters = new("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
    static readonly Guid DiskSize = new("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
    static readonly Guid LogicalSector = new("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");

    public static byte[] Read(string path)
    {
        byte[] f = File.ReadAllBytes(path);
        Require(Encoding.ASCII.GetString(f, 0, 8) == "vhdxfile", "file identifier");
        // The valid header with the larger sequence number is current; it must have no log to replay.
        Span<byte> header = new[] { 64 * 1024, 128 * 1024 }
            .Where(at => Encoding.ASCII.GetString(f, at, 4) == "head" && ChecksumOk(f.AsSpan(at, 4096)))
            .Select(at => f.AsSpan(at, 4096).ToArray())
            .MaxBy(h => BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(8))) ?? throw new InvalidDataException("no valid header");
        Require(new Guid(header.Slice(48, 16)) == Guid.Empty, "empty log");
        Span<byte> regions = f.AsSpan(192 * 1024, 64 * 1024);
        Require(Encoding.ASCII.GetString(regions[..4]) == "regi" && ChecksumOk(regions), "region table");
        long batAt = 0, metaAt = 0;
        for (int i = 0; i < BinaryPrimitives.ReadInt32LittleEndian(regions[8..]); i++)
        {
            Span<byte> e = regions.Slice(16 + i * 32, 32);
            Guid id = new(e[..16]);
            long at = BinaryPrimitives.ReadInt64LittleEndian(e[16..]);
            if (id == Bat) batAt = at;
            else if (id == Metadata) metaAt = at;
        }
        Span<byte> meta = f.AsSpan((int)metaAt);
        Require(Encoding.ASCII.GetString(meta[..8]) == "metadata", "metadata table");
        long blockSize = 0, size = 0, sector = 0;
        for (int i = 0; i < BinaryPrimitives.ReadUInt16LittleEndian(meta[10..]); i++)
        {
            Span<byte> e = meta.Slice(32 + i * 32, 32);
            Guid id = new(e[..16]);
            Span<byte> value = meta[BinaryPrimitives.ReadInt32LittleEndian(e[16..])..];
            if (id == FileParameters) blockSize = BinaryPrimitives.ReadUInt32LittleEndian(value);
            else if (id == DiskSize) size = BinaryPrimitives.ReadInt64LittleEndian(value);
            else if (id == LogicalSector) sector = BinaryPrimitives.ReadUInt32LittleEndian(value);
        }
        long chunkRatio = (1L << 23) * sector / blockSize;
        byte[] disk = new byte[size];
        for (long b = 0; b * blockSize < size; b++)
        {
            ulong entry = BinaryPrimitives.ReadUInt64LittleEndian(f.AsSpan((int)(batAt + (b + b / chunkRatio) * 8)));
            int state = (int)(entry & 7);
            int length = (int)Math.Min(blockSize, size - b * blockSize);
            if (state == 6) f.AsSpan((int)(entry >> 20 << 20), length).CopyTo(disk.AsSpan((int)(b * blockSize)));
            else Require(state is 0 or 2 or 3, $"block {b} state {state}"); // not present, zero, unmapped
        }
        return disk;
    }

    static void Require(bool ok, string what)
    {
        if (!ok) throw new InvalidDataException("bad " + what);
    }

    /// <summary>CRC32C (Castagnoli, reflected 0x82F63B78) of the structure with its checksum field (+4) zeroed.</summary>
    static bool ChecksumOk(ReadOnlySpan<byte> s)
    {
        uint crc = 0xFFFFFFFF;
        for (int i = 0; i < s.Length; i++)
        {
            crc ^= i is >= 4 and < 8 ? 0u : s[i];
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0x82F63B78 & (0 - (crc & 1)));
        }
        return ~crc == BinaryPrimitives.ReadUInt32LittleEndian(s[4..]);
    }
}
