/*
 * Holds a finished partition-table plan: the scheme, sector geometry, final entries for kept and
 * added partitions, and the raw sector writes. Describe builds a text summary from these, and
 * AffectedRanges turns each write into a start LBA plus sector count; both divide write lengths by
 * SectorSize, so it must be positive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belromex.Partitioning;

/// <summary>
/// A complete, ready-to-apply partition table.
/// </summary>
public sealed class TablePlan
{
    public required PartitionScheme Scheme { get; init; }
    public required int SectorSize { get; init; }
    public required long TotalSectors { get; init; }
    public required IReadOnlyList<PlanEntry> Entries { get; init; }
    public required IReadOnlyList<SectorWrite> Writes { get; init; }
    /// <summary>
    /// Defaults to an empty array when not set.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>Only the entries newly added.</summary>
    public IEnumerable<PlanEntry> NewEntries => Entries.Where(e => e.IsNew);

    /// <summary>Human-readable summary of the plan.</summary>
    public string Describe()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"Plan ({Scheme.ToString().ToUpperInvariant()}):\n");
        sb.Append(Entries.Count(e => !e.IsNew) is 0
            ? "  no existing partitions\n"
            : $"{Entries.Count(e => !e.IsNew)} existing partition(s) preserved\n");
        sb.Append($"{NewEntries.Count()} new partition(s):\n");
        sb.Append(string.Join("\n", NewEntries.Select(FormatRange)));
        sb.Append($"\n  sector write(s):\n{string.Join("\n", Writes.Select(FormatWrite))}\n");
        return sb.ToString();
    }

    /// <summary>
    /// Size is in binary gigabytes: 2,097,152 sectors × 512 bytes = 1,073,741,824 bytes, shown as
    /// 1.00 GB.
    /// </summary>
    private string FormatRange(PlanEntry e) =>
        $"    LBA {e.StartLba:N0}–{e.EndLba:N0}  ({e.SectorCount * SectorSize / 1_073_741_824.0:F2} GB)";

    /// <summary>
    /// Prints a range only for multi-sector writes: 16,896 bytes at LBA 1 with 512-byte sectors is
    /// 33 sectors, shown as 1–33, while a single sector shows just its LBA.
    /// </summary>
    private string FormatWrite(SectorWrite w) =>
        $"{w.Lba:N0}{(w.SectorCount(SectorSize) > 1 ? $"–{w.Lba + w.SectorCount(SectorSize) - 1:N0}" : "")}";

    /// <summary>
    /// Every LBA range this plan will touch.
    /// </summary>
    public IReadOnlyList<(long Start, int SectorCount)> AffectedRanges =>
        Writes.Select(w => (w.Lba, w.SectorCount(SectorSize))).ToList();
}

/// <summary>Raised when a partition plan can't be honoured as requested.</summary>
public sealed class PartitionPlanException : Exception
{
    public PartitionPlanException(string message)
        : base(message) { }
}
