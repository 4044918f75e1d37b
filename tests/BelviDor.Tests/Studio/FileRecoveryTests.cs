using System.Text;
using Belromex.Recovery;
using BelviDor.Configuration;
using BelviDor.Core;
using BelviDor.Core.Errors;
using BelviDor.Filesystem;
using BelviDor.Logging;
using BelviDor.Tests.Vbk;
using BelviDor.UI.ViewModels;
using BelviDor.Updates;
using Xunit;
using UiStrings = BelviDor.UI.ViewModels.Strings;

namespace BelviDor.Tests.Studio;

/// <summary>
/// The Files page as the studio reaches it: the VM page's BrowseFiles picks a disk of a VBK built here
/// (an MBR disk with one NTFS volume), then the page opens, scans, previews, is refused the export
/// while unlicensed, and carves a copy of the VBK whose metadata is gone.
/// </summary>
public sealed class FileRecoveryTests : IDisposable
{
    private sealed class TestUi : IUiServices
    {
        public List<string> Infos { get; } = [];
        public string? PickFolder(string title, string? initial) => null;
        public string? PickSaveFile(string title, string defaultName, string filter) => null;
        public string? PickOpenFile(string title, string filter) => null;
        public void OpenFolder(string path) { }
        public void OpenUrl(string url) { }
        public void OpenDocument(string path) { }
        public void CopyText(string text) { }
        public void ShowError(UserFacingError error) => Infos.Add(error.Message);
        public void ShowInfo(string title, string message) => Infos.Add(title);
        public bool Confirm(string title, string message) => false;
    }

    private readonly TempFolder _tmp = new();
    private readonly TestUi _ui = new();
    private readonly AppServices _app;

    public FileRecoveryTests()
    {
        var paths = new AppPaths(_tmp.Path);
        var store = new SettingsStore(paths);
        var settings = store.Load();
        SettingsStore.EnsureFolders(settings);
        _app = new AppServices(paths, store, settings, new FileLogManager(paths.Logs, settings.Logging.Level), _ui,
            url => new HttpUpdateService(new HttpClient(), url, Branding.Version));
    }

    public void Dispose()
    {
        _app.Jobs.Manager.Dispose();
        _tmp.Dispose();
    }

    private static readonly IReadOnlyList<DiskImages.ImageFile> Files =
        [.. DiskImages.SampleFiles, new("Docs/2024/plan.txt", Encoding.ASCII.GetBytes("Plan: restore."))];

    private string Vbk(string name, bool dropMetadata, int groups = 2)
    {
        var builder = new VbkBuilder { Format = 13, DropMetadata = dropMetadata, PadTo = dropMetadata ? 300L << 20 : 0 };
        // The disk spans groups of 1088 blocks, all but the first three sparse: the salvage rebuilds
        // only a disk of more than one group.
        byte[] disk = DiskImages.NtfsDisk(Files).Bytes;
        var blocks = new byte[]?[groups * 1088];
        for (int i = 0; i < disk.Length >> 20; i++)
            blocks[i] = disk[(i << 20)..((i + 1) << 20)];
        builder.AddFile("TestVM", "disk.vhdx", (ulong)blocks.Length << 20, blocks);
        builder.AddFile("TestVM", ".vbkMeta", Encoding.UTF8.GetBytes(VbkBuilder.MinimalMeta));
        string path = Path.Combine(Directory.CreateDirectory(_tmp.File(name)).FullName, "job.vbk");
        builder.Write(path);
        return path;
    }

    [Fact]
    public async Task Browse_open_scan_preview_refuse_recover_export_and_carve_the_files_of_a_vm_disk()
    {
        string vbk = Vbk("full", false);
        string? navigated = null;
        var vms = new VmRecoveryViewModel(_app) { BackupPath = vbk, Navigate = key => navigated = key };
        await vms.LoadAsync();
        vms.BrowseFilesCommand.Execute(null);
        Assert.Equal(new SelectedDisk(vbk, "TestVM", "disk.vhdx"), _app.Session.SelectedDisk);
        Assert.NotNull(navigated);

        using var page = new FileRecoveryViewModel(_app);
        await page.OpenAsync();
        Assert.Equal(RecoveryFilesystem.Ntfs, Assert.Single(page.Volumes).Filesystem);
        await page.ScanAsync();
        var root = Assert.Single(page.Tree);
        var docs = Assert.Single(root.Children);
        Assert.Equal((3, "Docs", 1, "2024", 1), (root.FileCount, docs.Name, docs.FileCount, Assert.Single(docs.Children).Name, docs.Children[0].FileCount));
        Assert.StartsWith("5 файлов, 3 папок.", page.StatusText);
        Assert.Equal(["Long File Name Example.bin", "deleted.dat", "readme.txt"], page.Rows.Select(r => r.Name).Order(StringComparer.Ordinal));
        Assert.True(page.Rows.Single(r => r.Name == "deleted.dat").File.IsDeleted);

        await page.LoadPreviewAsync(page.Rows.Single(r => r.Name == "readme.txt"));
        Assert.Equal("Hello from the test volume.\r\n", page.PreviewText);
        await page.LoadPreviewAsync(page.Rows.Single(r => r.Name == "Long File Name Example.bin"));
        byte[] head = DiskImages.Pattern(16, 7);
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
            var summary = fs.Export(listing.Files, _tmp.File("out"), true, null!, CancellationToken.None);
            Assert.Equal((5, 0, 2, 0), (summary.Complete, summary.Partial, summary.Skipped, summary.Failed));
            foreach (var file in Files)
                Assert.Equal(file.Content, File.ReadAllBytes(Path.Combine(_tmp.File("out"), file.Path)));
            var manifest = File.ReadAllLines(summary.ManifestPath);
            Assert.Equal(8, manifest.Length);
            Assert.Contains("Complete,deleted.dat,2500,yes,Recoverable,2500,0,deleted.dat,", manifest);
            Assert.Contains("Skipped,Docs\\2024,0,no,Intact,0,0,,A folder: only files are written.", manifest);
        }

        // Carving: the same backup with its metadata removed, read through the salvage path.
        page.CarvePath = Vbk("dropped", true);
        await page.CarveAsync();
        root = Assert.Single(page.Tree);
        Assert.Equal((3, 1, 1), (root.FileCount, root.Children.Single().FileCount, root.Children.Single().Children.Single().FileCount));
        Assert.Equal(["Long File Name Example.bin", "deleted.dat", "readme.txt"], page.Rows.Select(r => r.Name).Order(StringComparer.Ordinal));
        await page.LoadPreviewAsync(page.Rows.Single(r => r.Name == "readme.txt"));
        Assert.Equal("Hello from the test volume.\r\n", page.PreviewText);

        // A one-group disk is not rebuilt by the salvage (its entry has size 0): nothing is found.
        page.CarvePath = Vbk("one-group", true, 1);
        await page.CarveAsync();
        Assert.Equal((0, UiStrings.Files_Empty), (page.Rows.Count, page.StatusText));
    }
}
