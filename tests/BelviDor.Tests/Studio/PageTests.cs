/*
 * Drives each studio page's view model against real AppServices rooted in a temp folder with no
 * license. Gated actions should therefore show the license-required info and queue no job. TestUi
 * answers pickers from a queue and records infos, errors and opened paths. UiThread pumps posted
 * callbacks on the test thread, so async page methods that post back can finish. xUnit builds a
 * new instance for each test, each with a minimal VBK in a backups folder, and Analyzed runs the
 * analysis that several pages read from the session. DiskVbk builds larger backups holding an NTFS
 * disk for the file-recovery test.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Belromex.Recovery;
using BelviDor.Configuration;
using BelviDor.Core;
using BelviDor.Core.Errors;
using BelviDor.Core.Jobs;
using BelviDor.Filesystem;
using BelviDor.Logging;
using BelviDor.Recovery.Scanning;
using BelviDor.Tests.Vbk;
using BelviDor.UI.ViewModels;
using BelviDor.Updates;
using Xunit;
using UiStrings = BelviDor.UI.ViewModels.Strings;

namespace BelviDor.Tests.Studio;

/// <summary>
/// One job per page, run through the page's view model as the studio runs it: the real services over
/// a temp root, unlicensed (Demo), with <see cref="TestUi"/> standing in for the dialogs.
/// </summary>
public sealed class PageTests : IDisposable
{
    /// <summary>Pickers answer from <see cref="Answers"/>; everything shown or opened is recorded.</summary>
    private sealed class TestUi : IUiServices
    {
        public Queue<string?> Answers { get; } = new();
        public bool Agree { get; set; } = true;
        public List<string> Infos { get; } = [];
        public List<UserFacingError> Errors { get; } = [];
        public List<string> Opened { get; } = [];

        /// <summary>
        /// Dequeue throws on an empty queue, so a page that opens a picker the test did not expect
        /// fails the test.
        /// </summary>
        public string? PickFolder(string title, string? initial) => Answers.Dequeue();
        public string? PickSaveFile(string title, string defaultName, string filter) => Answers.Dequeue();
        public string? PickOpenFile(string title, string filter) => Answers.Dequeue();
        public void OpenFolder(string path) => Opened.Add(path);
        public void OpenUrl(string url) => Opened.Add(url);
        public void OpenDocument(string path) => Opened.Add(path);
        public void CopyText(string text) { }
        public void ShowError(UserFacingError error) => Errors.Add(error);
        public void ShowInfo(string title, string message) => Infos.Add(title);
        /// <summary>
        /// Every confirmation returns Agree. The jobs test sets it to false to check that a
        /// declined cancel does nothing.
        /// </summary>
        public bool Confirm(string title, string message) => Agree;
    }

    /// <summary>
    /// Runs an async page method as a UI thread would: every callback posted back (progress reports,
    /// continuations) runs on this thread, one at a time, in the order posted.
    /// </summary>
    private sealed class UiThread : SynchronizationContext
    {
        /// <summary>
        /// Post can be called from any thread. The loop in Run takes the callbacks out in the order
        /// they were added.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _posted = new();

        public override void Post(SendOrPostCallback d, object? state) => _posted.Add((d, state));

        public static void Run(Func<Task> work)
        {
            var previous = Current;
            var ui = new UiThread();
            SetSynchronizationContext(ui);
            try
            {
                Task task = work();
                // When the task ends, CompleteAdding stops the loop below. The continuation runs
                // on the default scheduler, not through this context, because nothing would pump
                // it once the loop has ended.
                task.ContinueWith(_ => ui._posted.CompleteAdding(), TaskScheduler.Default);
                foreach (var (callback, state) in ui._posted.GetConsumingEnumerable())
                    callback(state);
                // Rethrows any exception from work with its own type rather than wrapped in an
                // AggregateException.
                task.GetAwaiter().GetResult();
            }
            finally
            {
                // The previous context is restored even when work throws.
                SetSynchronizationContext(previous);
            }
        }
    }

    private readonly TempFolder _tmp = new();
    private readonly TestUi _ui = new();
    private readonly AppPaths _paths;
    private readonly AppServices _app;
    private readonly string _vbk;

    public PageTests()
    {
        _paths = new AppPaths(_tmp.Path);
        var store = new SettingsStore(_paths);
        var settings = store.Load();
        // Creates the configured folders before the services use them.
        SettingsStore.EnsureFolders(settings);
        // The update service is built from a URL, so the settings page can point it at the test
        // feed.
        _app = new AppServices(_paths, store, settings, new FileLogManager(_paths.Logs, settings.Logging.Level), _ui,
            url => new HttpUpdateService(new HttpClient { Timeout = TimeSpan.FromSeconds(10) }, url, Branding.Version));
        _vbk = Path.Combine(Directory.CreateDirectory(_tmp.File("backups")).FullName, "job.vbk");
        VbkBuilder.Minimal(13).Write(_vbk);
    }

    public void Dispose()
    {
        // The job manager is disposed before the temp folder is deleted.
        _app.Jobs.Manager.Dispose();
        _tmp.Dispose();
    }

    private async Task<AnalyzeViewModel> Analyzed()
    {
        var page = new AnalyzeViewModel(_app) { SelectedPath = _vbk };
        // Run returns only after the analysis and every callback it posted have run.
        UiThread.Run(page.AnalyzeAsync);
        return page;
    }

    [Fact]
    public async Task Dashboard_refresh_rebuilds_the_checks_and_shows_the_analysed_backup()
    {
        var page = new DashboardViewModel(_app);
        Assert.Equal(StudioStrings.BackupNoneSelected, page.SelectedVbk);
        await Analyzed();
        page.RefreshCommand.Execute(null);
        // A second refresh must rebuild the checks rather than add to them: there are still nine.
        page.RefreshCommand.Execute(null);

        Assert.Equal(9, page.SystemStatus.Count);
        Assert.Equal(CheckState.Ok, page.SystemStatus.Single(c => c.Name == "Working directory").State);
        Assert.Equal((_vbk, "1", "1", StudioStrings.BackupNotScanned), (page.SelectedVbk, page.VmCount, page.VirtualDiskCount, page.RecoverableData));
    }

    [Fact]
    public async Task Analyze_then_save_the_report_as_html_and_json_but_never_beside_the_backup()
    {
        var page = await Analyzed();
        Assert.Equal((UiStrings.AnalysisDone, false, "1", "1"), (page.ProgressText, page.IsProblem, page.VmCount, page.DiskCount));
        Assert.Equal(["disk.vhdx", ".vbkMeta"], page.Files.Select(f => f.Name));

        string output = Directory.CreateDirectory(_tmp.File("out")).FullName;
        string html = Path.Combine(output, "analysis.html"), json = Path.Combine(output, "analysis.json");
        _ui.Answers.Enqueue(html);
        page.SaveHtmlCommand.Execute(null);
        _ui.Answers.Enqueue(json);
        page.SaveJsonCommand.Execute(null);
        // The third save targets the backup's own folder. It is refused with one error, and no
        // file appears there.
        _ui.Answers.Enqueue(Path.ChangeExtension(_vbk, ".html"));
        page.SaveHtmlCommand.Execute(null);

        Assert.StartsWith("<!DOCTYPE html>", File.ReadAllText(html));
        using (var doc = JsonDocument.Parse(File.ReadAllText(json)))
            Assert.Equal("Readable", doc.RootElement.GetProperty("Report").GetProperty("Outcome").GetString());
        Assert.Single(_ui.Errors);
        Assert.False(File.Exists(Path.ChangeExtension(_vbk, ".html")));
    }

    [Fact]
    public async Task Recover_runs_a_quick_scan_of_the_session_backup_and_refuses_deep_unlicensed()
    {
        await Analyzed();
        var page = new RecoverViewModel(_app);
        Assert.Equal(_vbk, page.SelectedPath);

        // Deep is gated: the only trace is the license info, and no job is queued.
        page.SelectedMode = page.Modes.Single(m => m.Kind == ScanKind.Deep);
        page.StartCommand.Execute(null);
        Assert.Equal([StudioStrings.LicenseTitleRequired], _ui.Infos);
        Assert.Empty(_app.Jobs.Manager.Jobs);

        page.SelectedMode = page.Modes.Single(m => m.Kind == ScanKind.Quick);
        page.StartCommand.Execute(null);
        await _app.Jobs.Manager.WhenIdle();
        var job = page.ActiveJob!.Job;
        Assert.Equal((JobStatus.Completed, ScanKind.Quick), (job.Status, job.Result!.Kind));
        // The quick scan's good bytes become the session backup's recoverable bytes.
        Assert.Equal(job.Result.GoodBytes, _app.Session.Backup!.RecoverableBytes);
    }

    [Fact]
    public async Task Chain_lists_the_vbm_chain_of_the_backup_folder()
    {
        await Analyzed();
        string xml = "<Root><Job name=\"Nightly\"/><BackupFile path=\"C:\\B\\Nightly2024-05-01T220000.vbk\" backuptime=\"2024-05-01T22:00:00.500000\"/></Root>";
        // The .vbm sits beside job.vbk. The file it lists does not exist, so the chain counts it
        // as missing.
        using (var gz = new GZipStream(File.Create(Path.Combine(Path.GetDirectoryName(_vbk)!, "Nightly.vbm")), CompressionLevel.Fastest))
            gz.Write(Encoding.UTF8.GetBytes(xml));
        var page = new ChainViewModel(_app);

        UiThread.Run(page.AnalyzeAsync);

        var group = Assert.Single(page.Groups);
        Assert.Equal(("Nightly", "via Nightly.vbm", 1, 1), (group.Name, group.Source, group.Files, group.Missing));
        Assert.Equal(UiResourceStore.Strings.ChainFileStatusAbsent, Assert.Single(page.Rows).Status);
        Assert.Equal("1 chain(s), 0 restore point(s) available, 1 file(s) missing, 0 damaged.", page.StatusText);
    }

    // The page's texts are hidden strings and the config files a VM lists rest on hidden file-name
    // texts (its export button stays disabled), so only the load and the licence gates are tested.
    [Fact]
    public async Task Vm_recovery_loads_the_vms_and_refuses_disk_and_config_export_unlicensed()
    {
        var page = new VmRecoveryViewModel(_app) { BackupPath = _vbk, OutputFolder = _tmp.File("vm-out") };
        await page.LoadAsync();
        Assert.Equal("disk.vhdx", Assert.Single(page.Vms).Disks.Single().Name);
        Assert.True(page.ExportDiskCommand.CanExecute(null));

        // ExportDisk returns null when the license refuses it.
        Assert.Null(page.ExportDisk());
        page.ExportConfigCommand.Execute(null);

        Assert.Equal([StudioStrings.LicenseTitleRequired, StudioStrings.LicenseTitleRequired], _ui.Infos);
        Assert.Empty(_app.Jobs.Manager.Jobs);
        Assert.False(Directory.Exists(_tmp.File("vm-out")));
    }

    [Fact]
    public async Task Jobs_pause_resume_cancel_a_running_job_and_show_log_output_and_report_of_a_finished_one()
    {
        // A finished quick scan first, so log, output and report have a completed job to show
        // later.
        var scan = _app.Jobs.StartScan(_vbk, ScanKind.Quick);
        await _app.Jobs.Manager.WhenIdle();
        using var go = new ManualResetEventSlim();
        var running = _app.Jobs.Manager.Enqueue(_vbk, "held", ctx =>
        {
            ctx.SetStatus(JobStatus.Running);
            go.Wait();
            ctx.Pause.WaitIfPaused(ctx.Token);
            ctx.Token.ThrowIfCancellationRequested();
            return new ScanResult();
        });
        // Waits up to five seconds for the worker to mark the held job Running.
        Assert.True(SpinWait.SpinUntil(() => running.Status == JobStatus.Running, 5000));
        var page = new JobsViewModel(_app) { Selected = _app.Jobs.Row(running) };

        page.PauseCommand.Execute(null);
        Assert.True(running.IsPaused);
        // Pause cannot be run again while the job is paused.
        Assert.False(page.PauseCommand.CanExecute(null));
        page.ResumeCommand.Execute(null);
        Assert.False(running.IsPaused);
        _ui.Agree = false;
        page.CancelCommand.Execute(null);
        // With Confirm answering no, cancel does not touch the token.
        Assert.False(running.Cancellation.IsCancellationRequested);
        _ui.Agree = true;
        page.CancelCommand.Execute(null);
        // go is set after the cancel, so the job passes WaitIfPaused and the token check and ends
        // Cancelled.
        go.Set();
        await _app.Jobs.Manager.WhenIdle();
        Assert.Equal(JobStatus.Cancelled, running.Status);
        Assert.False(page.ReportCommand.CanExecute(null));

        page.Selected = scan;
        page.ViewLogCommand.Execute(null);
        Assert.Contains("disk.vhdx", page.LogText);
        page.OpenOutputCommand.Execute(null);
        page.ReportCommand.Execute(null);
        // Opening the output and the report both open the scan's output folder, and the report
        // writes scan_report.html there.
        Assert.Equal([scan.Job.OutputFolder, scan.Job.OutputFolder], _ui.Opened);
        Assert.True(File.Exists(Path.Combine(scan.Job.OutputFolder, "scan_report.html")));
    }

    [Fact]
    public async Task Reports_writes_the_case_report_in_the_four_formats_but_not_beside_the_backup()
    {
        await Analyzed();
        var scan = _app.Jobs.StartScan(_vbk, ScanKind.Quick);
        await _app.Jobs.Manager.WhenIdle();
        // The backup's own folder as output: the report is refused with one error, and nothing is
        // generated.
        var page = new ReportsViewModel(_app) { OutputFolder = Path.GetDirectoryName(_vbk)! };
        Assert.True(Assert.Single(page.Jobs).IsIncluded);
        page.Case.CaseNumber = "C-7";
        await page.GenerateAsync();
        Assert.Single(_ui.Errors);
        Assert.Empty(page.GeneratedFiles);

        page.OutputFolder = _tmp.File("reports");
        await page.GenerateAsync();

        // Four formats give five files, because CSV is written as a summary and an objects file.
        Assert.Equal([".pdf", ".html", ".csv", ".csv", ".json"], page.GeneratedFiles.Select(Path.GetExtension));
        Assert.All(page.GeneratedFiles, f => Assert.True(new FileInfo(f).Length > 0));
        Assert.StartsWith("C-7-", Assert.Single(page.SavedReports).Name);
        Assert.Equal("CSV, HTML, JSON, PDF", page.SavedReports[0].Formats);
        using (var doc = JsonDocument.Parse(File.ReadAllText(page.GeneratedFiles[4])))
            Assert.Equal(scan.Job.Operation, Assert.Single(doc.RootElement.GetProperty("diagnostics").GetProperty("statistics").EnumerateArray()).GetProperty("Operation").GetString());
        page.OpenPdfCommand.Execute(null);
        Assert.Equal([page.GeneratedFiles[0]], _ui.Opened);
    }

    [Fact]
    public async Task Settings_save_refuse_reset_logs_and_update_check()
    {
        var page = new SettingsViewModel(_app) { MaxWorkerThreads = 3 };
        // A value of 3 is saved. Then 0 is refused with one validation error, and the stored
        // settings keep 3.
        Assert.True(page.Save());
        page.MaxWorkerThreads = 0;
        Assert.False(page.Save());
        Assert.Single(page.ValidationErrors);
        Assert.Equal(3, new SettingsStore(_paths).Load().Performance.MaxWorkerThreads);
        // Reset restores the page's fields to the defaults without saving, so the app settings
        // still hold 3.
        page.ResetCommand.Execute(null);
        Assert.Equal((AppSettings.CreateDefault(_paths).Performance.MaxWorkerThreads, 3),
            (page.MaxWorkerThreads, _app.Settings.Performance.MaxWorkerThreads));

        page.ViewLog.Execute(null);
        Assert.Contains(UiStrings.SettingsSaved, page.LogText);
        _ui.Answers.Enqueue(_tmp.File("logs.zip"));
        page.ExportLogs.Execute(null);
        using (var zip = ZipFile.OpenRead(_tmp.File("logs.zip")))
            Assert.Equal(page.LogFiles, zip.Entries.Select(e => e.Name));
        page.ClearLogs.Execute(null);
        // After the export there is one log file, and clearing reports that count.
        Assert.Equal("1 log files cleared.", page.Status);
        Assert.DoesNotContain(UiStrings.SettingsSaved, page.LogText);

        string feed = File.ReadAllText(Path.Combine(LogAndUpdateTests.RepoRoot(), "stubs", "update-feed", "appcast.json"));
        using var server = new LogAndUpdateTests.FeedServer(feed);
        page.UpdateUrl = server.Url;
        await page.CheckUpdates.ExecuteAsync();
        Assert.StartsWith(UiStrings.UpdateAvailable + "1.1.0" + UiStrings.UpdateAvailableSuffix, page.UpdateStatus);
    }

    [Fact]
    public void About_shows_the_demo_edition_and_opens_both_sites()
    {
        var page = new AboutViewModel(_app);
        page.OpenCompanySite.Execute(null);
        page.OpenRecoverySite.Execute(null);
        Assert.Contains("Demo", page.Version);
        Assert.Equal([Branding.CompanyWebsite, Branding.RecoveryWebsite], _ui.Opened);
    }

    /// <summary>
    /// The sample files plus one under Docs/2024, so the tree has two nested folders.
    /// </summary>
    private static readonly IReadOnlyList<DiskImages.ImageFile> DiskFiles =
        [.. DiskImages.SampleFiles, new("Docs/2024/plan.txt", Encoding.ASCII.GetBytes("Plan: restore."))];

    private string DiskVbk(string name, bool dropMetadata, int groups = 2)
    {
        var builder = new VbkBuilder { Format = 13, DropMetadata = dropMetadata, PadTo = dropMetadata ? 300L << 20 : 0 };
        // The disk spans groups of 1088 blocks, all but the first three sparse: the salvage rebuilds
        // only a disk of more than one group.
        byte[] disk = DiskImages.NtfsDisk(DiskFiles).Bytes;
        // groups times 1088 one-MiB entries; those left null are sparse. Two groups give 2176
        // entries.
        var blocks = new byte[]?[groups * 1088];
        for (int i = 0; i < disk.Length >> 20; i++)
            blocks[i] = disk[(i << 20)..((i + 1) << 20)];
        // The virtual size is the entry count shifted into bytes as a ulong: 2176 << 20 =
        // 2281701376 for two groups.
        builder.AddFile("TestVM", "disk.vhdx", (ulong)blocks.Length << 20, blocks);
        builder.AddFile("TestVM", ".vbkMeta", Encoding.UTF8.GetBytes(VbkBuilder.MinimalMeta));
        string path = Path.Combine(Directory.CreateDirectory(_tmp.File(name)).FullName, "job.vbk");
        builder.Write(path);
        return path;
    }

    [Fact]
    public async Task Browse_open_scan_preview_refuse_recover_export_and_carve_the_files_of_a_vm_disk()
    {
        string vbk = DiskVbk("full", false);
        string? navigated = null;
        // Navigate records the page key that BrowseFiles passes.
        var vms = new VmRecoveryViewModel(_app) { BackupPath = vbk, Navigate = key => navigated = key };
        await vms.LoadAsync();
        vms.BrowseFilesCommand.Execute(null);
        // BrowseFiles stores the chosen disk in the session, and FileRecoveryViewModel opens it
        // next.
        Assert.Equal(new SelectedDisk(vbk, "TestVM", "disk.vhdx"), _app.Session.SelectedDisk);
        Assert.NotNull(navigated);

        using var page = new FileRecoveryViewModel(_app);
        await page.OpenAsync();
        Assert.Equal(RecoveryFilesystem.Ntfs, Assert.Single(page.Volumes).Filesystem);
        await page.ScanAsync();
        var root = Assert.Single(page.Tree);
        var docs = Assert.Single(root.Children);
        // The root counts three files, Docs one and Docs/2024 one.
        Assert.Equal((3, "Docs", 1, "2024", 1), (root.FileCount, docs.Name, docs.FileCount, Assert.Single(docs.Children).Name, docs.Children[0].FileCount));
        Assert.StartsWith("5 файлов, 3 папок.", page.StatusText);
        Assert.Equal(["Long File Name Example.bin", "deleted.dat", "readme.txt"], page.Rows.Select(r => r.Name).Order(StringComparer.Ordinal));
        Assert.True(page.Rows.Single(r => r.Name == "deleted.dat").File.IsDeleted);
        // The filter ignores case and covers every folder: plan.txt in Docs/2024 and notes.txt now
        // show beside readme.txt.
        page.ExtensionFilter = "*.TXT";
        Assert.Equal(["notes.txt", "plan.txt", "readme.txt"], page.Rows.Select(r => r.Name).Order(StringComparer.Ordinal));
        page.ExtensionFilter = "";

        await page.LoadPreviewAsync(page.Rows.Single(r => r.Name == "readme.txt"));
        Assert.Equal("Hello from the test volume.\r\n", page.PreviewText);
        await page.LoadPreviewAsync(page.Rows.Single(r => r.Name == "Long File Name Example.bin"));
        byte[] head = DiskImages.Pattern(16, 7);
        // Hex preview lines start with a four-digit offset and two spaces, then each byte as two
        // uppercase hex digits and a space. At 16 bytes a line, 4096 bytes make 256 lines.
        Assert.StartsWith("0000  " + string.Join("", head.Select(b => $"{b:X2} ")), page.PreviewText);
        Assert.Equal(4096 / 16, page.PreviewText.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);

        // Recover is refused while unlicensed; the export behind the gate is run directly.
        page.SelectFolderCommand.Execute(null);
        page.OutputFolder = _tmp.File("out");
        page.RecoverCommand.Execute(null);
        Assert.Equal([StudioStrings.LicenseTitleRequired], _ui.Infos);
        Assert.Empty(_app.Jobs.Manager.Jobs);
        Assert.False(Directory.Exists(_tmp.File("out")));

        using (var fs = BackupFileSystem.Open(vbk, "TestVM", "disk.vhdx"))
        {
            var listing = fs.Scan(fs.Volumes.Single());
            // The export is called directly on BackupFileSystem, past the license gate, with null!
            // as its fourth argument.
            var summary = fs.Export(listing.Files, _tmp.File("out"), true, null!, CancellationToken.None);
            // Five files are written whole and two folders are skipped, so the manifest holds a
            // header plus seven rows: eight lines.
            Assert.Equal((5, 0, 2, 0), (summary.Complete, summary.Partial, summary.Skipped, summary.Failed));
            foreach (var file in DiskFiles)
                Assert.Equal(file.Content, File.ReadAllBytes(Path.Combine(_tmp.File("out"), file.Path)));
            var manifest = File.ReadAllLines(summary.ManifestPath);
            Assert.Equal(8, manifest.Length);
            Assert.Contains("Complete,deleted.dat,2500,yes,Recoverable,2500,0,deleted.dat,", manifest);
            Assert.Contains("Skipped,Docs\\2024,0,no,Intact,0,0,,A folder: only files are written.", manifest);
        }

        // Carving: the same backup with its metadata removed, read through the salvage path.
        page.CarvePath = DiskVbk("dropped", true);
        await page.CarveAsync();
        root = Assert.Single(page.Tree);
        Assert.Equal((3, 1, 1), (root.FileCount, root.Children.Single().FileCount, root.Children.Single().Children.Single().FileCount));
        Assert.Equal(["Long File Name Example.bin", "deleted.dat", "readme.txt"], page.Rows.Select(r => r.Name).Order(StringComparer.Ordinal));
        await page.LoadPreviewAsync(page.Rows.Single(r => r.Name == "readme.txt"));
        Assert.Equal("Hello from the test volume.\r\n", page.PreviewText);

        // A one-group disk is not rebuilt by the salvage (its entry has size 0): nothing is found.
        page.CarvePath = DiskVbk("one-group", true, 1);
        // With a one-group disk the carve finds no files, so Rows is empty and the status shows
        // the empty text.
        UiThread.Run(page.CarveAsync);
        Assert.Equal((0, UiStrings.Files_Empty), (page.Rows.Count, page.StatusText));
    }
}
