/*
 * Runs the scan start screen. The user picks a VBK file by browsing, or it is taken from the
 * session's open backup, and chooses one of three scan modes. Start checks that the file exists,
 * requires the DeepScan feature for any mode other than Quick, and asks the job service to start
 * the scan. The started job becomes ActiveJob so a progress panel can show it, and Navigate lets
 * the host switch to the jobs page.
 */
using System.IO;
using BelviDor.Core;
using BelviDor.Core.Errors;
using BelviDor.License;
using BelviDor.Recovery.Scanning;

namespace BelviDor.UI.ViewModels;

/// <summary>
/// A single tile of the scanning-mode selector.
/// </summary>
public sealed record ScanModeOption(ScanKind Kind, string Title, string Description);

/// <summary>
/// Scan screen: source file, mode, start.
/// </summary>
public sealed class RecoverViewModel : ObservableObject
{
    private readonly AppServices app;
    private string path = string.Empty;
    private ScanModeOption selectedMode;
    private JobRowViewModel? activeJob;

    public RecoverViewModel(AppServices app)
    {
        this.app = app;
        Modes = new[] { ScanKind.Quick, ScanKind.Deep, ScanKind.Advanced }
            .Select(k => new ScanModeOption(k, ScanKindInfo.Title(k), ScanKindInfo.Description(k)))
            .ToList();
        // The setting's integer value indexes Modes, so values 0, 1 and 2 must match Quick, Deep
        // and Advanced; e.g. 1 selects Deep, and a value outside 0–2 throws.
        selectedMode = Modes[(int)app.Settings.Recovery.DefaultScanMode];

        BrowseCommand = new RelayCommand(_ =>
        {
            string? file = app.Ui.PickOpenFile("Select VBK image", "Backup files (*.vbk)|*.vbk|All files (*.*)|*.*");
            if (file is not null)
            {
                SelectedPath = file;
            }
        });
        StartCommand = new RelayCommand(_ => Start(), _ => !string.IsNullOrWhiteSpace(SelectedPath));
        ViewJobsCommand = new RelayCommand(_ => Navigate?.Invoke(Branding.NavJobs));
        // Must run after StartCommand is assigned, because setting SelectedPath calls
        // StartCommand.Refresh.
        UseSessionBackup();
    }

    public string Title => Branding.NavRecover;
    public IReadOnlyList<ScanModeOption> Modes { get; }

    public Action<string>? Navigate { get; set; }

    public string SelectedPath
    {
        get => path;
        set
        {
            if (Set(ref path, value))
            {
                StartCommand.Refresh();
            }
        }
    }

    public ScanModeOption SelectedMode
    {
        get => selectedMode;
        // A null selection falls back to the first mode, Quick.
        set => Set(ref selectedMode, value ?? Modes[0]);
    }

    /// <summary>
    /// The job just started — the progress panel appears under the start button.
    /// </summary>
    public JobRowViewModel? ActiveJob
    {
        get => activeJob;
        private set
        {
            Set(ref activeJob, value);
            // HasActiveJob is derived from ActiveJob, so its change is announced separately, even
            // when the job did not change.
            OnPropertyChanged(nameof(HasActiveJob));
        }
    }

    public bool HasActiveJob => ActiveJob is not null;

    public string ThreadsInfo => $"Worker threads: {app.Settings.Performance.MaxWorkerThreads}";

    /// <summary>
    /// Takes the backup opened on the Source page, if nothing is in the field yet.
    /// </summary>
    public void UseSessionBackup()
    {
        // Fills only an empty field, so a path the user already chose is never replaced.
        if (string.IsNullOrWhiteSpace(SelectedPath) && app.Session.Backup is { } backup)
        {
            SelectedPath = backup.Path;
        }
    }

    public RelayCommand BrowseCommand { get; }
    public RelayCommand StartCommand { get; }
    public RelayCommand ViewJobsCommand { get; }

    public void Start()
    {
        // Strips surrounding whitespace and then quotes, e.g. `  "backup.vbk" ` becomes
        // backup.vbk.
        string path = SelectedPath.Trim().Trim('"');
        if (!File.Exists(path))
        {
            app.Report(ErrorCatalog.FileNotAccessible(path));
            return;
        }
        // Every mode except Quick needs the DeepScan feature; Require returning false
        // aborts without starting a job.
        if (SelectedMode.Kind != ScanKind.Quick && !app.Require(Feature.DeepScan))
        {
            return;
        }
        // Only I/O and access errors become a user-facing error; any other exception propagates.
        try
        {
            ActiveJob = app.Jobs.StartScan(path, SelectedMode.Kind);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            app.Report(new UserFacingError("Scan did not start", "The work folder or backup file could not be accessed.", null, ex.ToString()));
        }
    }
}
