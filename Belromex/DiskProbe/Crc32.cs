/*
 * Computes a CRC-32 checksum over a byte span using a 256-entry lookup table that is built once,
 * when the class is first used, and shared by every call.
 */
using System;

namespace DiskProbe
{
    // CRC-32, IEEE 802.3 polynomial 0x04C11DB7 (reflected: 0xEDB88320), zlib convention: init
    // 0xFFFFFFFF, final complement. Matches zlib.crc32() byte for byte.
    internal static class Crc32
    {
        private static readonly uint[] table = BuildTable();

        private static uint[] BuildTable()
        {
            uint[] result = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint value = n;
                for (int bit = 0; bit < 8; bit++)
                    value = (value & 1u) != 0u ? 0xEDB88320u ^ (value >> 1) : value >> 1;
                result[n] = value;
            }
            return result;
        }

        public static uint Compute(ReadOnlySpan<byte> data)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte value in data)
                crc = table[(int)((crc ^ value) & 0xFF)] ^ (crc >> 8);
            return ~crc;
        }
    }
}
