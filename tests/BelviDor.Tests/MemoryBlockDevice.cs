/*
 * Serves a test disk image from a byte array, using one sector size for both logical and physical
 * sectors. Reads check their bounds and return a copy. Writes go into the array itself, so a test
 * sees them through Image, and a write is refused unless its grant is a write grant for this
 * device's id.
 */
using Belromex.Core.Contracts;
using Belromex.Core.Safety;

namespace BelviDor.Tests;

/// <summary>An <see cref="IBlockDevice"/> over a byte array, for disk images the tests build in memory.</summary>
public sealed class MemoryBlockDevice(byte[] image, int sectorSize = 512, string id = "mem0") : IBlockDevice
{
    public byte[] Image { get; } = image;
    public string Id => id;
    public string DisplayName => "memory disk " + id;
    public long CapacityBytes => Image.Length;
    public bool IsWritable => true;
    public int LogicalSectorSize => sectorSize;
    public int PhysicalSectorSize => sectorSize;
    public bool? PredictedFailure => null;

    public byte[] ReadSectors(long startLba, int sectorCount)
    {
        // The offset is a long before the bounds check. For example, LBA 3 with 2 sectors of 512
        // bytes covers bytes 1536 to 2559, so the image must hold at least 2560 bytes.
        var offset = startLba * sectorSize;
        if (startLba < 0 || sectorCount < 0 || offset + (long)sectorCount * sectorSize > Image.Length)
            throw new IOException($"read past the end of {id}: LBA {startLba} + {sectorCount}");
        return Image.AsSpan((int)offset, sectorCount * sectorSize).ToArray();
    }

    public void WriteSectors(long startLba, byte[] data, AccessGrant writeGrant)
    {
        if (writeGrant.Mode != AccessMode.Write || writeGrant.SourceId != id)
            throw new SafetyViolationException("no write grant for " + id);
        data.CopyTo(Image, startLba * sectorSize);
    }
}
