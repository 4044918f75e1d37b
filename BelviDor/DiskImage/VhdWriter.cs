using System.Buffers.Binary;
using System.Text;

namespace DiskImage;

/// <summary>
/// A dynamic .vhd (VHD spec 1.0): a footer copy, the dynamic header and the block allocation table
/// up front, 2 MiB blocks appended in the order they are first written, and the footer last.
/// </summary>
/// <remarks>
/// The output is opened write-only, so every table is kept in memory and nothing is read back;
/// the file is only valid once <see cref="Finish"/> has written the tables and the footer.
/// </remarks>
sealed class VhdWriter : IBlockWriter
{
    const int BlockSize = 2 * 1024 * 1024;
    const int BitmapSize = 512; // one bit per sector of a block, in one sector
    const long HeaderAt = 512;
    const long TableAt = 1536;

    readonly FileStream file;
    readonly long size;
    // Sector of each block's bitmap, or uint.MaxValue while the block is unallocated.
    readonly uint[] table;
    long next; // where the next block goes

    public VhdWriter(FileStream fs, long virtualSize)
    {
        file = fs;
        size = virtualSize;
        table = new uint[(virtualSize + BlockSize - 1) / BlockSize];
        Array.Fill(table, uint.MaxValue);
        next = TableAt + SectorAligned(table.Length * 4L);
    }

    public void Write(long position, ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            long block = position / BlockSize;
            int within = (int)(position % BlockSize);
            int take = Math.Min(data.Length, BlockSize - within);
            if (table[block] == uint.MaxValue)
            {
                // Every sector of a new block is marked present: the parts never written are the
                // file's zeros.
                table[block] = (uint)(next / 512);
                file.Seek(next, SeekOrigin.Begin);
                file.Write(Filled(BitmapSize, 0xFF));
                next += BitmapSize + BlockSize;
            }
            file.Seek(table[block] * 512L + BitmapSize + within, SeekOrigin.Begin);
            file.Write(data[..take]);
            position += take;
            data = data[take..];
        }
    }

    /// <summary>Writes the tables and the footer; <paramref name="length"/> is the virtual size given to the constructor.</summary>
    public void Finish(long length)
    {
        byte[] footer = Footer();
        byte[] header = new byte[1024];
        Encoding.ASCII.GetBytes("cxsparse", header);
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(8), ulong.MaxValue); // no next structure
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(16), TableAt);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(24), 0x00010000);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(28), (uint)table.Length);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(32), BlockSize);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(36), Checksum(header));

        // Unused entries and the padding to the sector boundary are all ones.
        byte[] bat = Filled((int)SectorAligned(table.Length * 4L), 0xFF);
        for (int i = 0; i < table.Length; i++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(bat.AsSpan(i * 4), table[i]);
        }

        file.Seek(0, SeekOrigin.Begin);
        file.Write(footer);
        file.Write(header);
        file.Write(bat);
        // The footer closes the file right after the last block, so a partly written last block
        // is covered by the file too.
        file.Seek(next, SeekOrigin.Begin);
        file.Write(footer);
        file.SetLength(next + footer.Length);
        file.Flush();
    }

    byte[] Footer()
    {
        byte[] f = new byte[512];
        Encoding.ASCII.GetBytes("conectix", f);
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(8), 2); // features: reserved bit, always set
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(12), 0x00010000);
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(16), (ulong)HeaderAt);
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(24), (uint)(DateTime.UtcNow - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
        Encoding.ASCII.GetBytes("bvdr", f.AsSpan(28));
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(32), 0x00010000);
        Encoding.ASCII.GetBytes("Wi2k", f.AsSpan(36));
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(40), (ulong)size);
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(48), (ulong)size);
        (int cylinders, int heads, int sectors) = Geometry(size / 512);
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(56), (ushort)cylinders);
        f[58] = (byte)heads;
        f[59] = (byte)sectors;
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(60), 3); // dynamic
        Guid.NewGuid().TryWriteBytes(f.AsSpan(68), bigEndian: true, out _);
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(64), Checksum(f));
        return f;
    }

    /// <summary>The spec's CHS geometry for a sector count; the size itself is in the footer.</summary>
    static (int Cylinders, int Heads, int Sectors) Geometry(long totalSectors)
    {
        totalSectors = Math.Min(totalSectors, 65535L * 16 * 255);
        int sectors, heads;
        long cylinderTimesHeads;
        if (totalSectors >= 65535L * 16 * 63)
        {
            sectors = 255;
            heads = 16;
            cylinderTimesHeads = totalSectors / sectors;
        }
        else
        {
            sectors = 17;
            cylinderTimesHeads = totalSectors / sectors;
            heads = (int)Math.Max(4, (cylinderTimesHeads + 1023) / 1024);
            if (cylinderTimesHeads >= heads * 1024L || heads > 16)
            {
                sectors = 31;
                heads = 16;
                cylinderTimesHeads = totalSectors / sectors;
            }
            if (cylinderTimesHeads >= heads * 1024L)
            {
                sectors = 63;
                heads = 16;
                cylinderTimesHeads = totalSectors / sectors;
            }
        }
        return ((int)(cylinderTimesHeads / heads), heads, sectors);
    }

    /// <summary>One's complement of the byte sum, taken while the checksum field is zero.</summary>
    static uint Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        foreach (byte b in data) sum += b;
        return ~sum;
    }

    static long SectorAligned(long bytes) => (bytes + 511) / 512 * 512;

    static byte[] Filled(int length, byte value)
    {
        byte[] b = new byte[length];
        Array.Fill(b, value);
        return b;
    }
}
