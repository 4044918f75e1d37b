using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
namespace BelviDor.Recovery.Scanning;

/// <summary>
/// Carves compressed blocks straight out of a backup body. Each block is preceded by a fixed 12-byte header:
/// <code>
///   +0  4-byte marker
///   +4  u32 LE CRC32C          of the decompressed payload
///   +8  u32 LE length          of the decompressed payload
///   +12                        the LZ4 block payload
/// </code>
/// The next marker bounds the payload, then the payload is trimmed of its zero padding and decompress-probed.
/// CRC + length make every carve self-validating, so intact blocks are recovered even when the bookkeeping
/// that points at them is gone.
/// </summary>
public static class BlockCarver
{
    /// <summary>
    /// Bytes matched verbatim by span IndexOf; a payload byte run equal to this also looks like a
    /// header and is filtered later by the length check and CRC verification.
    /// </summary>
    private static readonly byte[] Marker = { 0x0F, 0x00, 0x00, 0xF8 };
    /// <summary>
    /// Rejects header lengths above this, which also caps the ArrayPool rental made for each
    /// candidate.
    /// </summary>
    private const int MaxPayload = Vbk.VbkConst.MaxBlockSource; // 64 MiB sanity ceiling for the decompressed length

    /// <summary>Counters for one carve pass — "found N headered blocks, M pass CRC+decompress".</summary>
    public sealed record CarveSummary(long Found, long Valid, long ValidBytes);

    /// <summary>
    /// Headers are enumerated only in the first ChunkSize bytes of each buffer, so consecutive
    /// chunks advance by exactly this amount.
    /// </summary>
    private const int ChunkSize = 48 * 1024 * 1024; // each chunk's own region: headers are enumerated only here
    /// <summary>
    /// A block starting near the end of the own region can still be verified, as long as its
    /// payload ends within this many extra bytes.
    /// </summary>
    private const int Overlap = 16 * 1024 * 1024;   // read past the chunk's own region so late payloads are in memory

    /// <summary>
    /// Streams <paramref name="view"/> (plain file or journal-rebuilt) in overlapping chunks with
    /// <paramref name="threads"/>-way parallel carve+verify per chunk, invoking <paramref name="onBlock"/> for every
    /// CRC-verified block. Headers are enumerated only inside their own chunk's non-overlap region, so each
    /// absolute position is carved once across the whole pass.
    /// </summary>
    /// <remarks>
    /// <c>skipOffset</c> lets the caller suppress headers at offsets that are already handled.
    /// <c>threads &lt;= 0</c> means half the cores — each carve does an LZ4 decode + CRC32C.
    /// </remarks>
    public static CarveSummary Scan(
        BelviDor.Vbk.SourceView view,
        Action<CarvedBlock> onBlock,
        IProgress<(long, long)>? progress,
        PauseGate? pause,
        CancellationToken ct,
        Func<long, bool>? skipOffset = null,
        int threads = 0)
    {
        // With 1 core the division gives 0, so Max keeps at least one worker.
        if (threads <= 0) threads = Math.Max(1, Environment.ProcessorCount / 2);

        long found = 0, valid = 0, validBytes = 0;
        var total = view.Size;
        var opts = new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = ct };

        // Double-buffered read: the next chunk is read on a worker while this one is carved.
        long pos = 0;
        var carryLen = 0;
        // Both buffers are full chunk plus overlap; they swap roles each iteration, so neither may
        // be reused while a read or carve still holds it.
        var buf = new byte[ChunkSize + Overlap];
        var next = new byte[ChunkSize + Overlap];
        var nextLen = view.Read(0, next);

        while (pos < total && nextLen > 0)
        {
            ct.ThrowIfCancellationRequested();
            pause?.WaitIfPaused(ct);

            // The last chunk may be shorter than ChunkSize; then spanLen is nextLen and no
            // read-ahead is started.
            var spanLen = Math.Min(nextLen, ChunkSize);
            var spanStart = pos + spanLen;
            // Copies the buffer reference before the swap below, so the background read writes
            // into the buffer not being carved.
            var aheadBuf = buf;
            var readAhead = spanStart < total ? Task.Run(() => view.Read(spanStart, aheadBuf), ct) : null;

            var scanBuf = next.AsSpan(0, nextLen);
            // Starting at carryLen skips bytes already claimed by a block from the previous chunk.
            var headers = EnumerateHeaders(scanBuf, spanLen, carryLen, pos, skipOffset);
            var verified = new CarveResult[headers.Count];
            // Captured as locals so the parallel lambda does not observe the swapped variables.
            var bufRef = next;
            var bufLen = nextLen;
            Parallel.For(0, headers.Count, opts, i =>
            {
                var h = headers[i];
                // Scratch comes from the pool: payloads are far too large for the stack.
                var rented = System.Buffers.ArrayPool<byte>.Shared.Rent(h.PayloadLen);
                try
                {
                    if (TryCarveAndVerify(bufRef.AsSpan(0, bufLen), h.HeaderOffset, h.PayloadLen, h.Crc,
                        rented.AsSpan(0, h.PayloadLen), out var end))
                        verified[i] = new CarveResult
                        {
                            Ok = true,
                            End = end,
                            Md5 = Convert.ToHexString(MD5.HashData(rented.AsSpan(0, h.PayloadLen))).ToLowerInvariant(),
                        };
                }
                finally { System.Buffers.ArrayPool<byte>.Shared.Return(rented); }
            });

            // Process in order; emit only carves starting in this chunk's own (non-overlap) region, and skip any
            // whose header this chunk already consumed as payload.
            var consumedUntil = carryLen;
            for (var i = 0; i < headers.Count; i++)
            {
                var h = headers[i];
                // Overlapping candidates are resolved in ascending order: the first verified block
                // wins and any header inside its payload is neither counted nor emitted.
                if (h.HeaderOffset < consumedUntil) continue;
                found++;
                if (!verified[i].Ok) continue;

                valid++;
                validBytes += h.PayloadLen;
                // Each block is reported at its absolute file offset.
                onBlock(new CarvedBlock(pos + h.HeaderOffset, verified[i].End - h.HeaderOffset - 12, h.PayloadLen, verified[i].Md5!));
                consumedUntil = verified[i].End;
            }

            // Example: spanLen 48 MiB and the last block ending 1 KiB past it gives carryLen 1 KiB
            // for the next chunk.
            carryLen = Math.Max(0, consumedUntil - spanLen); // payload that ran past this region is skipped in the next chunk
            pos += spanLen;
            progress?.Report((Math.Min(pos, total), total));

            if (readAhead == null) break;
            nextLen = readAhead.GetAwaiter().GetResult();
            (buf, next) = (next, buf);
        }

        return new CarveSummary(found, valid, validBytes);
    }

    /// <summary>
    /// Every header candidate in <paramref name="span"/>, in ascending offset order, skipping positions at or past
    /// <paramref name="scanLimit"/> (those belong to the next chunk's overlap prefix). <paramref name="skipOffset"/>
    /// filters *headers* (e.g. offsets an earlier pass already carved well) while payloads are still content-verified.
    /// </summary>
    private static List<HeaderCandidate> EnumerateHeaders(
        ReadOnlySpan<byte> span, int scanLimit, int start, long absBase, Func<long, bool>? skipOffset)
    {
        var headers = new List<HeaderCandidate>();
        // A start at or past the span end means nothing remains to scan.
        var i = start < span.Length ? span[start..].IndexOf(Marker) : -1;
        if (i >= 0) i += start;

        while (i >= 0 && i < scanLimit)
        {
            // A marker within 12 bytes of the buffer end has no full header and is passed over.
            if (i + 12 <= span.Length)
            {
                var len = BinaryPrimitives.ReadInt32LittleEndian(span[(i + 8)..]);
                // The length is read signed, so values with the top bit set are negative and
                // rejected together with zero.
                if (len > 0 && len <= MaxPayload && (skipOffset == null || !skipOffset(absBase + i)))
                    headers.Add(new HeaderCandidate(i, len, BinaryPrimitives.ReadUInt32LittleEndian(span[(i + 4)..])));
            }
            // Searching from i + 1 also finds markers that overlap the current one.
            var nextAt = span[(i + 1)..].IndexOf(Marker);
            i = nextAt < 0 ? -1 : i + 1 + nextAt;
        }
        return headers;
    }

    /// <summary>
    /// Verifies the payload after the header at <paramref name="headerOffset"/>: the next marker bounds the payload,
    /// then decompression is probed at the trimmed length and a few bytes past it, then at the length found by
    /// walking the LZ4 sequences, each checked against the CRC32C. <paramref name="scratch"/> is a caller-owned
    /// buffer of at least <paramref name="payloadLen"/> bytes so carving allocates nothing per block.
    /// </summary>
    private static bool TryCarveAndVerify(ReadOnlySpan<byte> span, int headerOffset, int payloadLen, uint crc,
        Span<byte> scratch, out int payloadEnd)
    {
        var payloadStart = headerOffset + 12;
        // One block + slack for LZ4 expansion; bounded so a false marker can't balloon the read.
        var limit = Math.Min(span.Length, payloadStart + payloadLen + payloadLen / 255 + 64);
        // Looks up to 4096 bytes past the cap for the next marker, so a boundary slightly beyond
        // the cap is still found.
        var markerAt = span[payloadStart..Math.Min(span.Length, limit + 4096)].IndexOf(Marker);
        var boundary = markerAt < 0 ? limit : payloadStart + markerAt;
        // Zero bytes before the next marker are treated as padding; a payload ending in real zeros
        // is handled by the probes below.
        var trimmedEnd = payloadStart + span[payloadStart..boundary].TrimEnd((byte)0).Length;

        // Trailing payload zeros may have been trimmed as padding, so probe a few lengths past the trimmed end.
        for (payloadEnd = trimmedEnd; payloadEnd <= Math.Min(boundary, trimmedEnd + 16); payloadEnd++)
        {
            if (Vbk.Lz4Block.TryDecode(span[payloadStart..payloadEnd], scratch) && Vbk.Checksums.Crc32C(scratch) == crc)
                return true;
        }

        // Fallback for when the trimmed probes all fail; a result of -1 or no progress means no
        // valid block.
        payloadEnd = SequenceEnd(span, payloadStart, payloadLen);
        if (payloadEnd <= payloadStart)
            return false;
        return Vbk.Lz4Block.TryDecode(span[payloadStart..payloadEnd], scratch)
            && Vbk.Checksums.Crc32C(scratch) == crc;
    }

    /// <summary>
    /// Walks an LZ4 block's <em>sequences</em> and returns the offset just past the last one, i.e. where the block
    /// produces exactly <paramref name="payloadLen"/> bytes; -1 when the data doesn't form such a block.
    /// This finds a payload whose trailing zeros were mistaken for padding.
    /// </summary>
    private static int SequenceEnd(ReadOnlySpan<byte> span, int start, int payloadLen)
    {
        long produced = 0;
        var i = start;
        while (i < span.Length)
        {
            var token = span[i++];
            var lit = (long)(token >> 4);
            // A 15 nibble means extension bytes follow; each 255 adds and continues, and any other
            // byte ends the run.
            if (lit == 15)
                while (i < span.Length) { var b = span[i++]; lit += b; if (b != 255) break; }
            i += (int)Math.Min(lit, 0x3FFF_FFFF); // bounded so the index can't overflow
            produced += lit;
            if (produced >= payloadLen)
                return produced == payloadLen && i <= span.Length ? i : -1; // final block must end exactly there
            if (i + 2 > span.Length) return -1;   // truncated offset → next payload byte wasn't a sequence
            i += 2;
            // Matches are at least 4 bytes long, so the nibble encodes the length minus 4.
            var match = (long)(token & 0x0F) + 4;
            if ((token & 0x0F) == 15)
                while (i < span.Length)
                {
                    var b = span[i++];
                    match += b;
                    if (b != 255) break;
                }
            produced += match;
            // Overshooting the declared length means these bytes do not form the block.
            if (produced > payloadLen) return -1;
        }
        return -1; // ran off the end: not a complete block
    }

    /// <summary>CSV header for the carved-block manifest — one row per recovered block.</summary>
    public static string CsvHeader => "offset,compressed_size,source_size,md5";

    /// <summary>Renders one manifest row ("offset,compressed,source,md5").</summary>
    public static string CsvLine(CarvedBlock b) =>
        string.Create(CultureInfo.InvariantCulture, $"{b.FileOffset},{b.CompressedSize},{b.SourceSize},{b.Md5}");

    /// <summary>A header found in a chunk: its chunk-relative offset, decompressed length and CRC32C.</summary>
    private readonly record struct HeaderCandidate(int HeaderOffset, int PayloadLen, uint Crc);

    /// <summary>Outcome of carving one header: whether it verified, where its payload ends, and its content MD5.</summary>
    private struct CarveResult
    {
        public bool Ok;
        public int End;
        public string? Md5;
    }
}
