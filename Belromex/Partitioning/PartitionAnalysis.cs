using System.Collections.Generic;
using System.Linq;
using Belromex.Core;

namespace Belromex.Partitioning;

/// <summary>The complete result of analysing a block device's partition layout.</summary>
public sealed class PartitionAnalysis
{
    public PartitionScheme Scheme { get; init; }
    public long TotalSectors { get; init; }
    public int SectorSize { get; init; }

    /// <summary>Provider-neutral (0x55AA) MBR signature present.</summary>
    public bool MbrSignaturePresent { get; init; }
    /// <summary>MBR is a protective GPT stub (single 0xEE entry) — GPT is authoritative.</summary>
    public bool ProtectiveMbr { get; init; }

    public GptHeaderInfo? GptPrimary { get; init; }
    public GptHeaderInfo? GptBackup { get; init; }
    /// <summary>"primary" | "backup" — which GPT was used to enumerate partitions.</summary>
    public string? GptSourceUsed { get; init; }

    /// <summary>
    /// The three lists default to empty arrays, so an analysis built without them enumerates as
    /// empty instead of null.
    /// </summary>
    public IReadOnlyList<PartitionInfo> Partitions { get; init; } = System.Array.Empty<PartitionInfo>();
    public IReadOnlyList<UnallocatedRange> Unallocated { get; init; } = System.Array.Empty<UnallocatedRange>();
    public IReadOnlyList<PartitionFinding> Findings { get; init; } = System.Array.Empty<PartitionFinding>();

    /// <summary>
    /// When partitioning is <see cref="PartitionScheme.None"/>, the disk carries a bare filesystem
    /// (common on USB sticks). Analysed the same way as a partition entry.
    /// </summary>
    public FilesystemHint? WholeDiskVolume { get; init; }

    /// <summary>
    /// True when any finding is Critical; an empty Findings list yields false.
    /// </summary>
    public bool HasCriticalFindings => Findings.Any(f => f.Severity == FindingSeverity.Critical);
}
