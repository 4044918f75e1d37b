/*
 * Writes disk data straight into a flat file at byte offsets, then sizes it exactly: a trailing
 * zero byte extends the file, and SetLength cuts it short.
 */
using System.Buffers.Binary;
using BelviDor.Utilities;

namespace DiskImage;

/// <summary>A flat image file.</summary>
sealed class RawImageWriter(FileStream file) : IBlockWriter
{
    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        file.Seek(offset, SeekOrigin.Begin);
        file.Write(data);
    }

    public void Finish(long size)
    {
        file.Flush();
        if (size > file.Length)
        {
            file.Seek(size - 1, SeekOrigin.Begin);
            file.WriteByte(0);
        }
        else if (size < file.Length)
        {
            file.SetLength(size);
        }
    }
}
