namespace BelviDor.Vbk;

/// <summary>
/// LZ4 block decompressor compatible with .NET Framework 4.8 and earlier.
/// </summary>
public static class Lz4Block
{
    /// <summary>
    /// Tries to decode an LZ4 block.
    /// </summary>
    /// <param name="src">Block contents.</param>
    /// <param name="dst">Buffer with sufficient size.</param>
    /// <returns><see langword="true" /> on a successful write to the buffer, otherwise <see langword="false" />.</returns>
    /// <remarks>
    /// If no errors occur, the size of the buffer must exactly match the uncompressed bytes size.
    /// This is the LZ4 block specification.
    /// </remarks>
    public static bool TryDecode(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        // Every match covers at least 4 bytes, so the 4-bit match field stores the length minus
        // this value.
        const int MinMatch = 4; // see https://github.com/lz4/lz4/blob/dev/doc/lz4_Block_format.md#end-of-block-restrictions

        var srcOffset = 0;
        var dstOffset = 0;

        while (srcOffset < src.Length)
        {
            const int MaxLiteralLength = 15;
            const int MaxMatchLength = 15;

            // Read token.
            var token = src[srcOffset++];
            var literalLength = token >> 4;

            // Determine literal length.
            if (literalLength is MaxLiteralLength)
            {
                // A nibble of 15 continues into extra bytes, each added to the length, until one
                // is below 255; for example, 15 + 255 + 10 gives 280.
                do
                {
                    if (srcOffset >= src.Length)
                    {
                        return false;
                    }

                    var b = src[srcOffset++];
                    literalLength += b;

                    // Checked on every extra byte so that a long run of 255 bytes fails early and
                    // the length cannot grow toward int overflow.
                    if (literalLength > dst.Length)
                    {
                        return false;
                    }

                    if (b != byte.MaxValue)
                    {
                        break;
                    }
                }
                while (true);
            }

            // Read literal.
            if (literalLength > src.Length - srcOffset ||
                literalLength > dst.Length - dstOffset)
            {
                return false;
            }

            var literal = src.Slice(srcOffset, literalLength);
            // Lengths were checked against both spans above, so this slice cannot overrun.
            literal.CopyTo(dst.Slice(dstOffset, dst.Length - dstOffset));

            srcOffset += literalLength;
            dstOffset += literalLength;

            // The last sequence of the block contains only literals.
            if (srcOffset == src.Length)
            {
                // The only legal way to end is a literal run that reaches the end of the source; a
                // match is never read past it.
                break;
            }

            // Read little endian number 16 bit number.
            if (srcOffset + 2 > src.Length)
            {
                return false;
            }

            // The offset is a 16-bit little-endian value, so bytes 0x10 0x02 give 0x0210 = 528.
            var matchOffset = src[srcOffset] | (src[srcOffset + 1] << 8);
            srcOffset += 2;

            // Match offset must be any number from 1 to 65535.
            // See https://github.com/lz4/lz4/blob/dev/doc/lz4_Block_format.md#end-of-block-restrictions
            if (matchOffset is 0 || matchOffset > dstOffset)
            {
                // An offset of zero, or one reaching before the start of the output, cannot refer
                // to bytes already written.
                return false;
            }

            // Determine match length.
            // See https://github.com/lz4/lz4/blob/dev/doc/lz4_Block_format.md#end-of-block-restrictions
            var matchLength = (token & 0xF) + MinMatch;
            if ((token & 0xF) is MaxMatchLength)
            {
                do
                {
                    if (srcOffset >= src.Length)
                    {
                        return false;
                    }

                    var b = src[srcOffset++];
                    matchLength += b;

                    if (matchLength > dst.Length)
                    {
                        return false;
                    }

                    if (b != byte.MaxValue)
                    {
                        break;
                    }
                }
                while (true);
            }

            // The final size check covers both the short and the extended match lengths.
            if (matchLength > dst.Length - dstOffset)
            {
                return false;
            }

            var matchStartOffset = dstOffset - matchOffset;
            Span<byte> match;

            // If the match length is not greater than the offset distance, we can safely copy the data.
            if (matchOffset >= matchLength)
            {
                match = dst.Slice(matchStartOffset, matchLength);
                match.CopyTo(dst.Slice(dstOffset, dst.Length - dstOffset));
                dstOffset += matchLength;
            }
            else if (matchOffset == 1)
            {
                // trick: we fill the repeated byte with a single memset call
                match = dst.Slice(dstOffset, matchLength);
                // An offset of one repeats the byte just written, so the whole run is that one
                // value.
                match.Fill(dst[matchStartOffset]);
                dstOffset += matchLength;
            }
            // Slow offset copying from the copied region
            // https://github.com/lz4/lz4/blob/dev/doc/lz4_Block_format.md#end-of-block-restrictions
            else
            {
                // Overlapping match: the source region grows as it is written, so each pass copies
                // at most the distance already produced. With offset 3 and length 10, the copies
                // are 3, 6 and then 1 byte.
                var expanded = dstOffset + matchLength;
                while (dstOffset < expanded)
                {
                    var copy = Math.Min(expanded - dstOffset, dstOffset - matchStartOffset);
                    match = dst.Slice(matchStartOffset, copy);
                    match.CopyTo(dst.Slice(dstOffset, dst.Length - dstOffset));
                    dstOffset += copy;
                }
            }
        }

        // Output that is shorter than the buffer counts as failure, so the caller must size the
        // buffer to the exact decompressed length.
        return dstOffset == dst.Length;
    }
}
