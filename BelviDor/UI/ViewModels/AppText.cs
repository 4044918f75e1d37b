using BelviDor.Reports;

namespace BelviDor.UI.ViewModels;

/// <summary>The texts of the Reports page.</summary>
public static class AppText
{
    /// <summary>Page title, also the name of the reports folder under the output folder.</summary>
    public static string ReportsTitle => "Reports";
    public static string ReportsOutputTitle => "Choose the report folder";
    public static string None => "—";
    public static string NoneText => "none";
    public static string Included => "included";
    public static string NoAnalysis => "No analysis loaded.";
    public static string Unnumbered => "(no case number)";
    public static string ClearCaseTitle => "Clear case details";
    public static string ClearCaseText => "Clear every case field?";
    public static string ReportNothing => "There is nothing to report yet: enter the case details, analyse a backup or finish a job.";
    public static string ReportsWriting => "Writing the report…";
    public static string ReportsWrittenSuffix => "file(s) written to ";
    public static string ReportNotWrittenTitle => "Report not written";
    public static string ReportNotWrittenDetail => "The report files could not be written.";
    public static string ReportNotWrittenHint => "Check the output folder and that you may write to it.";
    public static string ReportGenerationFailed => "Report generation failed.";
    public static string ReportGenerationTitle => "Report failed";
    public static string ReportGenerationDetail => "The report could not be generated.";
    public static string ReportGenerationHint => "The log has the details.";

    /// <summary>The files a case report writes: every name starts with the writer's base name.</summary>
    public static string ReportFilesPattern => CaseReportWriter.BaseName + "*";
}
