/*
 * Loads the VM table of a restore point on a worker thread, lists its VMs and their disks, and
 * starts disk or configuration exports as queued background jobs. Selection cascades: choosing a
 * VM selects its first disk, and choosing a disk rebuilds the format list, selects its first entry
 * and clears padding. Changing the backup path discards the loaded VMs. Each job reopens the
 * restore point from a captured path inside its own context, so the view model keeps no restore
 * point open between calls. Exports check the feature licence and the output folder first, and
 * disk exports also check the size.
 */
using BelviDor.Core.Errors;
using BelviDor.Core.Jobs;
using BelviDor.Core.Logging;
using BelviDor.Core.Results;
using BelviDor.Core.Safety;
using BelviDor.License;
using BelviDor.Recovery.Jobs;
using BelviDor.Recovery.Scanning;
using BelviDor.VM;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace BelviDor.UI.ViewModels;

/// <summary>The VM exports tab: read the embedded VM table,
/// list the VMs with their disks, export each disk as a background job with pause,
/// cancel and logs.</summary>
public sealed class VmRecoveryViewModel : ObservableObject
{
    private readonly AppServices services;
    private string backupPath = Resources.Strings.W70A2EB134BC5C577_;
    private string outputFolder;
    private VmRow? selectedVm;
    private DiskRow? selectedDisk;
    private FormatOption? selectedFormat;
    private bool padToFullDiskSize;
    private string statusText = Resources.Strings.W70A2EB134BC5C577_;
    private string chainText = Resources.Strings.W70A2EB134BC5C577_;
    /// <summary>
    /// True only while LoadAsync runs; LoadCommand's can-execute reads it, so a second load cannot
    /// start during the first.
    /// </summary>
    private bool loading;

    public VmRecoveryViewModel(AppServices app)
    {
        services = app;
        outputFolder = app.Settings.General.OutputDirectory;
        BrowseBackup = new RelayCommand(() =>
        {
            string? path = services.Ui.PickOpenFile(Resources.Strings.W70A2EB134BC5C573_, "*.vbk");
            if (path != null) BackupPath = path;
        });
        BrowseOutput = new RelayCommand(() =>
        {
            string? folder = services.Ui.PickFolder(Resources.Strings.W70A2EB134BC5C572_, OutputFolder);
            if (folder != null) OutputFolder = folder;
        });
        // Can-execute is re-evaluated only on Refresh, which is why the loading flag changes and
        // the BackupPath setter call it.
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !loading && File.Exists(BackupPath));
        ExportDiskCommand = new RelayCommand(() => { ExportDisk(); }, () => SelectedDisk is not null && SelectedFormat is not null);
        ExportConfigCommand = new RelayCommand(ExportConfig, () => SelectedVm is { Vm.ConfigFiles.Count: > 0 });
        BrowseFilesCommand = new RelayCommand(BrowseFiles, () => SelectedDisk?.Disk?.IsBrowsable == true);
        // Writes the field directly, so the BackupPath setter's clearing and refresh are skipped
        // during construction.
        if (app.Session.Backup is { } backup) backupPath = backup.Path;
    }

    public string Title => Resources.Strings.W70A2EB134BC5C570_;
    public Action<string>? Navigate { get; set; }

    /// <summary>The VMs of the chain.</summary>
    public ObservableCollection<VmRow> Vms { get; } = new ObservableCollection<VmRow>();
    /// <summary>The formats offered for the selected disk.</summary>
    public ObservableCollection<FormatOption> Formats { get; } = new ObservableCollection<FormatOption>();
    /// <summary>
    /// Set returns true only on a real change; the old VM list belongs to the previous file, so it
    /// is cleared and the selection dropped.
    /// </summary>
    public string BackupPath { get => backupPath; set { if (Set(ref backupPath, value)) { Vms.Clear(); SelectedVm = null; LoadCommand.Refresh(); } } }
    public string OutputFolder { get => outputFolder; set => Set(ref outputFolder, value); }
    public string StatusText { get => statusText; private set => Set(ref statusText, value); }
    public string ChainText { get => chainText; private set => Set(ref chainText, value); }

    public VmRow? SelectedVm
    {
        get => selectedVm;
        set
        {
            // An unchanged value returns early so the current disk selection is not reset to the
            // first disk.
            if (!Set(ref selectedVm, value)) return;
            OnPropertyChanged(nameof(Disks));
            // Assigning here runs the SelectedDisk setter, which rebuilds the formats for that
            // disk.
            SelectedDisk = value?.Disks.FirstOrDefault();
            ExportConfigCommand.Refresh();
        }
    }

    /// <summary>
    /// An empty array stands in when no VM is selected, so bindings never receive null.
    /// </summary>
    public IReadOnlyList<DiskRow> Disks => SelectedVm?.Disks ?? System.Array.Empty<DiskRow>();

    public DiskRow? SelectedDisk
    {
        get => selectedDisk;
        set
        {
            if (!Set(ref selectedDisk, value)) return;
            Formats.Clear();
            if (value is not null)
                foreach (DiskExportFormat format in DiskExporter.FormatsFor(value.Disk))
                    Formats.Add(new FormatOption(format, DiskExporter.FormatText(format)));
            // Null when the disk offers no formats, which keeps ExportDiskCommand disabled.
            SelectedFormat = Formats.FirstOrDefault();
            // Cleared so a padding choice for one disk does not carry over to the next.
            PadToFullDiskSize = false;
            OnPropertyChanged(nameof(CanPad));
            ExportDiskCommand.Refresh();
            BrowseFilesCommand.Refresh();
        }
    }

    public FormatOption? SelectedFormat
    {
        get => selectedFormat;
        set { Set(ref selectedFormat, value); ExportDiskCommand.Refresh(); }
    }

    /// <summary>
    /// Example: a full size of 100 GiB with 40 GiB stored gives true; an unknown full size, or one
    /// equal to the stored size, gives false.
    /// </summary>
    public bool CanPad => SelectedDisk?.Disk.FullDiskSize is { } full && full > SelectedDisk.Disk.StoredSize;

    public bool PadToFullDiskSize { get => padToFullDiskSize; set => Set(ref padToFullDiskSize, value); }

    public RelayCommand BrowseBackup { get; }
    public RelayCommand BrowseOutput { get; }
    public AsyncRelayCommand LoadCommand { get; }
    public RelayCommand ExportDiskCommand { get; }
    public RelayCommand ExportConfigCommand { get; }
    public RelayCommand BrowseFilesCommand { get; }

    /// <summary>Reads the restore point's embedded VM table off the dispatcher.</summary>
    public async Task LoadAsync()
    {
        // The flag is set and the command refreshed before any work, so the button greys out at
        // once.
        loading = true;
        LoadCommand.Refresh();
        Vms.Clear();
        SelectedVm = null;
        StatusText = Resources.Strings.W70A2EB134BC5C56F_;
        // Captured before the await so edits to BackupPath during the read do not change which
        // file is opened or named in errors.
        string path = BackupPath;
        try
        {
            (IReadOnlyList<VmDescription> vms, List<string> chain, List<string> notes) =
                await Task.Run(() =>
                {
                    using RestorePoint point = RestorePoint.Open(path);
                    // The restore point is opened, read and disposed entirely on the worker
                    // thread; only plain lists come back.
                    return (VmInventory.Read(point),
                        point.Paths.Select(Path.GetFileName).ToList(), point.Notes.ToList());
                }).ConfigureAwait(true);
            foreach (VmDescription vm in vms) Vms.Add(new VmRow(vm));
            SelectedVm = Vms.FirstOrDefault();
            ChainText = Resources.Strings.W70A2EB134BC5C56E_ + string.Join(Resources.Strings.W70A2EB134BC5C56D_, chain)
                        + (notes.Count > 0 ? Resources.Strings.W70A2EB134BC5C56C_ + string.Join(Resources.Strings.W70A2EB134BC5C56C_, notes) : Resources.Strings.W70A2EB134BC5C577_);
            // Example: two VMs with three and one disks give the count 2 followed by the total 4.
            StatusText = Vms.Count + Resources.Strings.W70A2EB134BC5C56B_ + Vms.Sum(static vm => vm.Disks.Count)
                         + Resources.Strings.W70A2EB134BC5C56A_;
        }
        catch (RestorePointException ex)
        {
            // Restore point errors show their own message; access errors and other failures are
            // reported through the error catalog, and only the latter are logged.
            StatusText = ex.Message;
            ChainText = Resources.Strings.W70A2EB134BC5C577_;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = Resources.Strings.W70A2EB134BC5C577_;
            services.Report(ErrorCatalog.FileNotAccessible(path, ex));
        }
        catch (Exception ex)
        {
            StatusText = Resources.Strings.W70A2EB134BC5C577_;
            services.Log.Error(LogChannel.Recovery, Resources.Strings.W70A2EB134BC5C569_, ex);
            services.Report(ErrorCatalog.AnalysisFailed(ex));
        }
        finally
        {
            // Runs on success and on every caught failure, so loading can always start again.
            loading = false;
            LoadCommand.Refresh();
        }
    }

    /// <summary>True when the output folder can hold the export — it must not be the
    /// restore point folder.</summary>
    private bool OutputFolderOk(string folder)
    {
        // A null result means the folder is acceptable; any other value is the problem text shown
        // to the user.
        string? problem = PathSafety.ValidateOutputFolder(folder, [BackupPath]);
        if (problem == null) return true;
        services.Report(ErrorCatalog.InvalidOutputLocation(problem));
        return false;
    }

    /// <summary>Starts a disk export into a new folder under the output folder.</summary>
    public RecoveryJobHandle? ExportDisk()
    {
        VmRow? vm = SelectedVm;
        DiskRow? disk = SelectedDisk;
        FormatOption? format = SelectedFormat;
        // Checks run in order (selection, feature, stored size, output folder), and any failure
        // returns null without enqueuing a job.
        if (vm is null || disk is null || format is null || !services.Require(Feature.VmExports)) return null;
        if (!services.RequireSize((long)disk.Disk.StoredSize) || !OutputFolderOk(OutputFolder)) return null;
        // The export goes into a subfolder named after the sanitized VM name; the buffer size is
        // in bytes, so 1024 KiB becomes 1,048,576.
        var request = new DiskExportRequest(
            vm.Vm.FolderName, disk.Disk.FileName, format.Format,
            Path.Combine(OutputFolder, PathSafety.SanitizeFileName(vm.Name, Resources.Strings.WE2942680B3F7546D_)),
            PadToFullDiskSize,
            services.Settings.Performance.MaxWorkerThreads,
            services.Settings.Performance.IoBufferKiB * 1024);
        // Captured because the job body runs later and must not see a changed BackupPath.
        string path = BackupPath;
        RecoveryJob job = services.Jobs.Manager.Enqueue(path,
            Resources.Strings.W70A2EB134BC5C568_ + disk.Name, context =>
            {
                context.SetStatus(JobStatus.Running);
                using RestorePoint point = RestorePoint.Open(path, context.Token);
                return DiskExporter.Export(point, request,
                    new DirectProgress(context.Report), context.Pause,
                    context.Log, context.Token);
            });
        StatusText = job.Id + Resources.Strings.W70A2EB134BC5C567_ + disk.Name + Resources.Strings.W70A2EB134BC5C566_
            + format.Text + Resources.Strings.W70A2EB134BC5C565_;
        return new RecoveryJobHandle(services.Jobs.Row(job));
    }

    /// <summary>Copies every configuration file of the selected VM into an output
    /// folder.</summary>
    private void ExportConfig()
    {
        VmRow? vm = SelectedVm;
        if (vm is null || !services.Require(Feature.VmExports)) return;
        if (!OutputFolderOk(OutputFolder)) return;
        string target = Path.Combine(
            OutputFolder,
            PathSafety.SanitizeFileName(vm.Name, Resources.Strings.WE2942680B3F7546D_),
            Resources.Strings.W70A2EB134BC5C564_);
        // A snapshot of the file list is taken before queuing, so the job does not read the VM's
        // collection later.
        List<string> files = vm.Vm.ConfigFiles.ToList();
        string path = BackupPath;
        RecoveryJob job = services.Jobs.Manager.Enqueue(path,
            Resources.Strings.W70A2EB134BC5C563_, context =>
            {
                context.SetStatus(JobStatus.Running);
                using RestorePoint point = RestorePoint.Open(path, context.Token);
                // Verified starts as true and stays true only while every part is verified.
                var result = new ScanResult
                {
                    Kind = ScanKind.Recovery,
                    SourcePath = path,
                    Started = DateTime.Now,
                    Verified = true
                };
                foreach (string file in files)
                {
                    // Each configuration file is exported as is: native format, no padding, one
                    // worker, a 32 MiB buffer (33,554,432 bytes) and no progress reporter.
                    ScanResult part = DiskExporter.Export(point, new DiskExportRequest(
                            vm.Vm.FolderName, file, DiskExportFormat.Native, target,
                            false, 1, 32 * 1024 * 1024),
                        null, context.Pause, context.Log, context.Token);
                    // Parts are merged into one result, so the job reports all files together.
                    result.Disks.AddRange(part.Disks);
                    result.Artifacts.AddRange(part.Artifacts);
                    // The AND keeps Verified false once any single part was not verified.
                    result.Verified &= part.Verified;
                    foreach (string warning in part.Result.Warnings) result.Result.Warn(warning);
                    foreach (RecoveredObject item in part.Result.Objects) result.Result.Add(item);
                }
                result.Finished = DateTime.Now;
                return result;
            });
        // Row is called for the job as in ExportDisk, but its return value is discarded because
        // this command returns nothing.
        _ = services.Jobs.Row(job);
        StatusText = job.Id + Resources.Strings.W70A2EB134BC5C561_ + files.Count + Resources.Strings.W70A2EB134BC5C560_;
    }

    /// <summary>Sends the selected disk to the Files tab.</summary>
    private void BrowseFiles()
    {
        VmRow? vm = SelectedVm;
        DiskRow? disk = SelectedDisk;
        // Repeats the command's can-execute test, since the method can run without it.
        if (vm is null || disk is not { Disk.IsBrowsable: true }) return;
        // The chosen disk is stored in the shared session before navigating, so the target tab can
        // read it.
        services.Session.SelectedDisk = new SelectedDisk(BackupPath, vm.Vm.FolderName, disk.Disk.FileName);
        Navigate?.Invoke(Resources.Strings.W70A2EB134BC5C55F_);
    }

    /// <summary>Passes each progress report straight on, on the reporting thread.</summary>
    private sealed class DirectProgress : IProgress<ScanProgress>
    {
        private readonly Action<ScanProgress> report;

        public DirectProgress(Action<ScanProgress> report)
        {
            this.report = report;
        }

        /// <summary>
        /// Unlike Progress&lt;T&gt;, this calls the callback synchronously without capturing a
        /// synchronization context.
        /// </summary>
        public void Report(ScanProgress value) => report(value);
    }
}

/// <summary>Handle around recovery job rows.</summary>
public sealed record RecoveryJobHandle(JobRowViewModel Row);
