using BelviDor.Vbk.Analysis;

namespace BelviDor.Recovery.Scanning;

/// <summary>Per-disk outcome of a scan.</summary>
public sealed class DiskScanResult
{
    /// <summary>Backup file containing the disk.</summary>
    public string Vm            { get; init; } = "";
    /// <summary>Disk name.</summary>
    public string Name          { get; init; } = "";
    /// <summary>True when this is a changeset; false for a base image.</summary>
    public bool   IsChangeSet   { get; init; }
    /// <summary>Declared disk size in bytes.</summary>
    public ulong  Size          { get; init; }
    /// <summary>Resolved entry count.</summary>
    public long   Entries       { get; set;  }
    /// <summary>Sparse entries (no payload).</summary>
    public long   Sparse        { get; set;  }
    /// <summary>Good entries.</summary>
    public long   Good          { get; set;  }
    /// <summary>Failed entries.</summary>
    public long   Failed        { get; set;  }
    /// <summary>Bytes recoverable.</summary>
    public long   GoodBytes     { get; set;  }
    /// <summary>Bytes NOT recoverable (unreadable ranges).</summary>
    public long   FailedBytes   { get; set;  }
    /// <summary>Damaged ranges.</summary>
    public List<DamageRange> Damage { get; } = new();
    /// <summary>Set when the table could not be read (disk wholly failed).</summary>
    public string? TableError   { get; set;  }
}
