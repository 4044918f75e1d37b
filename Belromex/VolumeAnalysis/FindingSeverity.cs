namespace Belromex.VolumeAnalysis;

/// <summary>
/// Severity of a recovery finding.
/// </summary>
public enum FindingSeverity
{
    /// <summary>Informational; no action beyond reporting.</summary>
    Info = 0,

    /// <summary>Repairable damage; repair is possible but was not applied here.</summary>
    Warning = 1,

    /// <summary>Integrity damage or signature collision needing recovery action.</summary>
    Critical = 2
}
