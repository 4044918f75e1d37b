namespace Belromex.Core.Contracts;

using System.Collections.Generic;

/// <summary>
/// A single recovered artifact. Value equality is preserved by
/// the C# record syntax; immutability is enforced by init-only members.
/// </summary>
public sealed record RecoveredObject(
    string Name,
    ConfidenceLevel Confidence,
    IReadOnlyDictionary<string, string>? Metadata = null);
