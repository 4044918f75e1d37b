using System;
using System.Buffers;
using System.Runtime.CompilerServices;

namespace BelviDor.Vbk;

/// <summary>
/// Reads a sequence of independently addressed blocks with the fewest and largest positional
/// reads possible: the blocks are visited in disk order, neighbours separated by at most
/// <see cref="MaxGap"/> bytes are coalesced into a run, a run never covers more than
/// <c>maxRun</c> bytes, and the next run is fetched on a background task
/// while the current one is being consumed. Memory use is bounded by two runs.
/// </summary>
/// <remarks>
/// Consumers must treat the memory passed to a callback as borrowed from the shared reader: it
/// is valid only for the duration of that callback and must not be retained afterwards.
/// </remarks>
public static class SequentialBlockReader
{
    /// <summary>Default upper bound on the bytes one coalesced read covers.</summary>
    public const int DefaultRun = 32 * 1024 * 1024;

    /// <summary>Smallest run length accepted.</summary>
    public const int MinRunLimit = 64 * 1024;

    /// <summary>Largest run length accepted; each in-flight fetch rents at most this much pooled memory.</summary>
    public const int MaxRunLimit = 256 * 1024 * 1024;

    /// <summary>Largest hole between neighbouring blocks that is still read through.</summary>
    public const int MaxGap = 1024 * 1024;

    /// <param name="consume">
    /// Called exactly once per requested block, possibly from several threads at once; a block
    /// at a negative offset gets an empty memory. The memory is borrowed from a pooled buffer.
    /// </param>
    /// <param name="checkpoint">
    /// Invoked before each run, from this thread, so a consumer can drain completions it holds.
    /// </param>
    public static void Run(SourceView view, int count, Func<int, long> offsetOf, Func<int, int> lengthOf,
                           int threads, Action<int, ReadOnlyMemory<byte>> consume, Action<CancellationToken>? checkpoint,
                           CancellationToken ct, int maxRun = DefaultRun)
    {
        // The limit is clamped before the empty check, so out-of-range requests are silently
        // adjusted and never rejected.
        maxRun = Math.Clamp(maxRun, MinRunLimit, MaxRunLimit);
        if (count == 0)
        {
            return;
        }

        int[] byOffset = new int[count];
        long[] offsets = new long[count];
        for (int i = 0; i < count; i++)
        {
            byOffset[i] = i;
            offsets[i] = offsetOf(i);
        }
        // Sorting the offsets carries each original index along, so byOffset[j] names the block
        // now at position j.
        Array.Sort(offsets, byOffset);

        var runs = new List<(int First, int Next, long Start, long End)>();
        int first = 0;
        // Negative offsets sort first, so a prefix scan collects every block that cannot be read.
        while (first < count && offsets[first] < 0)
        {
            first++;
        }
        int[] unservable = byOffset[..first];
        for (int i = first; i < count;)
        {
            long start = offsets[i];
            long end = start + lengthOf(byOffset[i]);
            int j = i + 1;
            while (j < count)
            {
                long o = offsets[j];
                // Overlapping or contained blocks keep the furthest end, so a run never shrinks.
                long widerEnd = Math.Max(end, o + lengthOf(byOffset[j]));
                // A run ends at a hole wider than MaxGap or when growing it would exceed maxRun;
                // the first block of a run is always taken, even when it alone is longer than
                // maxRun.
                if (o - end > MaxGap || widerEnd - start > maxRun)
                {
                    break;
                }
                end = widerEnd;
                j++;
            }
            runs.Add((i, j, start, end));
            i = j;
        }

        var parallel = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads), CancellationToken = ct };

        // Unreadable blocks receive an empty memory before any disk read starts.
        foreach (int index in unservable)
        {
            consume(index, ReadOnlyMemory<byte>.Empty);
        }

        byte[]? current = null;
        int read = 0;
        Task<(byte[] Buffer, int Read)>? next = null;
        try
        {
            for (int r = 0; r < runs.Count; r++)
            {
                ct.ThrowIfCancellationRequested();
                checkpoint?.Invoke(ct);

                // Only the first run is fetched on this thread; every later one was started as a
                // prefetch in the previous iteration.
                if (next == null)
                {
                    (current, read) = Fetch(view, runs[r]);
                }
                else
                {
                    (current, read) = next.GetAwaiter().GetResult();
                    next = null;
                }
                if (r + 1 < runs.Count)
                {
                    var nextRun = runs[r + 1];
                    // The next run is started before the current one is consumed, so at most two
                    // pooled buffers are held at once.
                    next = Task.Run(() => Fetch(view, nextRun), ct);
                }

                (int run, int atEnd, long runStart, long _) = runs[r];
                // The read may be short near the end of the view; the clamp below then gives a
                // trailing block a shorter or empty memory.
                int len = read;
                Parallel.For(run, atEnd, parallel, j =>
                {
                    int index = byOffset[j];
                    int fieldAt = (int)(offsets[j] - runStart);
                    int fieldLen = Math.Clamp(len - fieldAt, 0, lengthOf(index));
                    consume(index, new ReadOnlyMemory<byte>(current, fieldAt, fieldLen));
                });
                // The buffer goes back to the pool only after Parallel.For has returned, which is
                // why consumers must not keep the memory.
                ArrayPool<byte>.Shared.Return(current);
                current = null;
            }
        }
        finally
        {
            if (current != null)
            {
                ArrayPool<byte>.Shared.Return(current);
            }
            if (next != null)
            {
                // A pending prefetch is awaited so its buffer is returned; cancellation or I/O
                // failure there is swallowed so the original exception propagates.
                try
                {
                    ArrayPool<byte>.Shared.Return(next.GetAwaiter().GetResult().Buffer);
                }
                catch (Exception e) when (e is OperationCanceledException or IOException)
                {
                }
            }
        }
    }

    private static (byte[] Buffer, int Read) Fetch(SourceView view, (int First, int Next, long Start, long End) run)
    {
        int length = (int)(run.End - run.Start);
        // Max(1) asks for a buffer of at least one byte even for a zero-length run.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(Math.Max(1, length));
        try
        {
            // The returned count may be less than the run length when the view ends early.
            return (buffer, view.Read(run.Start, buffer.AsSpan(0, length)));
        }
        catch
        {
            // On a failed read the buffer is returned here because the caller never receives it.
            ArrayPool<byte>.Shared.Return(buffer);
            throw;
        }
    }
}
