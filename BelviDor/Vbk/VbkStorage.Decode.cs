using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using App.Localization;

namespace BelviDor.Vbk;

public sealed partial class VbkStorage
{
    /// <summary>
    /// Decode the stored bytes of a block into exactly <see cref="StoreBlock.SourceSize"/> bytes at
    /// the start of <paramref name="dest"/>, which may be longer. Returns null on success, otherwise
    /// why the block could not be decoded.
    /// </summary>
    /// <remarks>
    /// A compression-7 block is a 12-byte header followed by one LZ4 block: +0 u32 0xF800000F,
    /// +4 u32 CRC32C of the decoded data, +8 u32 decoded length. Its four failures (header, length,
    /// LZ4 data, CRC) are the four texts <see cref="DecodeWithRetry"/> retries on.
    /// </remarks>
    private string? DecodeInto(ReadOnlySpan<byte> raw, StoreBlock b, Span<byte> dest, out int len)
    {
        len = 0;
        if (dest.Length < b.SourceSize) return StringTable.Text131();
        // The LZ4 decoder only succeeds when its output is exactly the decoded size, so the
        // caller's (often larger, pooled) buffer is cut to the block first.
        var output = dest[..(int)b.SourceSize];
        switch (b.Compression)
        {
            case VbkConst.CompPlain:
                if (raw.Length < output.Length) return "stored block is shorter than its size";
                raw[..output.Length].CopyTo(output);
                break;
            case VbkConst.CompLz4:
                if (raw.Length < 12 || BinaryPrimitives.ReadUInt32LittleEndian(raw) != VbkConst.Lz4Magic)
                    return StringTable.Text134();
                if (BinaryPrimitives.ReadUInt32LittleEndian(raw[8..]) != b.SourceSize)
                    return StringTable.Text135();
                if (!Lz4Block.TryDecode(raw[12..], output))
                    return StringTable.Text136();
                if (Checksums.Crc32C(output) != BinaryPrimitives.ReadUInt32LittleEndian(raw[4..]))
                    return StringTable.Text137();
                break;
            case VbkConst.CompZlh or VbkConst.CompZll:
                // The two zlib levels share one stream format; the stream must fill the block
                // exactly, with nothing left over.
                try
                {
                    using var zs = new ZLibStream(new MemoryStream(raw.ToArray()), CompressionMode.Decompress);
                    int got = 0, n;
                    while (got < output.Length && (n = zs.Read(output[got..])) > 0) got += n;
                    if (got != output.Length || zs.ReadByte() >= 0) return "zlib data does not decode to the block size";
                }
                catch (InvalidDataException) { return "zlib data does not decode to the block size"; }
                break;
            default:
                return $"compression {b.Compression} is not supported";
        }
        len = output.Length;
        return null;
    }

    /// <summary>
    /// Retry a compression-7 block whose recorded offset does not hold it: look for a block header
    /// within <paramref name="window"/> bytes either side of the offset, nearest first, and take
    /// the first one that decodes to this block. Its digest must match, so a neighbouring block
    /// is never taken in its place; a block without a digest is not retried.
    /// </summary>
    private bool RetryNearOffset(StoreBlock b, Span<byte> dest, out int len, int window)
    {
        len = 0;
        if (b.Digest.AsSpan().IndexOfAnyExcept((byte)0) < 0 || b.CompressedSize < 12 || dest.Length < b.SourceSize) return false;
        long from = Math.Max(0, b.Offset - window);
        long to = Math.Min(View.Size, b.Offset + window + b.CompressedSize);
        if (to - from < b.CompressedSize) return false;
        var area = View.Read(from, (int)(to - from));
        var output = dest[..(int)b.SourceSize];
        var hits = new List<int>();
        for (int at = area.AsSpan().IndexOf((byte)0x0F); at >= 0 && at + b.CompressedSize <= area.Length;)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(area.AsSpan(at)) == VbkConst.Lz4Magic
                && BinaryPrimitives.ReadUInt32LittleEndian(area.AsSpan(at + 8)) == b.SourceSize
                && from + at != b.Offset)
                hits.Add(at);
            int next = area.AsSpan(at + 1).IndexOf((byte)0x0F);
            at = next < 0 ? -1 : at + 1 + next;
        }
        foreach (int at in hits.OrderBy(h => Math.Abs(from + h - b.Offset)))
        {
            var raw = area.AsSpan(at, (int)b.CompressedSize);
            if (Lz4Block.TryDecode(raw[12..], output)
                && Checksums.Crc32C(output) == BinaryPrimitives.ReadUInt32LittleEndian(raw[4..])
                && MD5.HashData(output).AsSpan().SequenceEqual(b.Digest))
            {
                len = output.Length;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sample the whole file at <paramref name="samples"/> evenly spread places of
    /// <paramref name="sampleSize"/> bytes. First tells whether any sample holds a block header
    /// (marker plus a decoded length of 1 byte to 64 MiB), i.e. backup data is present past the
    /// scanned start; Zeros is the share of zero bytes over all samples.
    /// </summary>
    private static (bool First, double Zeros) SampleForBlocks(SourceView view, int samples, int sampleSize)
    {
        long size = view.PhysicalSize;
        var buffer = new byte[sampleSize];
        long read = 0, zeros = 0;
        bool first = false;
        for (int i = 0; i < samples; i++)
        {
            // Samples are 4 KiB aligned, the first at 0 and the last ending at the end of the file.
            long at = samples > 1 ? Math.Max(0, size - sampleSize) * i / (samples - 1) & -4096L : 0;
            int got = view.Read(at, buffer);
            var span = buffer.AsSpan(0, got);
            read += got;
            zeros += span.Count((byte)0);
            for (int m = span.IndexOf((byte)0x0F); m >= 0 && m + 12 <= got && !first;)
            {
                uint length = BinaryPrimitives.ReadUInt32LittleEndian(span[(m + 8)..]);
                first = BinaryPrimitives.ReadUInt32LittleEndian(span[m..]) == VbkConst.Lz4Magic && length is > 0 and <= VbkConst.MaxBlockSource;
                int next = span[(m + 1)..].IndexOf((byte)0x0F);
                m = next < 0 ? -1 : m + 1 + next;
            }
        }
        return (first, read == 0 ? 0 : (double)zeros / read);
    }
}
