using BelviDor.Core.Results;
using BelviDor.Vbk.Analysis;

namespace BelviDor.Recovery.Scanning;

/// <summary>Aggregated outcome of a scan over one or more backup files.</summary>
public sealed class ScanResult
{
    /// <summary>How deeply this scan looked.</summary>
    public ScanKind Kind { get; init; }
    /// <summary>Backup file (or parent folder for multiple-source scans).</summary>
    public string SourcePath { get; init; } = "";
    /// <summary>When the scan started.</summary>
    public DateTime Started { get; init; }
    /// <summary>When the scan finished.</summary>
    public DateTime Finished { get; set; }
    /// <summary>Full structural analysis.</summary>
    public AnalysisReport? Analysis { get; set; }
    /// <summary>Per-disk results.</summary>
    public List<DiskScanResult> Disks { get; } = new();
    /// <summary>Recovery-output summary.</summary>
    public RecoveryResult Result { get; } = new();
    /// <summary>True when the data was verified.</summary>
    public bool Verified { get; set; }
    /// <summary>Total recoverable bytes across all disks + salvage.</summary>
    public long GoodBytes => Disks.Sum(c => c.GoodBytes) + SalvagedBytes;
    /// <summary>Total unrecoverable bytes across all disks.</summary>
    public long FailedBytes => Disks.Sum(c => c.FailedBytes);

    /// <summary>True when signature carving was also performed.</summary>
    public bool Carved { get; set; }
    /// <summary>Blocks recovered by salvage.</summary>
    public long SalvagedBlocks { get; set; }
    /// <summary>Bytes recovered by salvage.</summary>
    public long SalvagedBytes { get; set; }
    /// <summary>Rejected signature candidates.</summary>
    public long RejectedCandidates { get; set; }
    /// <summary>Good blocks not referenced by any discovered disk.</summary>
    public long UnreferencedBlocks { get; set; }
    /// <summary>Output files written by this scan (full paths).</summary>
    public List<string> Artifacts { get; } = new();
}
