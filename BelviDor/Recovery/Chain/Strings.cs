/*
 * Fixed English texts for the backup chain analysis, as read-only properties that return their
 * text on each call. The two methods insert a file or folder name into a progress line, and the
 * class is internal, so only its own assembly sees it.
 */
namespace BelviDor.Recovery.Chain;

/// <summary>The named texts of the backup chain analysis.</summary>
internal static class Strings
{
    public static string DependsOnBrokenChainUnknown => "an earlier file of the chain (unknown)";
    public static string DetailTimeFromFileHeader => "time from the file header";
    public static string DetailTimeFromFileName => "time from the file name";
    public static string DetailTimeFromVbm => "time from the .vbm";
    public static string DetailTimeUnknown => "time unknown";
    public static string OutcomeReadable => "Readable";
    public static string OutcomeMissing => "Missing: listed in the .vbm but not on disk";
    public static string OutcomeReadableRecordedFailed => "Readable, but the job recorded it as failed";
    public static string PointTypeFull => "Full";
    public static string PointTypeIncrement => "Incremental";
    public static string PointTypeOther => "Other";
    /// <summary>
    /// Starts with a space so it can be appended straight after another text.
    /// </summary>
    public static string RestorePointUnsupportedDetail => " (this kind of file is not a supported restore point)";
    public static string UnknownJob => "Unknown job";
    /// <summary>
    /// For "a.vbk" this returns "Analysing a.vbk…".
    /// </summary>
    public static string ProgressAnalyzingFile(string fileName) => $"Analysing {fileName}…";
    public static string ScanningFolder(string folder) => $"Scanning {folder}…";
}
