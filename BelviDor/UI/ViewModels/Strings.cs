/*
 * Texts of three pages, kept as static read-only properties and grouped by page under short marker
 * comments. Many members are fragments: a prefix or suffix that is joined with a number, path or
 * version, so their leading and trailing spaces and punctuation are part of the text. Two kinds of
 * members feed file dialogs as filter strings, and NewLine follows the platform it runs on.
 */
namespace BelviDor.UI.ViewModels;

/// <summary>
/// Texts of the Analyze, Settings and Files pages. The class lives in this namespace so that
/// <c>Strings.X</c> binds here and not to the reports' <c>Strings</c> namespace.
/// </summary>
public static class Strings
{
    // Shared
    public static string Dash => "—";
    /// <summary>
    /// Reads Environment.NewLine on each call: "\r\n" on Windows, "\n" on Unix-like systems.
    /// </summary>
    public static string NewLine => Environment.NewLine;
    /// <summary>
    /// A lone full stop for ending a sentence whose other parts come from fragments.
    /// </summary>
    public static string PeriodSuffix => ".";

    // Analyze
    public static string AnalyzeTitle => "Analyze";
    public static string NotDetermined => "not determined";
    /// <summary>
    /// Begins with a space so it can follow the format version directly.
    /// </summary>
    public static string FormatAssumed => " (assumed)";
    public static string MetadataBanksLabel => "bank metadata";
    public static string OpenBackupFile => "Open a backup file";
    /// <summary>
    /// File-dialog filter syntax: descriptions and patterns alternate, split by '|', so the number
    /// of parts must stay even. Here there are two entries: backup files first, then all files.
    /// </summary>
    public static string BackupFilter => "Backup files (*.vbk)|*.vbk|All files (*.*)|*.*";
    /// <summary>
    /// Ends with a space and is followed by the file being analysed; LogAnalysisFinished below ends
    /// with a colon and no space.
    /// </summary>
    public static string LogAnalysisStarted => "Analysis started: ";
    public static string LogAnalysisFinished => "Analysis finished:";
    public static string LogVms => "VMs";
    public static string LogDisks => "disks";
    public static string LogIndicators => "indicators";
    public static string AnalysisDone => "Analysis complete.";
    public static string AnalysisCancelled => "Analysis cancelled.";
    public static string LogAnalysisCancelled => "Analysis cancelled by the user.";
    public static string LogAnalysisFailed => "Analysis failed.";
    /// <summary>
    /// Shown in place of a full disk size when the disk is held only as a change set.
    /// </summary>
    public static string FullSizeUnknown => "change set; full disk size unknown";
    public static string StoredSize => "stored";
    public static string FullSize => "full disk";
    /// <summary>
    /// Starts with a space and a dash so it can be appended after a size line.
    /// </summary>
    public static string PartialWarning => " — only part of the disk is stored";
    public static string SaveReportTitle => "Save the analysis report";
    /// <summary>
    /// Single-entry filter strings, each one description and pattern pair for the save dialog.
    /// </summary>
    public static string FormatHtmlDesc => "HTML report (*.html)|*.html";
    public static string FormatJsonDesc => "JSON report (*.json)|*.json";
    public static string LogReportFiled => "Analysis report saved: ";
    public static string ReportSaved => "Report saved: ";
    public static string ReportFailed => "Report not saved";
    public static string ReportFailedDesc => "The analysis report could not be written.";
    public static string ReportFailedSol => "Choose a folder you may write to.";

    // Settings
    public static string SettingsTitle => "Settings";
    public static string SectionGeneral => "General";
    public static string SectionRecovery => "Recovery";
    public static string SectionPerformance => "Performance";
    public static string SectionLogging => "Logging";
    public static string SectionUpdates => "Updates";
    public static string SectionLicense => "License";
    public static string SectionAbout => "About";
    public static string LanguageEnglish => "English";
    /// <summary>
    /// Joined around the processor count: with 8 it reads "This computer has 8 logical processors."
    /// </summary>
    public static string ProcessorDetected => "This computer has ";
    public static string LogicalProcessorsSuffix => " logical processors.";
    public static string SettingsHaveErrors => "The settings have errors and were not saved.";
    public static string SettingsNotSaved => "Settings not saved";
    public static string SettingsSaveReadOnly => "The settings file could not be written.";
    public static string CheckSettingsFolder => "Check that the settings folder exists and that you may write to it.";
    public static string SettingsSaved => "Settings saved.";
    public static string ConfirmResetSettings => "Reset settings";
    public static string SettingsReset => "Restore the default settings? They are kept only when you save.";
    public static string SettingsResetDone => "Defaults restored. Save to keep them.";
    public static string BrowseOutputTitle => "Choose the output folder";
    public static string BrowseWorkspaceTitle => "Choose the working folder";
    public static string BrowseTempTitle => "Choose the temporary folder";
    public static string ExportLogs => "Export the logs";
    public static string LogsExported => "Logs exported to ";
    public static string LogsExportTitle => "Logs not exported";
    public static string LogsExportFailed => "The log archive could not be written.";
    public static string CheckExportPath => "Choose a location you may write to.";
    public static string ConfirmClearLogs => "Clear logs";
    public static string ClearLogs => "Delete all log files?";
    public static string Checking => "Checking for updates…";
    /// <summary>
    /// Ends with a comma and a space, so the current version number can follow.
    /// </summary>
    public static string UpToDate => "You have the latest version, ";
    /// <summary>
    /// Wrapped around the new version: with 2.1 it reads "Version 2.1 is available."
    /// </summary>
    public static string UpdateAvailable => "Version ";
    public static string UpdateAvailableSuffix => " is available.";

    // Files
    public static string Tab_RecoverFile => "Recover files";
    public static string Files_NoDisk => "No disk selected. Choose a disk on the VM page.";
    public static string Files_VolumesScan => "Opening the disk…";
    public static string Files_NoVolume => "No readable volume was found on the disk.";
    public static string Files_VolumesFound => "volume(s) found.";
    public static string Files_VolumeLabel => "Volume";
    public static string Files_Empty => "No files were found.";
    public static string Files_SelectionEmpty => "Nothing selected";
    public static string Files_SelectionSeparator => "·";
    /// <summary>
    /// Opens the truncation notice; the row count goes between this text and
    /// Files_ViewTruncatedSuffix, and neither part carries a space at the join.
    /// </summary>
    public static string Files_ViewTruncated => "Only the first";
    public static string Files_PreviewNone => "No file selected";
    public static string Files_PreviewBacked => "backed up:";
    public static string Files_PreviewHead => "first";
    public static string Files_PreviewUnreadable => "The file could not be read:";
    public static string ObjectKind_Volume => "Volume";
    /// <summary>
    /// Ui_Unit_Objects and Ui_RecoverFile_Objects hold the same text but are separate members, so
    /// each use can be changed on its own.
    /// </summary>
    public static string Ui_Unit_Objects => "objects";
    public static string Ui_RecoverFile_Objects => "objects";
    public static string Files_ViewTruncatedSuffix => "rows are shown; narrow the search or the filter.";
    public static string Ui_FilesScan_Listing => "Listing the files of";
    public static string Ui_FilesScan_Items => "items";
    public static string Ui_Carve_Running => "Carving";
    public static string Ui_Carve_Done => "Carving complete.";
    public static string Ui_Carve_Cancel => "Carving cancelled.";
    public static string Ui_OutputDirectory_Title => "Choose the output folder";
    public static string Ui_RecoverFile_Recover => "Recover files";
    /// <summary>
    /// Ends with a space so a name or count can follow.
    /// </summary>
    public static string Ui_RecoverFile_Recovering => "Recovering ";
}
