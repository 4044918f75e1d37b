/*
 * Gathers the case details, the session's analysis and the finished jobs the user ticks into a
 * CaseReport, writes it in the chosen formats on a background task, and lists earlier report
 * folders found in the output folder. Refresh rebuilds the job list and then rescans, and changing
 * the output folder also rescans. GenerateAsync validates, writes and then records the paths that
 * the open commands use. The busy flag gates GenerateCommand, and the last-written paths gate the
 * open commands, which are re-evaluated only after a generation attempt.
 */
using System.Collections.ObjectModel;
using BelviDor.Core;
using BelviDor.Core.Errors;
using BelviDor.Core.Jobs;
using BelviDor.Core.Logging;
using BelviDor.Core.Safety;
using BelviDor.Logging;
using BelviDor.Recovery.Jobs;
using BelviDor.Reports;
using BelviDor.Utilities;
using BelviDor.Vbk.Analysis;

namespace BelviDor.UI.ViewModels;

/// <summary>An already-generated case report, found in the output folder.</summary>
public sealed record SavedReport(string Name, string Folder, DateTime Created, string Formats);

/// <summary>Builds the case report – who, what happened, what was found.</summary>
public sealed class ReportsViewModel : ObservableObject
{
    private readonly AppServices app;
    /// <summary>
    /// All four formats start ticked, so Generate is enabled from the start whenever the output
    /// folder is not blank.
    /// </summary>
    private bool includeAnalysis = true, pdf = true, html = true, csv = true, json = true, busy;
    private string outputFolder, status = AppText.None;
    /// <summary>
    /// These stay null until a generation succeeds and are cleared at the start of every attempt,
    /// so the open buttons never point at an earlier run's files.
    /// </summary>
    private string? lastFolder, lastPdf, lastHtml;

    public ReportsViewModel(AppServices app)
    {
        this.app = app;
        // The default output location is a subfolder named after the reports title, inside the
        // general output directory.
        outputFolder = Path.Combine(app.Settings.General.OutputDirectory, AppText.ReportsTitle);

        BrowseCommand     = new RelayCommand(Browse);
        // Nothing re-evaluates this condition on its own, so the busy, format and folder setters
        // each call GenerateCommand.Refresh after a real change.
        GenerateCommand   = new AsyncRelayCommand(GenerateAsync, () => !busy && Formats != ReportFormats.None && !string.IsNullOrWhiteSpace(OutputFolder));
        OpenFolderCommand = new RelayCommand(() => { if (lastFolder is not null) app.Ui.OpenFolder(lastFolder); }, () => lastFolder is not null);
        OpenPdfCommand    = new RelayCommand(() => { if (lastPdf is not null) app.Ui.OpenDocument(lastPdf); }, () => lastPdf is not null);
        OpenHtmlCommand   = new RelayCommand(() => { if (lastHtml is not null) app.Ui.OpenDocument(lastHtml); }, () => lastHtml is not null);
        ClearCaseCommand  = new RelayCommand(() => { if (app.Ui.Confirm(AppText.ClearCaseTitle, AppText.ClearCaseText)) Case.Clear(); });
        OpenSavedCommand  = new RelayCommand(o => { if (o is SavedReport report) app.Ui.OpenFolder(report.Folder); });

        // Runs at once so the job picker and the saved-report list are filled before the view
        // first binds.
        Refresh();
    }

    public string Title => AppText.ReportsTitle;
    public CaseDetails Case => app.Session.Case;
    public ObservableCollection<ReportJobOption> Jobs { get; } = [];
    public ObservableCollection<string> GeneratedFiles { get; } = [];
    public ObservableCollection<SavedReport> SavedReports { get; } = [];

    public bool HasAnalysis => app.Session.Analysis is not null;
    public bool HasJobs => Jobs.Count > 0;

    public string AnalysisText
    {
        get
        {
            var analysis = app.Session.Analysis;
            return analysis is null
                ? AppText.NoAnalysis
                : $"{analysis.FileName} · {ByteSize.Format(analysis.FileSize)} · {AnalysisReportWriter.Label(analysis.Outcome)} · {analysis.AnalyzedAt:f}";
        }
    }

    /// <summary>
    /// Reads false whenever the session has no analysis, even if the box was ticked. The stored
    /// choice comes back once an analysis exists, and Refresh raises the change notice for it.
    /// </summary>
    public bool IncludeAnalysis { get => includeAnalysis && HasAnalysis; set => Set(ref includeAnalysis, value, nameof(IncludeAnalysis)); }
    public bool Pdf   { get => pdf;   set { if (Set(ref pdf, value, nameof(Pdf)))     GenerateCommand.Refresh(); } }
    public bool Html  { get => html;  set { if (Set(ref html, value, nameof(Html)))   GenerateCommand.Refresh(); } }
    public bool Csv   { get => csv;   set { if (Set(ref csv, value, nameof(Csv)))     GenerateCommand.Refresh(); } }
    public bool Json  { get => json;  set { if (Set(ref json, value, nameof(Json)))   GenerateCommand.Refresh(); } }

    /// <summary>
    /// ORs the ticked flags together; with none ticked the result is None, which disables Generate.
    /// </summary>
    public ReportFormats Formats =>
        (Pdf ? ReportFormats.Pdf : 0) | (Html ? ReportFormats.Html : 0)
        | (Csv ? ReportFormats.Csv : 0) | (Json ? ReportFormats.Json : 0);

    public string OutputFolder
    {
        get => outputFolder;
        // A null value is stored as AppText.None. Only an actual change refreshes Generate and
        // rescans the new folder for saved reports.
        set { if (Set(ref outputFolder, value ?? AppText.None, nameof(OutputFolder))) { GenerateCommand.Refresh(); Scan(); } }
    }

    public string StatusText { get => status; private set => Set(ref status, value, nameof(StatusText)); }

    public bool IsBusy { get => busy; private set { if (Set(ref busy, value, nameof(IsBusy))) GenerateCommand.Refresh(); } }

    public RelayCommand BrowseCommand { get; }
    public AsyncRelayCommand GenerateCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand OpenPdfCommand { get; }
    public RelayCommand OpenHtmlCommand { get; }
    public RelayCommand ClearCaseCommand { get; }
    public RelayCommand OpenSavedCommand { get; }

    /// <summary>Rebuilds the job picker from the jobs that actually finished.</summary>
    public void Refresh()
    {
        var analysedPath = app.Session.Analysis?.FilePath;
        // Remembers each existing row's tick by job id, so rebuilding the list keeps the user's
        // choices for jobs that are still present.
        var keep = Jobs.ToDictionary(j => j.Id, j => j.IsIncluded);

        Jobs.Clear();
        foreach (var row in app.Jobs.Snapshot().Where(r => r.IsFinished && r.Job.Result is not null))
        {
            // A job that is new to the list is preselected when no analysis is loaded. Otherwise
            // it is preselected only if its source resolves to the same full path as the analysed
            // file, ignoring case, so a path with a ".." segment and different casing can still
            // match.
            var selected = analysedPath is null || string.Equals(Full(row.Source), Full(analysedPath), StringComparison.OrdinalIgnoreCase);
            Jobs.Add(new ReportJobOption(row, keep.TryGetValue(row.Id, out var included) ? included : selected));
        }

        // These values come from the session and the rebuilt list rather than from setters, so
        // their change notices are raised here by hand.
        foreach (var property in new[] { nameof(HasJobs), nameof(AnalysisText), nameof(HasAnalysis), nameof(IncludeAnalysis) })
            OnPropertyChanged(property);

        GenerateCommand.Refresh();
        Scan();
    }

    private static string Full(string path)
    {
        // If the path cannot be normalised it is returned unchanged, and the comparison falls back
        // to the raw string.
        try { return Path.GetFullPath(path); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    /// <summary>Everything that would go into the report.</summary>
    public CaseReport BuildReport() => new()
    {
        Case = Case.ToInfo(),
        Analysis = IncludeAnalysis ? app.Session.Analysis : null,
        Jobs = Jobs.Where(j => j.IsIncluded)
            .Select(j => j.Row.Job).Where(j => j.Result is not null)
            .Select(j => new ReportJob(j.Id, j.Operation, j.Status.Display(), j.Started, j.Finished,
                j.OutputFolder, j.Result!))
            .ToList(),
        LicenseEdition = app.LicenseStatus.ProductName,
    };

    public async Task GenerateAsync()
    {
        var report = BuildReport();
        // With nothing to report, the user gets an info message and no files or folders are
        // touched.
        if (!report.HasContent)
        {
            app.Ui.ShowInfo(AppText.ReportsTitle, AppText.ReportNothing);
            return;
        }

        // Removes surrounding spaces and then quotes, so a pasted value such as "D:\Out" with a
        // trailing space becomes D:\Out.
        var folder = OutputFolder.Trim().Trim('"');
        // Every distinct source path that the report refers to goes to the check. A non-null
        // result is the rejection, which is reported and stops generation.
        var rejected = PathSafety.ValidateOutputFolder(folder, CandidateSources(report));
        if (rejected is not null)
        {
            app.Report(ErrorCatalog.InvalidOutputLocation(rejected));
            return;
        }

        IsBusy = true;
        StatusText = AppText.ReportsWriting;
        GeneratedFiles.Clear();
        lastFolder = lastPdf = lastHtml = null;
        try
        {
            // Formats and the temporary directory are read on the calling thread before the work
            // moves to Task.Run. A blank temporary setting is passed as null.
            var formats = Formats;
            var temporary = app.Settings.Recovery.TemporaryDirectory;
            var files = await Task.Run(() => CaseReportWriter.WriteAll(report, folder, formats, string.IsNullOrWhiteSpace(temporary) ? null : temporary));

            foreach (var file in files)
                GeneratedFiles.Add(file);

            // The open-folder command targets the report's OutputLocation as it reads after
            // writing, not the text in the folder box.
            lastFolder = report.OutputLocation;
            // Takes the first written file ending in .pdf, and below .html, ignoring case; if no
            // such file exists the matching open command stays disabled.
            lastPdf = files.FirstOrDefault(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
            lastHtml = files.FirstOrDefault(f => f.EndsWith(".html", StringComparison.OrdinalIgnoreCase));

            StatusText = $"{files.Count} {AppText.ReportsWrittenSuffix}{report.OutputLocation}";
            app.Log.Info(LogChannel.System, $"Report ({formats}) written for {report.Case?.CaseNumber ?? AppText.Unnumbered} → {report.OutputLocation}"
                + $" (analysis: {(report.Analysis is null ? AppText.NoneText : AppText.Included)}, {report.Jobs.Count} job(s))");
            // Rescans so the report just written shows up among the saved reports.
            Scan();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = AppText.None;
            app.Report(new UserFacingError(AppText.ReportNotWrittenTitle, AppText.ReportNotWrittenDetail, AppText.ReportNotWrittenHint, ex.ToString()));
        }
        catch (Exception ex)
        {
            StatusText = AppText.None;
            app.Log.Error(LogChannel.System, AppText.ReportGenerationFailed, ex);
            app.Report(new UserFacingError(AppText.ReportGenerationTitle, AppText.ReportGenerationDetail, AppText.ReportGenerationHint, ex.ToString()));
        }
        finally
        {
            // Runs on every path out, clearing busy and re-evaluating the open commands, whose
            // availability depends on the last-written paths.
            IsBusy = false;
            OpenFolderCommand.Refresh();
            OpenPdfCommand.Refresh();
            OpenHtmlCommand.Refresh();
        }
    }

    private void Browse()
    {
        // A null result means the picker was cancelled, and the current folder is kept.
        var folder = app.Ui.PickFolder(AppText.ReportsOutputTitle, OutputFolder);
        if (folder is not null)
            OutputFolder = folder;
    }

    /// <summary>
    /// The source paths the report refers to, handed to the output folder
    /// check.
    /// </summary>
    private static IEnumerable<string> CandidateSources(CaseReport report) => new[] { report.SourcePath }
        .Concat(report.Jobs.Select(j => j.Result.SourcePath))
        .Where(p => !string.IsNullOrEmpty(p))
        .Select(p => p!)
        .Distinct()
        .ToList();

    /// <summary>
    /// Lists at most the 25 newest subfolders by creation time and keeps only those holding a file
    /// that matches the report pattern. Formats are the distinct extensions in upper case, sorted,
    /// for example "HTML, PDF".
    /// </summary>
    private void Scan()
    {
        SavedReports.Clear();
        try
        {
            // A missing folder leaves the list empty. An IO, access or argument error stops the
            // scan and keeps whatever was added before it.
            if (!Directory.Exists(OutputFolder)) return;
            foreach (var dir in new DirectoryInfo(OutputFolder).EnumerateDirectories().OrderByDescending(d => d.CreationTime).Take(25))
            {
                var formats = dir.EnumerateFiles(AppText.ReportFilesPattern)
                    .Select(f => f.Extension.TrimStart('.').ToUpperInvariant()).Distinct().OrderBy(f => f).ToList();
                if (formats.Count > 0)
                    SavedReports.Add(new SavedReport(dir.Name, dir.FullName, dir.CreationTime, string.Join(", ", formats)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }
}
