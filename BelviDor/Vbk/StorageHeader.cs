/*
 * Decodes a storage header of at least 272 bytes into version, digest name, slot format and block
 * size. It sets a Sane flag for plausibility instead of throwing.
 */
using System.Buffers.Binary;
using System.Text;

namespace BelviDor.Vbk;

public sealed record StorageHeader(
    uint FormatVersion,
    uint Initialized,
    string DigestType,
    uint SlotFormat,
    uint BlockSize,
    bool Sane)
{
    public static StorageHeader Parse(ReadOnlySpan<byte> h)
    {
        // bounds-check before parsing; failures yield a non-Sane marker
        if (h.Length < 272)
            return new StorageHeader(0, 0, string.Empty, 0, 0, false);
        uint formatVersion = BinaryPrimitives.ReadUInt32LittleEndian(h);
        uint initialized = BinaryPrimitives.ReadUInt32LittleEndian(h[4..]);
        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(h[8..]);
        // The digest name is read only when its length is 1 to 63, so the slice stays inside bytes
        // 12 to 74; trailing NULs are dropped.
        string digest = nameLen is > 0 and < 64 ? Encoding.ASCII.GetString(h.Slice(12, (int)nameLen)).TrimEnd('\0') : string.Empty;
        uint slotFormat = BinaryPrimitives.ReadUInt32LittleEndian(h[263..]);
        uint blockSize = BinaryPrimitives.ReadUInt32LittleEndian(h[267..]);
        uint major = formatVersion & 0xFFFF;
        // Only the low 16 bits of the version count as the major version, and the block size must
        // be one of five powers of two from 256 KiB to 8 MiB.
        bool sane = major is >= 5 and <= 64
                    && nameLen < 64
                    && blockSize is 256 * 1024 or 512 * 1024 or 1024 * 1024 or 4 * 1024 * 1024 or 8 * 1024 * 1024;
        return new StorageHeader(formatVersion, initialized, digest, slotFormat, blockSize, sane);
    }
}
