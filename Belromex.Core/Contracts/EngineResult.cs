namespace Belromex.Core.Contracts;

using System.Collections.Generic;

/// <summary>
/// Outcome of a single engine run. Objects rely on the value-equality emitted by
/// the C# record syntax; immutability is enforced by init-only members.
/// </summary>
public sealed record EngineResult(
    EngineResultStatus Status,
    IReadOnlyList<RecoveredObject> Objects,
    IReadOnlyList<string> Log,
    string? FailureReason = null);
