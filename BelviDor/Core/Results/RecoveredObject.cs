namespace BelviDor.Core.Results;

/// <summary>
/// One object a job or an analysis reports on: what it is, where it lies, how far it was
/// recovered and how sure that verdict is.
/// </summary>
/// <param name="Name">Display name of the object.</param>
/// <param name="Offset">Byte offset in its source, when it has one.</param>
/// <param name="Length">Size in bytes, when known.</param>
/// <param name="Type">What kind of object this is.</param>
/// <param name="Status">How far it was recovered.</param>
/// <param name="Confidence">How sure the status is.</param>
/// <param name="Error">Why it is damaged or missing; null when nothing went wrong.</param>
public sealed record RecoveredObject(
    string Name,
    long? Offset,
    long? Length,
    string Type,
    RecoveryStatus Status,
    Confidence Confidence,
    string? Error)
{
    /// <summary>True when the object's data came back, whole or in part.</summary>
    public bool CountsAsRecovered => Status is RecoveryStatus.Recovered or RecoveryStatus.Partial;
}
