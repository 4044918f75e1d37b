using Belromex.Engines.Filesystem;

namespace Belromex.Recovery;

/// <summary>How much of a listed file can be expected back, judged from its metadata and allocation.</summary>
public enum RecoveryQuality
{
    /// <summary>A live entry with whole metadata.</summary>
    Intact,
    /// <summary>A deleted entry whose clusters are still free (or not checked), so its content is likely as it was.</summary>
    Recoverable,
    /// <summary>A deleted entry some of whose clusters now belong to other data.</summary>
    Overwritten,
    /// <summary>An entry whose metadata is torn; its size and extents may be wrong.</summary>
    Damaged,
}

/// <summary>A file or folder listed from a volume, live or deleted, with where its content lies.</summary>
public sealed class RecoverableFile
{
    public string Name { get; internal init; } = string.Empty;

    /// <summary>Folder path without a leading backslash; empty at the volume root.</summary>
    public string Directory { get; internal init; } = string.Empty;

    /// <summary>Full path without a leading backslash, e.g. <c>Docs\notes.txt</c>.</summary>
    public string Path { get; internal init; } = string.Empty;

    /// <summary>Lower-case extension with its dot (<c>.png</c>); empty for folders and names without one.</summary>
    public string Extension { get; internal init; } = string.Empty;

    public long Size { get; internal init; }
    public DateTime? Modified { get; internal init; }
    public bool IsDeleted { get; internal init; }
    public bool IsDirectory { get; internal init; }
    public RecoveryQuality Quality { get; internal init; }

    /// <summary>What the metadata says about the entry beyond its quality; empty when nothing.</summary>
    public string Note { get; internal init; } = string.Empty;

    /// <summary>Content stored inside the metadata itself (a resident NTFS $DATA); null when it lies in extents.</summary>
    internal byte[]? Resident { get; init; }

    /// <summary>The content's extents on the device, resolved on first use.</summary>
    internal Lazy<IReadOnlyList<DataExtent>>? Extents { get; init; }

    /// <summary>Why the content cannot be read as plain bytes; null when it can.</summary>
    internal string? Unsupported { get; init; }
}
