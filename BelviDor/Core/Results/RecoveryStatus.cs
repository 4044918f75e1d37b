namespace BelviDor.Core.Results;

/// <summary>Recovery state of one object: one vocabulary for the scanner, the analyzer, the
/// exporters and the reports.</summary>
public enum RecoveryStatus
{
    Recovered,
    Partial,
    Corrupted,
    CorruptedNotAccessible,
    Skipped,
    Failed,
    Blocked,
    Unsupported,
}
