/*
 * Computes two reflected 32-bit CRCs over byte spans: standard CRC-32 with a lookup table, and
 * CRC-32C with SSE4.2 instructions when available. For CRC-32C, the table finishes whatever bytes
 * the hardware loop leaves over. Both start from all ones and invert the result, so empty input
 * gives 0.
 */
using System.Buffers.Binary;
using System.Runtime.Intrinsics.X86;

namespace BelviDor.Vbk;

public static class Checksums
{
    /// <summary>
    /// Builds a 256-entry table for a reflected polynomial by shifting each byte value right eight
    /// times, XORing in the polynomial whenever the dropped bit is 1.
    /// </summary>
    private static uint[] Build(uint poly)
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int j = 0; j < 8; j++) c = (c & 1) != 0 ? poly ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }
    private static readonly uint[] Crc32Table = Build(0xEDB88320u);
    private static readonly uint[] Crc32CTable = Build(0x82F63B78u);

    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in data) crc = Crc32Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    public static uint Crc32C(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFFu;
        int i = 0;
        if (Sse42.X64.IsSupported)
        {
            ulong c64 = crc;
            for (; i + 8 <= data.Length; i += 8)
                c64 = Sse42.X64.Crc32(c64, BinaryPrimitives.ReadUInt64LittleEndian(data[i..]));
            crc = (uint)c64;
        }
        else if (Sse42.IsSupported)
        {
            for (; i + 4 <= data.Length; i += 4)
                crc = Sse42.Crc32(crc, BinaryPrimitives.ReadUInt32LittleEndian(data[i..]));
        }
        // Handles the bytes the hardware loops did not consume, or every byte without SSE4.2; for
        // example, 13 bytes on x64 leave 5 for this loop.
        for (; i < data.Length; i++) crc = Crc32CTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }
}
