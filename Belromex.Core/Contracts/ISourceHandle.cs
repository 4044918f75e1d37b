namespace Belromex.Core.Contracts;

/// <summary>
/// Engine-agnostic handle to a recovery source.
/// </summary>
public interface ISourceHandle
{
    /// <summary>Stable identifier of the source.</summary>
    string Id { get; }

    /// <summary>Human-readable label for the UI.</summary>
    string DisplayName { get; }

    /// <summary>Capacity in bytes.</summary>
    long CapacityBytes { get; }

    /// <summary>Whether the handle was opened for writing.</summary>
    bool IsWritable { get; }
}
