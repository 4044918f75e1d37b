namespace BelviDor.Recovery.Scanning;

/// <summary>Per-kind user-facing strings.</summary>
public static class ScanKindInfo
{
    /// <summary>Short button label.</summary>
    public static string Title(ScanKind k) => k switch
    {
        ScanKind.Quick => "Quick scan",
        ScanKind.Deep => "Deep scan",
        ScanKind.Advanced => "Advanced scan",
        _ => "Scan",
    };

    /// <summary>One line under the button.</summary>
    public static string Description(ScanKind k) => k switch
    {
        ScanKind.Quick => "Surveys the backup to catalogue the data the file index cannot reach. Leaves no file behind.",
        ScanKind.Deep => "Reads and verifies the data the file index cannot reach, then writes a file you can mount.",
        ScanKind.Advanced => "Verifies like a Deep scan, lists every block in a table and looks for valid blocks no file refers to.",
        _ => string.Empty,
    };
}

/// <summary>A point-in-time report from a running scan. <see cref="Done"/> and <see cref="Total"/> are byte counts,
/// so <see cref="Fraction"/> is the one number a progress bar is driven with while <see cref="Stage"/> names
/// what is actually happening.</summary>
public sealed record ScanProgress(
    string Stage,
    long Done,
    long Total,
    long VerifiedBytes,
    long DamagedBytes)
{
    /// <summary>Overall completion, <c>0..1</c>. Zero when the total is not yet known — indeterminate, not done.</summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;
}
