namespace Belromex.Core.Safety;

/// <summary>
/// Feature accessor mode.
/// </summary>
public enum AccessMode
{
    /// <summary>
    /// ReadOnly is 0, so a default or unset mode reads as read-only, not write.
    /// </summary>
    ReadOnly = 0,
    Write = 1,
}
