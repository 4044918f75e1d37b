namespace BelviDor.Core.Results;

/// <summary>Recovery state of one object.</summary>
public enum RecoveryStatus
{
    Verified,
    Recovered,
    Partial,
    Failed,
    NotRecoverable,
    Destroyed,
}
