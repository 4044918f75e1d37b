namespace Belromex.Engines.Filesystem.Fat;

/// <summary>
/// A file or directory entry of a FAT volume.
/// </summary>
/// <param name="Path">Full path of the entry.</param>
/// <param name="IsDirectory">True for directories.</param>
/// <param name="InUse">True when the entry is live.</param>
/// <param name="Size">Logical size in bytes.</param>
/// <param name="FirstCluster">First data cluster.</param>
/// <param name="Modified">Last write timestamp, if known.</param>
/// <param name="PrimaryEntryPhysicalOffset">Absolute byte offset of
/// the primary directory entry.</param>
/// <param name="NameIncomplete">True when the name may be partial.</param>
public sealed record FatEntry(
    string Path,
    bool IsDirectory,
    bool InUse,
    long Size,
    uint FirstCluster,
    DateTime? Modified,
    long PrimaryEntryPhysicalOffset,
    bool NameIncomplete);
