using Microsoft.Win32.SafeHandles;

namespace BelviDor.Vbk;

/// <summary>
/// A read-only view of one on-disk artifact: an opened view owns its handle, a shifted view
/// shares it, and the bytes inserted by a shift read as zeros.
/// </summary>
public sealed class SourceView : IDisposable
{
    private readonly SafeFileHandle handle;
    private readonly bool owned;

    private SourceView(string path, SafeFileHandle handle, bool owned, long at, long delta)
    {
        Path = path;
        this.handle = handle;
        this.owned = owned;
        // The physical size is read once per view, so later growth of the file is not reflected in
        // Size.
        PhysicalSize = RandomAccess.GetLength(handle);
        At = at;
        Delta = delta;
    }

    public static SourceView Open(string path)
        => new(path,
               File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                               FileShare.ReadWrite | FileShare.Delete, FileOptions.RandomAccess),
               owned: true, 0, 0);

    /// <summary>
    /// A view of the same artifact with <paramref name="delta"/> bytes inserted at
    /// <paramref name="at"/>, pushing the physical content after that point towards the tail.
    /// Shares the handle.
    /// </summary>
    public SourceView WithShift(long at, long delta)
        => new(Path, handle, false, at, delta);

    public string Path { get; }

    /// <summary>Bytes actually present on disk.</summary>
    public long PhysicalSize { get; }

    public long At { get; }
    public long Delta { get; }

    /// <summary>The artifact's logical size, including the bytes inserted by the shift.</summary>
    public long Size => PhysicalSize + Delta;

    /// <summary>Fills as much of <paramref name="buffer"/> as exists; the rest stays untouched.</summary>
    public int Read(long pos, Span<byte> buffer)
    {
        // A negative position reads nothing, matching how the block reader treats negative
        // offsets.
        if (pos < 0)
        {
            return 0;
        }
        // The read is clipped to the logical size, inserted bytes included.
        long end = Math.Min(Size, pos + buffer.Length);
        int filled = 0;
        while (pos < end)
        {
            int got;
            if (pos < At)
            {
                // Bytes before the insertion point map one-to-one onto the file.
                got = RandomAccess.Read(handle, buffer.Slice(filled, (int)(Math.Min(end, At) - pos)), pos);
            }
            else if (Delta > 0 && pos < At + Delta)
            {
                // Inserted bytes are produced as zeros without touching the disk; a non-positive
                // Delta skips this range.
                got = (int)(Math.Min(end, At + Delta) - pos);
                buffer.Slice(filled, got).Clear();
            }
            else
            {
                // Past the insertion, logical position pos is physical position pos − Delta; at
                // 100 with Delta 16, logical 120 reads physical 104.
                got = RandomAccess.Read(handle, buffer.Slice(filled, (int)(end - pos)), pos - Delta);
            }
            // A zero-byte read means the file ended early; the loop stops and returns the partial
            // count.
            if (got <= 0)
            {
                break;
            }
            filled += got;
            pos += got;
        }
        return filled;
    }

    /// <summary>
    /// Reads up to <paramref name="count"/> bytes; the returned array is shorter when the view ends first.
    /// </summary>
    public byte[] Read(long pos, int count)
    {
        var buffer = new byte[count];
        int filled = Read(pos, buffer);
        // A short read returns a trimmed copy so the length matches what was filled.
        return filled == count ? buffer : buffer[..filled];
    }

    public void Dispose()
    {
        // Shifted views share the opener's handle, so only the opened view disposes it.
        if (owned)
        {
            handle.Dispose();
        }
    }
}
