namespace Belromex.Engines.Filesystem.Mbr;

/// <summary>A primary MBR partition entry.</summary>
public sealed record MbrPartition(byte Type, long StartLba, long SectorCount);
