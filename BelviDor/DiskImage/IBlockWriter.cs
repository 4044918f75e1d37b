/*
 * Declares an internal sink taking byte spans at offsets, then finishing with a length.
 */
using System;
namespace DiskImage;
internal interface IBlockWriter
{
    void Write(long position, ReadOnlySpan<byte> data);

    void Finish(long length);
}
