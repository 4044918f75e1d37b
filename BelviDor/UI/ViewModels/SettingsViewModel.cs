/*
 * Backs a sectioned settings page that edits a working copy of the application settings and writes
 * it back only on a successful save. Each section's bound properties read and write straight
 * through to that copy, so replacing it (on reset) requires raising change notifications for all
 * of them. Save validates, persists, creates folders and then publishes a clone to the shared
 * services and logger. The view model also exposes log-file browsing, export and clearing, an
 * update check and a nested license view model, all routed through the shared AppServices for
 * dialogs, logging and error reporting.
 */
using System.Collections.ObjectModel;
using BelviDor.Configuration;
using BelviDor.Core;
using BelviDor.Core.Errors;
using BelviDor.Core.Logging;
using BelviDor.Logging;
using BelviDor.Updates;

namespace BelviDor.UI.ViewModels;

/// <summary>Multi-section settings editor (edits a working copy until saved).</summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly AppServices _app;
    /// <summary>
    /// Starts as a clone of the app's settings; every section property below reads and writes this
    /// object, and nothing reaches _app.Settings until Save succeeds.
    /// </summary>
    private AppSettings _settings; // working copy

    public LicenseViewModel License { get; }

    /// <summary>
    /// Localized section titles, in display order; SelectedSection starts on the first one.
    /// </summary>
    private readonly IReadOnlyList<string> _sections =
    [
        Strings.SectionGeneral, Strings.SectionRecovery, Strings.SectionPerformance,
        Strings.SectionLogging, Strings.SectionUpdates, Strings.SectionLicense,
        Strings.SectionAbout,
    ];
    public IReadOnlyList<string> Sections => _sections;

    private string _selectedSection = Strings.SectionGeneral;
    public string SelectedSection { get => _selectedSection; set => this.Set(ref _selectedSection, value); }

    private int _selectedTab;
    public int SelectedTab { get => _selectedTab; set => this.Set(ref _selectedTab, value); }

    /// <summary>
    /// Rebuilt from scratch on every Save, so it only ever lists the problems found by the latest
    /// validation.
    /// </summary>
    public ObservableCollection<string> ValidationErrors { get; } = [];

    public string Title => Strings.SettingsTitle;

    private string _status = string.Empty;
    public string Status { get => _status; private set => this.Set(ref _status, value); }

    // General
    private readonly IReadOnlyList<string> _languages = [Strings.LanguageEnglish];
    public IReadOnlyList<string> Languages => _languages;
    public string Language { get => _settings.General.Language; set { _settings.General.Language = value; OnPropertyChanged(nameof(Language)); } }
    public string OutputDirectory { get => _settings.General.OutputDirectory; set { _settings.General.OutputDirectory = value; OnPropertyChanged(nameof(OutputDirectory)); } }
    public string WorkspaceDirectory { get => _settings.Recovery.WorkspaceDirectory; set { _settings.Recovery.WorkspaceDirectory = value; OnPropertyChanged(nameof(WorkspaceDirectory)); } }
    public string TemporaryDirectory { get => _settings.Recovery.TemporaryDirectory; set { _settings.Recovery.TemporaryDirectory = value; OnPropertyChanged(nameof(TemporaryDirectory)); } }

    // Recovery
    private readonly IReadOnlyList<ScanMode> _scanModes = Enum.GetValues<ScanMode>();
    public IReadOnlyList<ScanMode> ScanModes => _scanModes;
    public ScanMode DefaultScanMode { get => _settings.Recovery.DefaultScanMode; set { _settings.Recovery.DefaultScanMode = value; OnPropertyChanged(nameof(DefaultScanMode)); } }

    // Performance
    public int MaxWorkerThreads { get => _settings.Performance.MaxWorkerThreads; set { _settings.Performance.MaxWorkerThreads = value; OnPropertyChanged(nameof(MaxWorkerThreads)); } }
    public int IoBufferKiB { get => _settings.Performance.IoBufferKiB; set { _settings.Performance.IoBufferKiB = value; OnPropertyChanged(nameof(IoBufferKiB)); } }
    public string ProcessorInfo => Strings.ProcessorDetected + Environment.ProcessorCount + Strings.LogicalProcessorsSuffix;

    // Logging
    private readonly IReadOnlyList<LogLevel> _logLevels = Enum.GetValues<LogLevel>();
    public IReadOnlyList<LogLevel> LogLevels => _logLevels;
    public LogLevel LogLevel { get => _settings.Logging.Level; set { _settings.Logging.Level = value; OnPropertyChanged(nameof(LogLevel)); } }
    /// <summary>
    /// These two read live from the logger rather than from the working copy, so they are not
    /// affected by Reset or Save.
    /// </summary>
    public string LogFolder => _app.Log.Folder;
    public IReadOnlyList<string> LogFiles => _app.Log.LogFiles;

    private string _selectedLog = string.Empty;
    public string SelectedLog
    {
        get => _selectedLog;
        // Reloads the log text only when Set reports that the selection actually changed, so
        // reselecting the same file does no extra read.
        set { if (this.Set(ref _selectedLog, value)) { ReloadLog(); } }
    }

    private string _logText = string.Empty;
    public string LogText { get => _logText; private set => this.Set(ref _logText, value); }

    public RelayCommand OpenLogsFolder { get; }
    public RelayCommand ViewLog { get; }
    public RelayCommand ExportLogs { get; }
    public RelayCommand ClearLogs { get; }

    // Updates
    public bool AutomaticallyCheck { get => _settings.Updates.AutomaticallyCheck; set { _settings.Updates.AutomaticallyCheck = value; OnPropertyChanged(nameof(AutomaticallyCheck)); } }
    public string UpdateUrl { get => _settings.Updates.UpdateUrl; set { _settings.Updates.UpdateUrl = value; OnPropertyChanged(nameof(UpdateUrl)); } }
    public string InstalledVersion => Branding.Version;

    private string _updateStatus = string.Empty;
    public string UpdateStatus { get => _updateStatus; private set => this.Set(ref _updateStatus, value); }
    public AsyncRelayCommand CheckUpdates { get; }

    // License
    public string ActivationUrl { get => _settings.License.ActivationUrl; set { _settings.License.ActivationUrl = value; OnPropertyChanged(nameof(ActivationUrl)); } }

    // Commands
    public RelayCommand SaveCommand { get; }
    public RelayCommand ResetCommand { get; }
    public RelayCommand BrowseOutput { get; }
    public RelayCommand BrowseWorkspace { get; }
    public RelayCommand BrowseTemp { get; }

    public SettingsViewModel(AppServices app)
    {
        _app = app;
        // The working copy must exist before any bound property is read, since every settings
        // getter dereferences it.
        _settings = app.Settings.Clone();
        SaveCommand = new RelayCommand(() => Save());
        ResetCommand = new RelayCommand(ResetDefaults);
        // The current folder is read inside the lambda, so the picker opens at the value in effect
        // when the command runs, not at construction time.
        BrowseOutput = new RelayCommand(() => Browse(Strings.BrowseOutputTitle, h => OutputDirectory = h, OutputDirectory));
        BrowseWorkspace = new RelayCommand(() => Browse(Strings.BrowseWorkspaceTitle, h => WorkspaceDirectory = h, WorkspaceDirectory));
        BrowseTemp = new RelayCommand(() => Browse(Strings.BrowseTempTitle, h => TemporaryDirectory = h, TemporaryDirectory));
        OpenLogsFolder = new RelayCommand(() => _app.Ui.OpenFolder(_app.Log.Folder));
        ViewLog = new RelayCommand(ReloadLog);
        ExportLogs = new RelayCommand(ExportLogBundle);
        ClearLogs = new RelayCommand(ClearLogsSafe);
        CheckUpdates = new AsyncRelayCommand(RunUpdateCheck);
        License = new LicenseViewModel(app);
        // Fills LogText once at startup while SelectedLog is still empty.
        ReloadLog();
    }

    /// <summary>Validates the working copy, persists it, reapplies in-memory settings, and logs it.</summary>
    public bool Save()
    {
        // Order matters: errors are collected first, and any error returns false before the store
        // is touched, leaving the saved file and _app.Settings unchanged.
        ValidationErrors.Clear();
        foreach (string error in SettingsValidator.Validate(_settings))
        {
            ValidationErrors.Add(error);
        }
        if (ValidationErrors.Count > 0)
        {
            Status = Strings.SettingsHaveErrors;
            return false;
        }
        try
        {
            // Only IO and access failures are caught here; they are reported to the user and Save
            // returns false without publishing the working copy, while any other exception
            // propagates to the caller.
            _app.Store.Save(_settings);
            SettingsStore.EnsureFolders(_settings);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            _app.Report(new UserFacingError(Strings.SettingsNotSaved, Strings.SettingsSaveReadOnly, Strings.CheckSettingsFolder, x.ToString()));
            return false;
        }
        // The shared settings receive the result of Clone rather than the working object itself,
        // so the page keeps editing its own instance after saving.
        _app.Settings = _settings.Clone();
        // The logger picks up the saved level from this point on, before the confirmation entry is
        // written.
        _app.Log.MinimumLevel = _settings.Logging.Level;
        _app.Log.Info(LogChannel.System, Strings.SettingsSaved);
        Status = Strings.SettingsSaved;
        return true;
    }

    private void ResetDefaults()
    {
        if (!_app.Ui.Confirm(Strings.ConfirmResetSettings, Strings.SettingsReset))
        {
            return;
        }
        // Replaces the whole working copy; nothing is persisted until Save is run.
        _settings = AppSettings.CreateDefault(_app.Paths);
        // Because the bound getters read through _settings, each of them must raise a change
        // notification after the swap or the view would keep showing the old values.
        foreach (string p in new[]
        {
            nameof(Language), nameof(OutputDirectory), nameof(WorkspaceDirectory),
            nameof(TemporaryDirectory), nameof(DefaultScanMode), nameof(MaxWorkerThreads),
            nameof(IoBufferKiB), nameof(LogLevel), nameof(AutomaticallyCheck), nameof(UpdateUrl),
            nameof(ActivationUrl),
        })
        {
            OnPropertyChanged(p);
        }
        Status = Strings.SettingsResetDone;
    }

    private void Browse(string title, Action<string> apply, string current)
    {
        // A null or empty result, as from a cancelled dialog, leaves the field unchanged;
        // otherwise apply runs the property setter, which also raises the change notification.
        string? path = _app.Ui.PickFolder(title, current);
        if (!string.IsNullOrEmpty(path))
        {
            apply(path);
        }
    }

    private void ReloadLog() => LogText = _app.Log.ReadLog(SelectedLog, 2000000);

    private void ExportLogBundle()
    {
        // The suggested name carries the local time to the minute, e.g.
        // BelviDor-logs-20240105-1432.zip.
        string? destination = _app.Ui.PickSaveFile(Strings.ExportLogs, $"BelviDor-logs-{DateTime.Now:yyyyMMdd-HHmm}.zip", "zip");
        // A null destination means the user cancelled the save dialog, so nothing is exported and
        // the status stays as it was.
        if (destination is null)
        {
            return;
        }
        try
        {
            _app.Log.Export(destination);
            Status = Strings.LogsExported + destination;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            _app.Report(new UserFacingError(Strings.LogsExportTitle, Strings.LogsExportFailed, Strings.CheckExportPath, x.ToString()));
        }
    }

    private void ClearLogsSafe()
    {
        if (!_app.Ui.Confirm(Strings.ConfirmClearLogs, Strings.ClearLogs))
        {
            return;
        }
        // The count of removed files feeds both the log entry and the status line.
        int removed = _app.Log.Clear();
        _app.Log.Info(LogChannel.System, $"Cleared {removed} log files.");
        // LogFiles is computed from the logger, so the view must be told to re-read it after files
        // are removed.
        OnPropertyChanged(nameof(LogFiles));
        ReloadLog();
        Status = $"{removed} log files cleared.";
    }

    private async Task RunUpdateCheck()
    {
        UpdateStatus = Strings.Checking;
        // The token cancels the check after 20 seconds; the source is disposed when the method
        // returns.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        UpdateCheckResult result = await _app.UpdateServiceFactory(_settings.Updates.UpdateUrl).CheckAsync(cts.Token);
        // A non-null Problem always wins; otherwise an up-to-date message with the installed
        // version is shown, or the latest version with its release notes appended after a line
        // break only when the notes are not blank.
        UpdateStatus = result.Problem
            ?? (!result.UpdateAvailable
                ? Strings.UpToDate + result.InstalledVersion + Strings.PeriodSuffix
                : Strings.UpdateAvailable + result.Latest!.LatestVersion + Strings.UpdateAvailableSuffix +
                  (string.IsNullOrWhiteSpace(result.Latest.ReleaseNotes) ? string.Empty : Strings.NewLine + result.Latest.ReleaseNotes));
    }
}
