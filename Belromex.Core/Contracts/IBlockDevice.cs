namespace Belromex.Core.Contracts;

using Belromex.Core.Safety;

/// <summary>
/// A sector-addressable source.
/// The destructive-write capability is gated at the type level: callers must call
/// <see cref="WriteSectors(long, byte[], AccessGrant)"/> with a valid grant to ever write.
/// </summary>
public interface IBlockDevice : ISourceHandle
{
    /// <summary>Logical sector size in bytes.</summary>
    int LogicalSectorSize { get; }

    /// <summary>Physical/advanced-format sector size in bytes.</summary>
    int PhysicalSectorSize { get; }

    /// <summary>
    /// Indicates whether the device is in a predicted-failure state. Read-only.
    /// Null when the state is not known.
    /// </summary>
    bool? PredictedFailure { get; }

    /// <summary>Read <paramref name="sectorCount"/> sectors starting at <paramref name="startLba"/>.</summary>
    byte[] ReadSectors(long startLba, int sectorCount);

    /// <summary>
    /// Write <paramref name="data"/> starting at <paramref name="startLba"/>.
    /// The <paramref name="writeGrant"/> is proof that a destructive write was explicitly authorized.
    /// </summary>
    void WriteSectors(long startLba, byte[] data, AccessGrant writeGrant);
}
