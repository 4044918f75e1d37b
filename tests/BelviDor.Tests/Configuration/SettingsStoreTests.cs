/*
 * Tests SettingsStore and SettingsValidator in a temporary folder given to AppPaths: defaults when
 * no file exists, save-and-load round trips, refusal of each invalid value before anything is
 * written, falling back to defaults for broken files, and a null section replaced by its default.
 * Each test owns a TempFolder that its using statement disposes.
 */
using BelviDor.Configuration;
using BelviDor.Core.Logging;
using BelviDor.Tests.Vbk;
using Xunit;

namespace BelviDor.Tests.Configuration;

public class SettingsStoreTests
{
    [Fact]
    public void Defaults_validate_and_a_saved_file_loads_back()
    {
        using var tmp = new TempFolder();
        // Rooting AppPaths in the temp folder keeps the settings file, workspace and temp
        // directories inside it.
        var paths = new AppPaths(tmp.Path);
        var store = new SettingsStore(paths);
        // Load with no file returns defaults, whose logging level is Info.
        Assert.Equal(LogLevel.Info, store.Load().Logging.Level); // no file yet: defaults

        var settings = AppSettings.CreateDefault(paths);
        Assert.Empty(SettingsValidator.Validate(settings));
        Assert.StartsWith(tmp.Path, settings.Recovery.WorkspaceDirectory);
        settings.Performance.MaxWorkerThreads = 5;
        settings.Logging.Level = LogLevel.Warning;
        settings.Recovery.DefaultScanMode = ScanMode.AdvancedAnalysis;
        store.Save(settings);
        // Saved again with 6; loading 6 below proves the second save replaced the first.
        settings.Performance.MaxWorkerThreads = 6;
        store.Save(settings); // the second save replaces the file

        // The enum is stored by name, not number.
        Assert.Contains("\"Warning\"", File.ReadAllText(paths.SettingsFile));
        var loaded = store.Load();
        Assert.Null(store.LoadProblem);
        Assert.Equal((6, LogLevel.Warning, ScanMode.AdvancedAnalysis),
            (loaded.Performance.MaxWorkerThreads, loaded.Logging.Level, loaded.Recovery.DefaultScanMode));
        // Creates the workspace and temp directories the loaded settings point to.
        SettingsStore.EnsureFolders(loaded);
        Assert.True(Directory.Exists(paths.Workspace) && Directory.Exists(paths.Temp));
    }

    /// <summary>
    /// One label for each field broken in the theory below.
    /// </summary>
    public static TheoryData<string> BadValues => new() { "relative", "threads", "buffer", "http", "userinfo", "renew", "language" };

    [Theory]
    [MemberData(nameof(BadValues))]
    public void Validation_reports_each_bad_value_and_save_refuses_it(string bad)
    {
        using var tmp = new TempFolder();
        var paths = new AppPaths(tmp.Path);
        var s = AppSettings.CreateDefault(paths);
        // Each case breaks one field: a relative path, one thread over the limit, a 63 KiB buffer,
        // a plain http URL, credentials in a URL, a blank renew URL, an empty language.
        switch (bad)
        {
            case "relative": s.Recovery.TemporaryDirectory = "temp"; break;
            case "threads": s.Performance.MaxWorkerThreads = SettingsValidator.MaxThreadsLimit + 1; break;
            case "buffer": s.Performance.IoBufferKiB = 63; break;
            case "http": s.Updates.UpdateUrl = "http://example.com/a.json"; break;
            case "userinfo": s.License.ActivationUrl = "https://user:pw@example.com/"; break;
            case "renew": s.License.RenewUrl = " "; break;
            case "language": s.General.Language = ""; break;
        }
        // A single broken field gives exactly one problem.
        Assert.Single(SettingsValidator.Validate(s));
        Assert.Throws<ArgumentException>(() => new SettingsStore(paths).Save(s));
        // Save throws before any file is created.
        Assert.False(File.Exists(paths.SettingsFile));
    }

    /// <summary>
    /// Unparsable text and a JSON null are set aside as settings.json.invalid-*; a parsed file with
    /// 0 threads also falls back to defaults but is not set aside.
    /// </summary>
    [Theory]
    [InlineData("{ not json", true)]
    [InlineData("null", true)]
    [InlineData("{\"Performance\":{\"MaxWorkerThreads\":0}}", false)]
    public void A_broken_file_falls_back_to_defaults(string content, bool keptAside)
    {
        using var tmp = new TempFolder();
        var paths = new AppPaths(tmp.Path);
        File.WriteAllText(paths.SettingsFile, content);
        var store = new SettingsStore(paths);

        var loaded = store.Load();
        Assert.NotNull(store.LoadProblem);
        Assert.Equal(AppSettings.CreateDefault(paths).Performance, loaded.Performance);
        Assert.Equal(keptAside, Directory.GetFiles(tmp.Path, "settings.json.invalid-*").Length == 1);
    }

    [Fact]
    public void A_null_section_takes_the_default_section()
    {
        using var tmp = new TempFolder();
        var paths = new AppPaths(tmp.Path);
        var saved = AppSettings.CreateDefault(paths);
        saved.Performance.MaxWorkerThreads = 3;
        saved.Logging.Level = LogLevel.Error;
        var store = new SettingsStore(paths);
        store.Save(saved);
        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(paths.SettingsFile))!;
        // Drops the Logging section while the saved Performance values stay in the file.
        json["Logging"] = null;
        File.WriteAllText(paths.SettingsFile, json.ToJsonString());

        var loaded = store.Load();
        Assert.Null(store.LoadProblem);
        // Performance keeps its saved 3, Logging returns to the default Info, and this is not
        // reported as a problem.
        Assert.Equal((3, LogLevel.Info), (loaded.Performance.MaxWorkerThreads, loaded.Logging.Level));
    }
}
