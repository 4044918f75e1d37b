namespace Belromex.Core.Contracts;

using System;

/// <summary>
/// Bitfield describing what a recovery engine can do. Multiple capabilities
/// compose with <c>|</c>.
/// </summary>
[Flags]
public enum Capability : int
{
    /// <summary>None of the capabilities apply.</summary>
    None = 0,

    /// <summary>Enumerate / inspect readable sectors without writing.</summary>
    ReadOnlyScan = 1 << 0,

    /// <summary>Produce a sector-by-sector image of the source.</summary>
    Imaging = 1 << 1,

    /// <summary>Rebuild a higher-level structure (filesystem, file table, archive).</summary>
    StructureReconstruction = 1 << 2,

    /// <summary>Writes to drive firmware.</summary>
    FirmwareWrite = 1 << 3,

    /// <summary>Mutates the source medium destructively in place.</summary>
    DestructiveSourceRepair = 1 << 4,
}
