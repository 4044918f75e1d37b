namespace Belromex.Recovery;

/// <summary>Progress of a listing: percent done (0 while unknown) and entries found so far.</summary>
public sealed record ScanProgress(double Percent, long ItemsFound);

/// <summary>The entries of one volume, folders included, and what kept the listing from being whole.</summary>
public sealed record FileListing(IReadOnlyList<RecoverableFile> Files, IReadOnlyList<string> Warnings);

/// <summary>Progress of an export: the file being written, how many came before it, and bytes written so far.</summary>
public sealed record ExportProgress(string CurrentPath, int FileIndex, int FileCount, long BytesWritten);

public enum ExportStatus
{
    /// <summary>Every byte was read and written.</summary>
    Complete,
    /// <summary>Written, with the unreadable bytes zero-filled.</summary>
    Partial,
    /// <summary>Not a file (a folder); nothing written.</summary>
    Skipped,
    /// <summary>Nothing of the content could be read or written.</summary>
    Failed,
}

/// <summary>The outcome for one chosen file.</summary>
public sealed record ExportItem(RecoverableFile File, ExportStatus Status, long BytesWritten, long UnreadableBytes, string? Message);

/// <summary>The outcome of an export: one item per chosen file, the counts per status and the manifest written.</summary>
public sealed record ExportSummary(IReadOnlyList<ExportItem> Items, int Complete, int Partial, int Skipped, int Failed, string ManifestPath);
