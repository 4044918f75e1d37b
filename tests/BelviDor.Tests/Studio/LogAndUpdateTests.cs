/*
 * Tests FileLogManager and HttpUpdateService. For the log manager it checks the level filter,
 * reading a whole log or its tail, zip export and clearing. For the update service it checks the
 * comparison against the installed Branding.Version, using a local feed server that serves the
 * repository's appcast.json. RepoRoot, FreePort and FeedServer are internal, and LicenseTests and
 * PageTests use them too.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BelviDor.Core;
using BelviDor.Core.Logging;
using BelviDor.Logging;
using BelviDor.Tests.Vbk;
using BelviDor.Updates;
using Xunit;

namespace BelviDor.Tests.Studio;

public class LogAndUpdateTests
{
    [Fact]
    public void Log_filters_reads_exports_and_clears()
    {
        using var tmp = new TempFolder();
        // At the Warning minimum the first Info line is dropped. Lowering the level to Info then
        // lets the 50 parallel lines through.
        var log = new FileLogManager(tmp.File("logs"), LogLevel.Warning);
        log.Info(LogChannel.System, "hidden info");
        log.Warn(LogChannel.Files, "disk warning");
        log.Error(LogChannel.Analysis, "analysis broke", new InvalidDataException("bad header"));
        log.MinimumLevel = LogLevel.Info;
        // Fifty concurrent writes; each must come out as one whole line, as counted below.
        Parallel.For(0, 50, i => log.Info(LogChannel.Recovery, $"line {i}"));

        string name = Assert.Single(log.LogFiles);
        // With one log file, an empty name reads the same text as reading that file by name.
        string text = log.ReadLog("", 1_000_000);
        Assert.Equal(text, log.ReadLog(name, 1_000_000));
        Assert.DoesNotContain("hidden info", text);
        Assert.Contains("[Warning] [Files] disk warning", text);
        Assert.Contains("[Error] [Analysis] analysis broke", text);
        Assert.Contains("InvalidDataException: bad header", text);
        Assert.Equal(50, text.Split('\n').Count(l => l.Contains("[Info] [Recovery] line ")));
        // The second argument caps the length, and the tail is kept, so 10 returns the last ten
        // characters.
        Assert.Equal(text[^10..], log.ReadLog(name, 10));

        log.Export(tmp.File("logs.zip"));
        using (ZipArchive zip = ZipFile.OpenRead(tmp.File("logs.zip")))
        using (var reader = new StreamReader(Assert.Single(zip.Entries, e => e.Name == name).Open()))
            Assert.Equal(text, reader.ReadToEnd());
        // Exporting into a folder that does not exist throws an IOException or a subtype of it.
        Assert.ThrowsAny<IOException>(() => log.Export(tmp.File("missing/logs.zip")));

        // Clear returns the number of log files it deleted: one here.
        Assert.Equal(1, log.Clear());
        Assert.Empty(log.LogFiles);
        Assert.Equal("", log.ReadLog("", 100));
    }

    [Fact]
    public async Task Stub_feed_offers_an_update_and_the_same_version_is_up_to_date()
    {
        string stub = File.ReadAllText(Path.Combine(RepoRoot(), "stubs", "update-feed", "appcast.json"));
        using (var server = new FeedServer(stub))
        {
            UpdateCheckResult result = await Check(server.Url);
            Assert.Null(result.Problem);
            Assert.True(result.UpdateAvailable);
            Assert.Equal("1.1.0", result.Latest!.LatestVersion);
            Assert.False(string.IsNullOrWhiteSpace(result.Latest.ReleaseNotes));
        }
        // With "1.1.0" replaced by the installed version, the feed offers nothing newer.
        using (var server = new FeedServer(stub.Replace("1.1.0", Branding.Version)))
        {
            UpdateCheckResult result = await Check(server.Url);
            Assert.Null(result.Problem);
            Assert.False(result.UpdateAvailable);
            Assert.Equal(Branding.Version, result.InstalledVersion);
        }
    }

    [Theory]
    [InlineData("unreachable", "could not be reached")]
    [InlineData("not json", "not valid JSON")]
    [InlineData("plain http elsewhere", "https")]
    public async Task Feed_failures_come_back_as_a_problem(string failure, string problem)
    {
        using var server = new FeedServer("<html>not a feed</html>");
        string url = failure switch
        {
            "unreachable" => $"http://127.0.0.1:{FreePort()}/appcast.json",
            "not json" => server.Url,
            _ => "http://updates.invalid/appcast.json",
        };
        UpdateCheckResult result = await Check(url);
        Assert.Contains(problem, result.Problem);
        Assert.False(result.UpdateAvailable);
    }

    private static async Task<UpdateCheckResult> Check(string url)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        return await new HttpUpdateService(http, url, Branding.Version).CheckAsync(CancellationToken.None);
    }

    internal static string RepoRoot()
    {
        // Walks up from the test output folder until BelviDor.sln is found, and throws once it
        // passes the filesystem root.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "BelviDor.sln")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("BelviDor.sln not found above the test folder");
        return dir.FullName;
    }

    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener stops at once, so the port is free
        // when returned, though another process could take it before it is used.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Serves one JSON text on 127.0.0.1 at a free port until disposed.</summary>
    internal sealed class FeedServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FeedServer(string body)
        {
            int port = FreePort();
            Url = $"http://127.0.0.1:{port}/appcast.json";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Answers every request with the same bytes until Dispose closes the listener. The
            // pending GetContextAsync then throws, and the loop returns.
            _ = Task.Run(async () =>
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }
}
