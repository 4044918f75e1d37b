namespace Belromex.Core.Contracts;

/// <summary>
/// Coarse-grained risk classification surfaced to the UI before a run begins.
/// </summary>
public enum RiskLevel
{
    /// <summary>Source is healthy; no immediate concerns.</summary>
    Safe,

    /// <summary>Minor instability detected; proceed with awareness.</summary>
    Caution,

    /// <summary>Indicators of substantial damage; careful imaging recommended.</summary>
    HighRisk,

    /// <summary>Highest risk classification.</summary>
    Critical,
}
