namespace BelviDor.Core.Errors;

/// <summary>
/// An error as the user sees it: a title, what happened, what to do about it (may be null), and
/// the technical details that go to the log.
/// </summary>
public sealed record UserFacingError(string Title, string Message, string? Action, string? TechnicalDetails);

/// <summary>The common errors, worded once for every screen.</summary>
public static class ErrorCatalog
{
    public static UserFacingError FileNotAccessible(string path, Exception? ex = null) => new(
        "File not accessible",
        $"The file \"{path}\" could not be opened or read.",
        "Check that the file exists, that it is not locked by another program and that you may read it.",
        ex?.ToString());

    public static UserFacingError AnalysisFailed(Exception ex) => new(
        "Analysis failed",
        "The backup could not be analysed: " + ex.Message,
        "The file may be damaged or of an unsupported version. Try a deep scan from the Recover page.",
        ex.ToString());

    public static UserFacingError InvalidOutputLocation(string problem) => new(
        "Invalid output location",
        problem,
        "Choose another output folder, outside the source files and on a drive you may write to.",
        null);

    public static UserFacingError DiskNotOpened(Exception ex) => new(
        "Disk not opened",
        "The virtual disk could not be opened: " + ex.Message,
        "Check the backup file, or carve the file to list what is still readable.",
        ex.ToString());

    public static UserFacingError FilesNotListed(string volumeLabel, Exception ex) => new(
        "Files not listed",
        $"The files on volume \"{volumeLabel}\" could not be listed: " + ex.Message,
        "The volume may be damaged or its filesystem unsupported. Try another volume or carve the file.",
        ex.ToString());
}
