namespace Belromex.Core.Contracts;

/// <summary>
/// Serialized engine state returned by <c>SerializeState()</c> so that a client can persist
/// and restore an in-flight run. Value equality is preserved by the C# record syntax;
/// immutability is enforced by init-only members.
/// </summary>
public sealed record SessionState(
    string EngineId,
    byte[] StateBlob,
    bool Resumable);
