using System.Buffers.Binary;
using System.Text;
using BelviDor.Vbk;

namespace DiskImage;

/// <summary>
/// A dynamic .vhdx (MS-VHDX 1.0) with 1 MiB blocks: the file identifier, two headers and two region
/// tables in the first 320 KiB, an empty 1 MiB log, the metadata region and the block allocation
/// table, then the payload blocks in the order they are first written.
/// </summary>
/// <remarks>
/// Blocks never written stay NOT_PRESENT and read as zeros. The output is opened write-only, so the
/// table is kept in memory; the file is only valid once <see cref="Finish"/> has written the
/// structures.
/// </remarks>
sealed class VhdxWriter : IBlockWriter
{
    const int MiB = 1024 * 1024;
    const int BlockSize = MiB;
    const int SectorSize = 512;
    // Payload blocks per sector-bitmap block: 2^23 sectors / sectors per block.
    const long ChunkRatio = (1L << 23) * SectorSize / BlockSize;
    const long LogAt = MiB;
    const long MetadataAt = 2 * MiB;
    const long TableAt = 3 * MiB;
    const ulong PayloadBlockFullyPresent = 6;

    static readonly Guid BatRegion = new("2DC27766-F623-4200-9D64-115E9BFD4A08");
    static readonly Guid MetadataRegion = new("8B7CA206-4790-4B9A-B8FE-575F050F886E");
    static readonly Guid FileParameters = new("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
    static readonly Guid VirtualDiskSize = new("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
    static readonly Guid Page83Data = new("BECA12AB-B2E6-4523-93EF-C309E000C746");
    static readonly Guid LogicalSectorSize = new("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");
    static readonly Guid PhysicalSectorSize = new("CDA348C7-445D-4471-9CC9-E9885251C556");

    readonly FileStream file;
    readonly long size;
    // Payload entries with a sector-bitmap entry after every ChunkRatio of them; 0 = not present.
    readonly ulong[] table;
    readonly long tableLength;
    long next; // where the next block goes, on a 1 MiB boundary

    public VhdxWriter(FileStream fs, long virtualSize)
    {
        file = fs;
        size = virtualSize;
        long blocks = (virtualSize + BlockSize - 1) / BlockSize;
        table = new ulong[blocks + Math.Max(0, blocks - 1) / ChunkRatio];
        tableLength = Math.Max(1, (table.Length * 8L + MiB - 1) / MiB) * MiB;
        next = TableAt + tableLength;
    }

    public void Write(long position, ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            long block = position / BlockSize;
            int within = (int)(position % BlockSize);
            int take = Math.Min(data.Length, BlockSize - within);
            long entry = block + block / ChunkRatio;
            if (table[entry] == 0)
            {
                // The whole block is present: the parts never written are the file's zeros. The
                // file offset is a multiple of 1 MiB, so it fills bits 20-63 as the spec wants.
                table[entry] = (ulong)next | PayloadBlockFullyPresent;
                next += BlockSize;
            }
            file.Seek((long)(table[entry] & ~0xFFFFFUL) + within, SeekOrigin.Begin);
            file.Write(data[..take]);
            position += take;
            data = data[take..];
        }
    }

    /// <summary>Writes every structure but the blocks; <paramref name="length"/> is the virtual size given to the constructor.</summary>
    public void Finish(long length)
    {
        byte[] identifier = new byte[64 * 1024];
        Encoding.ASCII.GetBytes("vhdxfile", identifier);
        Encoding.Unicode.GetBytes("BelviDor", identifier.AsSpan(8));
        Put(0, identifier);

        Guid fileWrite = Guid.NewGuid(), dataWrite = Guid.NewGuid();
        for (int i = 0; i < 2; i++)
        {
            byte[] header = new byte[4096];
            Encoding.ASCII.GetBytes("head", header);
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(8), (ulong)i + 1); // the second is current
            fileWrite.TryWriteBytes(header.AsSpan(16));
            dataWrite.TryWriteBytes(header.AsSpan(32));
            // Log GUID (48) stays zero: there is nothing to replay.
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(66), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(68), MiB);
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(72), LogAt);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), Checksums.Crc32C(header));
            Put((i + 1) * 64 * 1024, header);
        }

        byte[] regions = new byte[64 * 1024];
        Encoding.ASCII.GetBytes("regi", regions);
        BinaryPrimitives.WriteUInt32LittleEndian(regions.AsSpan(8), 2);
        Region(regions.AsSpan(16), BatRegion, TableAt, tableLength);
        Region(regions.AsSpan(48), MetadataRegion, MetadataAt, MiB);
        BinaryPrimitives.WriteUInt32LittleEndian(regions.AsSpan(4), Checksums.Crc32C(regions));
        Put(192 * 1024, regions);
        Put(256 * 1024, regions);

        // The table of five items, their values from 64 KiB on.
        byte[] metadata = new byte[64 * 1024 + 40];
        Encoding.ASCII.GetBytes("metadata", metadata);
        BinaryPrimitives.WriteUInt16LittleEndian(metadata.AsSpan(10), 5);
        Item(metadata, 0, FileParameters, 0, 8, required: true, virtualDisk: false);
        BinaryPrimitives.WriteUInt32LittleEndian(metadata.AsSpan(64 * 1024), BlockSize); // flags (+4) zero: no parent
        Item(metadata, 1, VirtualDiskSize, 8, 8, true, true);
        BinaryPrimitives.WriteUInt64LittleEndian(metadata.AsSpan(64 * 1024 + 8), (ulong)size);
        Item(metadata, 2, Page83Data, 16, 16, true, true);
        Guid.NewGuid().TryWriteBytes(metadata.AsSpan(64 * 1024 + 16));
        Item(metadata, 3, LogicalSectorSize, 32, 4, true, true);
        BinaryPrimitives.WriteUInt32LittleEndian(metadata.AsSpan(64 * 1024 + 32), SectorSize);
        Item(metadata, 4, PhysicalSectorSize, 36, 4, true, true);
        BinaryPrimitives.WriteUInt32LittleEndian(metadata.AsSpan(64 * 1024 + 36), SectorSize);
        Put(MetadataAt, metadata);

        byte[] bat = new byte[table.Length * 8];
        for (int i = 0; i < table.Length; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(bat.AsSpan(i * 8), table[i]);
        }
        Put(TableAt, bat);
        // The file must reach the end of the last block even when its tail was never written.
        file.SetLength(next);
        file.Flush();
    }

    void Put(long at, byte[] data)
    {
        file.Seek(at, SeekOrigin.Begin);
        file.Write(data);
    }

    static void Region(Span<byte> entry, Guid id, long at, long length)
    {
        id.TryWriteBytes(entry);
        BinaryPrimitives.WriteUInt64LittleEndian(entry[16..], (ulong)at);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[24..], (uint)length);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[28..], 1); // required
    }

    /// <summary>Entry <paramref name="index"/> of the metadata table; <paramref name="at"/> is past the 64 KiB table.</summary>
    static void Item(byte[] metadata, int index, Guid id, int at, int length, bool required, bool virtualDisk)
    {
        Span<byte> entry = metadata.AsSpan(32 + index * 32);
        id.TryWriteBytes(entry);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[16..], (uint)(64 * 1024 + at));
        BinaryPrimitives.WriteUInt32LittleEndian(entry[20..], (uint)length);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[24..], (virtualDisk ? 2u : 0) | (required ? 4u : 0));
    }
}
