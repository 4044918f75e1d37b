namespace BelviDor.Recovery.Scanning;

/// <summary>Options for one scan.</summary>
/// <param name="Kind">Scan intensity.</param>
/// <param name="Threads">Worker thread count.</param>
/// <param name="OutputFolder">Where reports are written.</param>
/// <param name="ReadSize">Raw read window in bytes.</param>
public sealed record ScanOptions(ScanKind Kind, int Threads, string OutputFolder,
    int ReadSize = 32 * 1024 * 1024);
