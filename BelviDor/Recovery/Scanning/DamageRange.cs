namespace BelviDor.Recovery.Scanning;

/// <summary>
/// One unreadable region of a backup file (byte offset + length + reason).
/// </summary>
public sealed record DamageRange(long Offset, long Length, string Reason);
