using System.Collections.ObjectModel;
using BelviDor.Core.Errors;
using BelviDor.Core.Logging;
using BelviDor.Core.Safety;
using BelviDor.Reports;
using BelviDor.Utilities;
using BelviDor.Vbk.Analysis;

namespace BelviDor.UI.ViewModels;

/// <summary>One row of the geometry table. All in one row, so the columns always match.</summary>
public sealed record FileRow(
    string Vm,
    string Name,
    string Role,
    string Size,
    string StoredBlocks,
    string EmptyBlocks,
    string Notes);

/// <summary>
/// The analysis window. Treats the file as nothing but bytes: it reads, it does not touch, it does not
/// change anything on the disk. When the analysis is read-only, the load cannot take the disk with it.
/// </summary>
public sealed class AnalyzeViewModel : ObservableObject
{
    private readonly AppServices _app;
    private bool _isBusy;
    private CancellationTokenSource? _cts;
    private AnalysisReport? _report;

    public AnalyzeViewModel(AppServices app)
    {
        _app = app;
        BrowseCommand = new RelayCommand(Browse, () => !IsBusy);
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(SelectedPath));
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        SaveHtmlCommand = new RelayCommand(() => SaveReport(AnalysisReportWriter.Html),
            () => Report is not null && !IsBusy);
        SaveJsonCommand = new RelayCommand(() => SaveReport(AnalysisReportWriter.Json),
            () => Report is not null && !IsBusy);
    }

    public string Title => Strings.AnalyzeTitle;

    private string _selectedPath = Strings.Dash;
    public string SelectedPath
    {
        get => _selectedPath;
        set
        {
            if (Set(ref _selectedPath, value)) AnalyzeCommand.Refresh();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value)) return;
            BrowseCommand.Refresh();
            AnalyzeCommand.Refresh();
            CancelCommand.Refresh();
            SaveHtmlCommand.Refresh();
            SaveJsonCommand.Refresh();
        }
    }

    private string _progressText = Strings.Dash;
    /// <summary>The progress of the analysis, shown in the status line.</summary>
    public string ProgressText
    {
        get => _progressText;
        private set => Set(ref _progressText, value);
    }

    public AnalysisReport? Report
    {
        get => _report;
        private set
        {
            Set(ref _report, value);
            // Every line of the summary comes out of the report, so all of them must land together.
            foreach (var p in new[] { nameof(HasReport), nameof(Outcome), nameof(IsProblem), nameof(OutcomeText),
                                      nameof(Recoverability), nameof(FileSize), nameof(BackupType), nameof(BackupDate),
                                      nameof(VmCount), nameof(DiskCount), nameof(StoredBlocks), nameof(JobName),
                                      nameof(FormatInfo) })
                OnPropertyChanged(p);
            SaveHtmlCommand.Refresh();
            SaveJsonCommand.Refresh();
        }
    }

    public bool HasReport => Report is not null;

    public string Outcome => Report is null ? Strings.Dash : AnalysisReportWriter.Label(Report.Outcome);
    /// <summary>
    /// Only Readable and ReadableWithRepairs count as usable. Every other outcome, including any
    /// added later, is treated as a problem.
    /// </summary>
    public bool IsProblem => Report is { Outcome: not (AnalysisOutcome.Readable or AnalysisOutcome.ReadableWithRepairs) };

    public string OutcomeText => Report?.OutcomeText ?? Strings.Dash;
    public string Recoverability => Report?.Recoverability ?? Strings.Dash;
    public string FileSize => Report is null ? Strings.Dash : ByteSize.Format(Report.FileSize);
    public string BackupType => Report?.BackupType ?? Strings.Dash;
    public string BackupDate => Report?.BackupDate?.ToString("yyyy-MM-dd HH:mm") ?? Strings.NotDetermined;
    /// <summary>
    /// On a problem outcome the counts are not trusted and "not determined" is shown instead of a
    /// number.
    /// </summary>
    public string VmCount => Report is null ? Strings.Dash : IsProblem ? Strings.NotDetermined : Report.VmCount.ToString();
    public string DiskCount => Report is null ? Strings.Dash : IsProblem ? Strings.NotDetermined : Report.VirtualDiskCount.ToString();
    public string StoredBlocks => Report is null ? Strings.Dash : IsProblem ? Strings.NotDetermined : Report.StoredBlocks.ToString("N0");
    public string JobName => Report?.JobName ?? Strings.NotDetermined;

    /// <summary>Block size and the number of metadata banks — what operation the load counted by.</summary>
    public string FormatInfo
    {
        get
        {
            if (Report?.FormatVersion is not { } version) return Strings.NotDetermined;
            // A null block size is formatted as zero bytes, never thrown on. The assumed marker
            // appears only when the header version was inferred.
            return $"v{version}{(Report.HeaderAssumed ? Strings.FormatAssumed : string.Empty)} · " +
                   $"{ByteSize.Format(Report.BlockSize ?? 0)} · " +
                   $"{Report.MetadataBanks}-{Strings.MetadataBanksLabel}";
        }
    }

    public ObservableCollection<Indicator> Indicators { get; } = [];
    public ObservableCollection<FileRow> Files { get; } = [];
    public ObservableCollection<SlotInfo> Slots { get; } = [];

    public RelayCommand BrowseCommand { get; }
    public AsyncRelayCommand AnalyzeCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand SaveHtmlCommand { get; }
    public RelayCommand SaveJsonCommand { get; }

    private void Browse()
    {
        var path = _app.Ui.PickOpenFile(Strings.OpenBackupFile, Strings.BackupFilter);
        if (path is not null) SelectedPath = path;
    }

    public async Task AnalyzeAsync()
    {
        // Trimming whitespace and one layer of surrounding quotes lets a path pasted with quotes
        // still pass File.Exists. An empty or dash-only path simply fails the check and is
        // reported as not accessible.
        var path = SelectedPath.Trim().Trim('"');
        if (!File.Exists(path))
        {
            _app.Report(ErrorCatalog.FileNotAccessible(path, null));
            return;
        }

        // IsBusy must be raised before the token source exists, so Cancel only becomes enabled
        // once work is about to start and Browse, Analyze and both saves are blocked for the whole
        // run.
        IsBusy = true;
        _cts = new CancellationTokenSource();
        // Progress<string> captures the current context here, so each report from the pool thread
        // updates ProgressText back on the thread that started the analysis. A report run only
        // after the analysis has finished is dropped, so that it does not replace the final text.
        var progress = new Progress<string>(p => { if (IsBusy) ProgressText = p; });
        _app.Log.Info(LogChannel.Analysis, Strings.LogAnalysisStarted + path);

        try
        {
            // The analysis is read-only: the heavy part goes on the pool, nothing is written to the disk.
            var report = await Task.Run(() => VbkAnalyzer.Analyze(path, progress, _cts.Token), _cts.Token);
            ShowReport(report);
            _app.Log.Info(LogChannel.Analysis,
                $"{Strings.LogAnalysisFinished} {report.FileName} · {report.Outcome} · " +
                $"{Strings.LogVms}: {report.VmCount} · {Strings.LogDisks}: {report.VirtualDiskCount} · {Strings.LogIndicators}: {report.Indicators.Count}");
            foreach (var r in report.Repairs)
                _app.Log.Warn(LogChannel.Analysis, "  " + r);
            ProgressText = Strings.AnalysisDone;
        }
        catch (OperationCanceledException)
        {
            ProgressText = Strings.AnalysisCancelled;
            _app.Log.Info(LogChannel.Analysis, Strings.LogAnalysisCancelled);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ProgressText = Strings.Dash;
            _app.Report(ErrorCatalog.FileNotAccessible(path, e));
        }
        catch (Exception e)
        {
            ProgressText = Strings.Dash;
            _app.Log.Error(LogChannel.Analysis, Strings.LogAnalysisFailed, e);
            _app.Report(ErrorCatalog.AnalysisFailed(e));
        }
        finally
        {
            // IsBusy is cleared before the source is disposed. Cancel's CanExecute then turns
            // false and no later click reaches a disposed source. The field is nulled so
            // CancelCommand's null check holds.
            IsBusy = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    private void ShowReport(AnalysisReport report)
    {
        // Each collection is cleared before refilling, so a second analysis never mixes rows from
        // the previous file.
        Indicators.Clear();
        foreach (var i in report.Indicators) Indicators.Add(i);

        Files.Clear();
        foreach (var vm in report.Vms)
        foreach (var f in vm.Files)
        {
            // The original size, the actual one and the remark — each variant has its own way of being estimated.
            var vmName = vm.VmName ?? vm.FolderName;
            var currentSize = ByteSize.Format((long)f.Size);
            var storedBlocks = f.StoredEntries.ToString("N0");
            var emptyBlocks = f.SparseEntries.ToString("N0");
            var notes = f.TableError
                        ?? (f.IsChangeSet
                            ? Strings.FullSizeUnknown
                            : f.FullDiskSize is { } full && full > f.Size
                                ? $"{Strings.StoredSize} {ByteSize.Format((long)f.Size)} · {Strings.FullSize} {ByteSize.Format((long)full)}{Strings.PartialWarning}"
                                : Strings.Dash);
            Files.Add(new FileRow(vmName, f.Name, f.Role, currentSize, storedBlocks, emptyBlocks, notes));
        }

        Slots.Clear();
        foreach (var s in report.Slots) Slots.Add(s);

        // Report is set only after the collections are filled, so its change notifications find
        // the tables already consistent with the new report.
        Report = report;
        _app.Session.Analysis = report;
        // IsProblem reads the Report just assigned, so the set order matters. For any outcome
        // other than valid or recoverable-with-warnings, the VM and disk counts are shared as
        // null, matching the "not determined" shown on screen.
        _app.Session.Backup = new BackupSummary(
            report.FilePath,
            report.FileSize,
            report.BackupType,
            report.BackupDate,
            IsProblem ? null : report.VmCount,
            IsProblem ? null : report.VirtualDiskCount,
            null, null,
            AnalysisReportWriter.Label(report.Outcome));
    }

    /// <summary>
    /// Exports the report. Never into the folder of the reviewed backup — the guard refuses it.
    /// </summary>
    private void SaveReport(string format)
    {
        if (Report is null) return;
        // The suggested name keeps the backup's base name and adds a minute-resolution timestamp,
        // e.g. "job-20240101-0930.html", so repeated exports in different minutes do not collide.
        var suggested = $"{Path.GetFileNameWithoutExtension(Report.FileName)}-{DateTime.Now:yyyyMMdd-HHmm}.{format}";
        var path = _app.Ui.PickSaveFile(
            Strings.SaveReportTitle,
            suggested,
            format == AnalysisReportWriter.Html ? Strings.FormatHtmlDesc : Strings.FormatJsonDesc);
        if (path is null) return;

        // The chosen folder is checked against the backup's own path before anything is written. A
        // non-null verdict means refusal and nothing is saved.
        var verdict = PathSafety.ValidateOutputFolder(Path.GetDirectoryName(path), [Report.FilePath]);
        if (verdict is not null)
        {
            _app.Report(ErrorCatalog.InvalidOutputLocation(verdict));
            return;
        }

        try
        {
            var written = AnalysisReportWriter.Save(Report, path, _app.Session.Case.ToInfo());
            _app.Log.Info(LogChannel.Analysis, Strings.LogReportFiled + written);
            ProgressText = Strings.ReportSaved + written;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _app.Report(new UserFacingError(Strings.ReportFailed, Strings.ReportFailedDesc,
                Strings.ReportFailedSol, e.ToString()));
        }
    }
}
