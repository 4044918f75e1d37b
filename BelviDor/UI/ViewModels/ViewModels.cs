/*
 * Holds the services and state shared by every view, and provides the dashboard and scanner view
 * models that read from them. AppServices is built first: it evaluates the license, creates the
 * session, and hands itself to JobsCenter. View models then take it as their only dependency. The
 * dashboard listens to Session.PropertyChanged and turns the selected backup and current job into
 * display strings. Feature and size gating in Require and RequireSize logs each denial and shows
 * an info dialog. Tree nodes and file rows offer a Check method that sets the checkbox without
 * firing the change callback, for bulk or propagated updates.
 */
extern alias BelromexEngine;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using BelviDor.Configuration;
using BelviDor.Core.Errors;
using BelviDor.Core.Jobs;
using BelviDor.Core.Logging;
using BelviDor.License;
using BelviDor.Logging;
using BelviDor.Reports;
using BelviDor.Updates;
using BelviDor.Utilities;
using BelromexEngine::Belromex.Recovery;

namespace BelviDor.UI.ViewModels;

// ======================================================================
// Uygulama durumu
// ======================================================================

/// <summary>Tüm görünümler arasında paylaşılan servisler ve durum.</summary>
public sealed class AppServices
{
    /// <summary>
    /// Assignment order matters. The license is evaluated before anything else, and Jobs is created
    /// last with this, so every other property is already assigned when JobsCenter receives the
    /// instance.
    /// </summary>
    public AppServices(
        AppPaths paths,
        SettingsStore store,
        AppSettings settings,
        FileLogManager log,
        IUiServices ui,
        Func<string, IUpdateService> updateServiceFactory,
        Action<Action>? dispatch = null,
        LicenseManager? license = null,
        Func<string, ILicenseService>? licenseServiceFactory = null)
    {
        License               = license ?? new LicenseManager(new LicenseStore(paths.LicenseFolder));
        // The default factory builds a new HttpClient with a 30-second timeout on every call. The
        // caller passes the activation URL as b.
        LicenseServiceFactory = licenseServiceFactory ?? (b => new HttpsLicenseService(
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) }, b));
        LicenseStatus         = License.Evaluate();
        // Evaluation also publishes the product name into the static ReportContext, so reports
        // reflect the license edition from startup on.
        ReportContext.LicenseEdition = LicenseStatus.ProductName;
        Paths            = paths;
        Store            = store;
        Settings         = settings;
        Log              = log;
        Ui               = ui;
        UpdateServiceFactory = updateServiceFactory;
        // Varsayılan dağıtıcı: çağıran üzerinde senkron çalıştır.
        Dispatch = dispatch ?? (a => a());
        Session  = new SessionState();
        Jobs     = new JobsCenter(this);
    }

    /// <summary>Geri çağırmaları UI iş parçacığına taşır.</summary>
    public Action<Action> Dispatch { get; }

    public JobsCenter Jobs { get; }

    public AppPaths Paths { get; }
    public SettingsStore Store { get; }
    /// <summary>
    /// Settings can be replaced. LicenseService reads Settings.License.ActivationUrl on every
    /// access, so a new settings object changes the URL used by later license calls.
    /// </summary>
    public AppSettings Settings { get; set; }
    public FileLogManager Log { get; }
    public IUiServices Ui { get; }
    public Func<string, IUpdateService> UpdateServiceFactory { get; }
    public SessionState Session { get; }

    /// <summary>Lisans yöneticisi. Değişince <see cref="LicenseChanged"/> tetiklenir.</summary>
    public LicenseManager License { get; }

    /// <summary>URL'e göre lisans servisi üretici (test ve özel URL için).</summary>
    public Func<string, ILicenseService> LicenseServiceFactory { get; }

    /// <summary>Yapılandırılmış URL ile lisans servisi.</summary>
    public ILicenseService LicenseService => LicenseServiceFactory(Settings.License.ActivationUrl);

    /// <summary>Son lisans sonucu.</summary>
    public LicenseStatus LicenseStatus { get; private set; }

    /// <summary>
    /// Raised only from RefreshLicense, after LicenseStatus and ReportContext have both been
    /// updated.
    /// </summary>
    public event Action? LicenseChanged;

    /// <summary>Durumu anahtar dosyadan yeniden hesaplar (anahtar ekle/kaldır sonrası).</summary>
    public void RefreshLicense()
    {
        LicenseStatus = License.Evaluate();
        ReportContext.LicenseEdition = LicenseStatus.ProductName;
        // Subscribers run on whatever thread calls RefreshLicense. RevalidateLicenseAsync routes
        // it through Dispatch for that reason.
        LicenseChanged?.Invoke();
    }

    /// <summary>
    /// Çevrimiçi doğrulama sonucu geçersizse anahtarı siler ve hata döndürür
    /// (null: geçerli veya doğrulanamıyor).
    /// </summary>
    public async Task<string?> RevalidateLicenseAsync(CancellationToken ct = default)
    {
        // Unlicensed installs and installs without a purchase code return null without any network
        // call.
        if (!LicenseStatus.IsLicensed || License.PurchaseCode is null)
            return null;

        // ConfigureAwait(false) lets the rest of this method run off the UI thread. Only
        // OnlineCheck.Invalid revokes the key; every other result, including an unreachable
        // server, returns null.
        OnlineCheck r = await LicenseService.ValidateAsync(License.PurchaseCode, License.MachineId, ct).ConfigureAwait(false);
        if (r != OnlineCheck.Invalid)
            return null;

        // The key is removed before the refresh, so the Evaluate inside RefreshLicense no longer
        // sees it and reports the unlicensed state.
        License.RemoveKey();
        string message = StudioStrings.LicenseRevokedByServer;
        Log.Write(LogChannel.System, LogLevel.Warning, message);
        // RefreshLicense goes through Dispatch because LicenseChanged handlers may touch UI-bound
        // state.
        Dispatch(RefreshLicense);
        return message;
    }

    /// <summary>
    /// Özellik lisansta yoksa uyarı gösterip false döndürür (gating noktası).
    /// </summary>
    public bool Require(Feature feature)
    {
        (bool allowed, string reason) = License.Check(feature);
        if (allowed)
            return true;

        // Denials are logged at Info level with the feature and reason, because they are expected
        // user outcomes rather than errors.
        Log.Write(LogChannel.System, LogLevel.Info, $"License denied {feature}: {reason}");
        Ui.ShowInfo(StudioStrings.LicenseTitleRequired, reason + Environment.NewLine + Environment.NewLine + StudioStrings.LicenseActivationHint);
        return false;
    }

    /// <summary>Boyut sınırı aşılırsa uyarı gösterip false döndürür.</summary>
    public bool RequireSize(long bytes)
    {
        (bool allowed, string reason) = License.CheckSize(bytes);
        if (allowed)
            return true;

        // N0 formats the byte count with group separators and no decimals. For example, 5368709120
        // becomes "5,368,709,120" in an invariant-style culture.
        Log.Write(LogChannel.System, LogLevel.Info, $"License size denied {bytes:N0} bytes: {reason}");
        Ui.ShowInfo(StudioStrings.LicenseSizeTitleRequired,
            reason + Environment.NewLine + Environment.NewLine +
            StudioStrings.LicenseSizeActivationHint + Environment.NewLine + StudioStrings.LicenseSizeOndemandHint);
        return false;
    }

    public void Report(UserFacingError error)
    {
        // Technical details are appended after " | " only when present, so the log line carries
        // them but the dialog receives the error object as is.
        Log.Write(LogChannel.System, LogLevel.Error,
            $"{error.Message}{(error.TechnicalDetails is null ? string.Empty : " | " + error.TechnicalDetails)}");
        Ui.ShowError(error);
    }
}

/// <summary>Gösterge panosundaki tek sistem/ortam denetimi.</summary>
public sealed record StatusCheck(string Name, CheckState State, string Detail);

// ======================================================================
// 1) Gösterge Paneli
// ======================================================================

public sealed class DashboardViewModel : ObservableObject
{
    private readonly AppServices _app;

    public DashboardViewModel(AppServices app)
    {
        _app = app;
        // Any session change re-raises every listed name, whichever property actually changed. A
        // new session-backed property must be added to this array or the view will not refresh it.
        _app.Session.PropertyChanged += (_, _) =>
        {
            foreach (string name in new[]
                     {
                         nameof(HasBackup), nameof(SelectedVbk), nameof(FileSize), nameof(BackupType),
                         nameof(BackupDate), nameof(VmCount), nameof(VirtualDiskCount), nameof(RecoverableData),
                         nameof(CorruptedData), nameof(RecoveryStatus), nameof(HasJob), nameof(CurrentJob),
                         nameof(RecoveryProgress), nameof(RecentJobs)
                     })
            {
                OnPropertyChanged(name);
            }
        };
        RefreshCommand = new RelayCommand(RunChecks);
        // Running the checks in the constructor fills SystemStatus before the view first binds to
        // it.
        RunChecks();
    }

    public string Title => StudioStrings.DashboardTitle;

    public RelayCommand RefreshCommand { get; }

    public ObservableCollection<StatusCheck> SystemStatus { get; } = new();
    public ObservableCollection<JobSummary> RecentJobs => _app.Session.RecentJobs;

    // Seçili yedek
    public const string NoBackup = "No backup selected";
    public const string NotAvailable = "—";
    private BackupSummary? Backup => _app.Session.Backup;
    public const string NotScanned = "Not scanned yet";
    public bool HasBackup => Backup is not null;
    public string SelectedVbk => Backup?.Path ?? StudioStrings.BackupNoneSelected;
    public string FileSize => Backup is null ? NotAvailable : ByteSize.Format(Backup.FileSize);
    public string BackupType => Backup?.BackupType ?? NotAvailable;
    public string BackupDate => Backup?.BackupDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? NotAvailable;
    public string VmCount => Backup?.VmCount?.ToString() ?? NotAvailable;
    public string VirtualDiskCount => Backup?.VirtualDiskCount?.ToString() ?? NotAvailable;
    /// <summary>
    /// There are three outcomes: no backup gives the dash, a backup whose RecoverableBytes is null
    /// gives the not-scanned text, and otherwise the byte count is formatted. CorruptedData follows
    /// the same pattern.
    /// </summary>
    public string RecoverableData => Backup is null ? NotAvailable : Backup.RecoverableBytes is { } r ? ByteSize.Format(r) : StudioStrings.BackupNotScanned;
    public string CorruptedData => Backup is null ? NotAvailable : Backup.CorruptedBytes is { } c ? ByteSize.Format(c) : StudioStrings.BackupNotScanned;
    public string RecoveryStatus => Backup?.RecoveryStatus ?? NotAvailable;

    // Geçerli iş
    private JobSummary? Job => _app.Session.CurrentJob;
    public bool HasJob => Job is not null;
    public string CurrentJob => Job is null ? NotAvailable : $"{Job.Operation} — {Job.Status.Display()}";
    /// <summary>
    /// Reports 0 when no job is running, so a bound progress bar stays empty instead of receiving
    /// null.
    /// </summary>
    public double RecoveryProgress => Job?.Progress ?? 0;

    /// <summary>Yeniden hesapla: Ortam/Sistem kontrollerini tazeler.</summary>
    public void RunChecks()
    {
        // Clearing first keeps repeated Refresh calls from duplicating rows.
        SystemStatus.Clear();
        AppSettings s = _app.Settings;

        SystemStatus.Add(WriteCheck("Working directory", s.Recovery.WorkspaceDirectory));
        SystemStatus.Add(WriteCheck("Temp directory", s.Recovery.TemporaryDirectory));
        SystemStatus.Add(WriteCheck("Log directory", _app.Log.Folder));
        SystemStatus.Add(FreeSpaceCheck("Working disk free space", s.Recovery.WorkspaceDirectory));
        SystemStatus.Add(FreeSpaceCheck("Restore target free space", s.General.OutputDirectory));
        SystemStatus.Add(new StatusCheck("CPU core/thread", CheckState.Info,
            $"{Environment.ProcessorCount} logical processor(s); max workers {s.Performance.MaxWorkerThreads}"));
        SystemStatus.Add(new StatusCheck("Runtime", CheckState.Info,
            $"{RuntimeInformation.FrameworkDescription} / {RuntimeInformation.OSDescription}"));
        // This row is fixed as Ok; nothing here probes the engine.
        SystemStatus.Add(new StatusCheck("Native Recovery Engine", CheckState.Ok, "Belromex.Recovery (managed, embedded)"));
        SystemStatus.Add(new StatusCheck("Admin privileges", CheckState.Info,
            "Required for direct access to protected drives"));
    }

    /// <summary>
    /// Creates the folder if it is missing, then writes and deletes a one-byte file with a GUID
    /// name, so an existing file is never overwritten. Only the four listed exception types become
    /// a Problem row; any other exception propagates to the caller.
    /// </summary>
    private static StatusCheck WriteCheck(string name, string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            string probe = Path.Combine(folder, $".vbkstudio-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, [1]);
            File.Delete(probe);
            return new StatusCheck(name, CheckState.Ok, folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new StatusCheck(name, CheckState.Problem, $"{folder} — not writable");
        }
    }

    private static StatusCheck FreeSpaceCheck(string name, string folder)
    {
        try
        {
            // Relative paths are resolved against the current directory before the root is taken.
            // For example, "D:\Work\vbk" yields "D:\".
            string? root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return new StatusCheck(name, CheckState.Problem, $"{root} (drive not found or not accessible)");

            DriveInfo drive = new(root);
            long freeSpace = drive.AvailableFreeSpace;
            // 10 GB altı uyarı eşiği.
            CheckState state = freeSpace < 10L * 1024 * 1024 * 1024 ? CheckState.Warning : CheckState.Ok;
            string message =
                $"{ByteSize.Format(freeSpace)} free ({root}), file system {drive.DriveFormat}";

            // A non-NTFS drive is downgraded to Warning even when free space is ample, and the
            // advice is appended to the size message.
            if (!string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
            {
                state = CheckState.Warning;
                message += " - NTFS is recommended for large VHDX recovery files.";
            }

            return new StatusCheck(name, state, message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new StatusCheck(name, CheckState.Problem, "Could not be determined.");
        }
    }
}

// ======================================================================
// 2) Vbk Scanner — ağaç ve dosya satırı
// ======================================================================

public sealed class FolderNode : ObservableObject
{
    /// <summary>
    /// Expansion and check state for one folder in the scanner tree. Children hold subfolders, and
    /// FileCount feeds Label.
    /// </summary>
    private bool _isExpanded;
    private bool _isChecked;
    private readonly Action<FolderNode, bool>? _onChecked;

    public FolderNode(string name, string path, Action<FolderNode, bool>? onChecked = null)
    {
        Name = name;
        Path = path;
        _onChecked = onChecked;
    }

    public bool IsChecked
    {
        get => _isChecked;
        // The callback fires only when Set reports a real change, so assigning the same value
        // twice does not notify the owner again.
        set { if (Set(ref _isChecked, value)) _onChecked?.Invoke(this, value); }
    }

    /// <summary>Geri çağrı olmadan denetleme.</summary>
    internal void Check(bool value)
    {
        // Lets a callback update parents or children without re-entering itself. Only the
        // property-change notification is raised, and only if the value differs.
        if (_isChecked == value)
            return;
        _isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
    }

    public string Name { get; }
    public string Path { get; }
    public ObservableCollection<FolderNode> Children { get; } = new();
    public int FileCount { get; set; }
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
    /// <summary>
    /// For example, Name "Docs" with FileCount 1234 shows "Docs (1,234)", while a count of 0 shows
    /// just "Docs".
    /// </summary>
    public string Label => FileCount > 0 ? $"{Name} ({FileCount:N0})" : Name;
}

/// <summary>Dosya tablosunun tek satırı — checkbox, çekim durum etiketini taşır.</summary>
public sealed class FileRowVm : ObservableObject
{
    private bool _isChecked;
    private readonly Action<FileRowVm, bool> _changed;

    /// <summary>
    /// The changed callback is required here, unlike FolderNode, so every user toggle reaches the
    /// owner.
    /// </summary>
    public FileRowVm(RecoverableFile file, Action<FileRowVm, bool> changed)
    {
        File = file;
        _changed = changed;
    }

    public RecoverableFile File { get; }
    public string Name => File.Name;
    public string Folder => File.Directory;
    public string Size => ByteSize.Format(File.Size);
    public long Bytes => File.Size;
    /// <summary>
    /// Uses the dashboard's dash placeholder when the file has no modification time.
    /// </summary>
    public string Modified => File.Modified?.ToString("yyyy-MM-dd HH:mm:ss") ?? DashboardViewModel.NotAvailable;
    /// <summary>
    /// Deleted files wrap their quality text in the deleted-file wording; live files show the
    /// quality name alone.
    /// </summary>
    public string State => File.IsDeleted ? StudioStrings.FileDeleted(File.Quality.ToString()) : File.Quality.ToString();
    public string Note => File.Note;

    public bool IsChecked
    {
        get => _isChecked;
        set { if (Set(ref _isChecked, value)) _changed(this, value); }
    }

    /// <summary>Geri çağrı olmadan denetleme.</summary>
    internal bool Check(bool value)
    {
        // Returns true only when the state actually changed, so a caller applying bulk selection
        // can count real changes without triggering the callback.
        if (_isChecked == value)
            return false;
        _isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
        return true;
    }
}
