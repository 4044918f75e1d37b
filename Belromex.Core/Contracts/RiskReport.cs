namespace Belromex.Core.Contracts;

using System.Collections.Generic;

/// <summary>
/// Pre-flight risk classification for a source. Value equality is supplied by the C# record
/// syntax; immutability is enforced by init-only members.
/// </summary>
public sealed record RiskReport(
    RiskLevel Level,
    IReadOnlyList<string> Findings,
    string RecommendedAction)
{
    /// <summary>Creates a report representing a healthy, zero-finding source.</summary>
    public static RiskReport SafeDefault() =>
        new(RiskLevel.Safe, System.Array.Empty<string>(), "No special precautions are needed.");
}
