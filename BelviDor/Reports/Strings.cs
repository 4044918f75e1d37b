/*
 * Named texts that the analysis report prints as labels, headings and outcome names, held as
 * properties of an internal class. The product name is read from ToolName.Product so the two never
 * differ. Some members are fragments meant to be joined with other text: one takes format
 * placeholders, and others begin with a space.
 */
namespace BelviDor.Reports;

/// <summary>
/// The named texts of the analysis report. It lives in BelviDor.Reports, apart from the numbered
/// table in the Strings.Localization namespace, so the two names never collide.
/// </summary>
internal static class Strings
{
    public static string ReportType_Analysis => "Backup file analysis";
    public static string ReportHeading => "Analysis report";
    /// <summary>
    /// Reads the ToolName constant on every call, so renaming the product there changes the
    /// report's branding too.
    /// </summary>
    public static string Branding_ProductName => ToolName.Product;
    public static string Branding_My_Website => "service.example";
    /// <summary>
    /// The full disclaimer; ReportDisclaimer_short below is its one-word form for places with
    /// little room.
    /// </summary>
    public static string ReportDisclaimer => "Read-only analysis: the backup file was not changed.";
    public static string ReportDisclaimer_short => "Read-only";
    public static string ReportIndications => "Indications";
    public static string ReportNoIndicators => "No indications were raised.";
    public static string ReportSectionObjects => "Objects";
    /// <summary>
    /// Includes the leading dot, so it can be appended directly to a base file name.
    /// </summary>
    public static string Common_Extensions_Json => ".json";

    /// <summary>
    /// Labels of the case details block, one per case field.
    /// </summary>
    public static string CaseSectionCustomer => "Customer";
    public static string CaseSectionCompany => "Company";
    public static string CaseSectionCase => "Case number";
    public static string CaseSectionContact => "E-mail";
    public static string CaseSectionPhone => "Phone";
    public static string CaseSectionTechnician => "Technician";
    public static string CaseSectionNotes => "Notes";

    public static string AnalysisFileName => "File name";
    public static string AnalysisFilePath => "Path";
    public static string AnalysisFileSize => "Size";
    public static string AnalysisFileCreated => "Created";
    public static string AnalysisFileModified => "Modified";
    public static string AnalysisFileState => "Analysis";
    public static string AnalysisFileAnalyzed => "Analysed with";
    public static string AnalysisSectionJob => "Backup job";
    public static string AnalysisBackupType => "Backup type";
    public static string AnalysisJobName => "Job name";
    public static string AnalysisSourceVm => "Source VM";
    public static string AnalysisBackupStarted => "Backup started";
    public static string AnalysisJobRecorded => "Job recorded as failed";
    public static string AnalysisEncrypted => "Encrypted";
    public static string AnalysisEncrypted_Yes => "Yes";
    public static string AnalysisEncrypted_No => "No";
    public static string Analysis_None => "Unknown";
    public static string AnalysisHeader => "Format version";
    /// <summary>
    /// Begins with a space: it is appended after the format version to mark that version as
    /// assumed.
    /// </summary>
    public static string AnalysisHeaderAssumed => " (assumed)";
    public static string AnalysisBlockSize => "Block size";
    public static string AnalysisMetadataBanks => "Metadata banks";
    public static string AnalysisStoredBlocks => "Stored blocks";
    public static string AnalysisRecordedSize => "Recorded file size";
    /// <summary>
    /// Begins with a space and follows the recorded byte count: "4096" plus this note reads "4096
    /// bytes recorded, differs from the size on disk".
    /// </summary>
    public static string AnalysisRecordedSizeNote => " bytes recorded, differs from the size on disk";
    public static string AnalysisSectionSlots => "Snapshot slots";
    public static string AnalysisSlotChecksumOk => "Checksum OK";
    public static string AnalysisSlotChecksumBad => "Checksum bad";
    public static string AnalysisSectionFiles => "Files";
    public static string AnalysisChangeSetNote => "Change set: holds only the blocks changed since the previous point";
    /// <summary>
    /// A composite format string: {0} fills the value after "points at" and {1} the value after
    /// "holds". string.Format must be given at least two arguments, or it throws a FormatException.
    /// </summary>
    public static string AnalysisFileShortNote => "The disk descriptor points at {0}, but this file holds {1}";

    /// <summary>
    /// Display names of the analysis outcomes; the two clean outcomes both begin with "Readable"
    /// and differ only in the words that follow.
    /// </summary>
    public static string Analysis_Outcome_CleanBackup => "Readable";
    public static string Analysis_Outcome_CleanWithIgnoredStrays => "Readable after repairs";
    public static string Analysis_Outcome_Inconclusive => "Uninterpretable";
    public static string Analysis_Outcome_TruncatedCapture => "Truncated";
    public static string Analysis_Outcome_NotVeeamBackup => "Not a recognised backup file";
    public static string Analysis_Outcome_CapturedBeforeReady => "Never written";
    public static string Analysis_Outcome_NoBackupFound => "No backup found";

    /// <summary>
    /// Display names of the object statuses.
    /// </summary>
    public static string AnalysisObjectStatus_Ok => "OK";
    public static string AnalysisObjectStatus_Partial => "Partial";
    public static string AnalysisObjectStatus_Blocked => "Blocked";
    public static string AnalysisObjectStatus_Unsupported => "Unsupported";
    public static string AnalysisObjectStatus_Failed => "Failed";
}
