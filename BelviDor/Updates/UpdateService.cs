using System.Net.Http;
using System.Text.Json;

namespace BelviDor.Updates;

/// <summary>Checks the update feed for a newer release.</summary>
public interface IUpdateService
{
    Task<UpdateCheckResult> CheckAsync(CancellationToken ct);
}

/// <summary>The newest release the feed announces.</summary>
public sealed record UpdateInfo(string LatestVersion, string? ReleaseNotes);

/// <summary>
/// Result of an update check. <see cref="Problem"/> is set when the feed could not be read; then
/// <see cref="Latest"/> is null and no update is reported.
/// </summary>
public sealed record UpdateCheckResult(string InstalledVersion, bool UpdateAvailable, UpdateInfo? Latest, string? Problem);

/// <summary>
/// Reads the update feed, a small JSON document <c>{"version":"1.2.0","notes":"…"}</c>, from the
/// update URL and compares its version with the installed one. Only https is used; http is
/// accepted for a loopback host alone. No failure is thrown: it comes back as
/// <see cref="UpdateCheckResult.Problem"/>.
/// </summary>
public sealed class HttpUpdateService : IUpdateService
{
    private readonly HttpClient _http;
    private readonly string _url;
    private readonly string _installedVersion;

    public HttpUpdateService(HttpClient http, string url, string installedVersion)
    {
        _http = http;
        _url = url;
        _installedVersion = installedVersion;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        if (!Uri.TryCreate(_url, UriKind.Absolute, out Uri? uri)
            || !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return Failed("The update URL must be an absolute https address.");

        string body;
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(uri, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Failed($"The update server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return Failed("The update server could not be reached: " + ex.Message);
        }
        catch (OperationCanceledException)
        {
            return Failed("The update server did not answer in time.");
        }

        string? version, notes;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            version = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("version", out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
            notes = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("notes", out JsonElement n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() : null;
        }
        catch (JsonException)
        {
            return Failed("The update feed is not valid JSON.");
        }
        if (version is null || !Version.TryParse(version, out Version? latest))
            return Failed("The update feed gives no valid version.");
        if (!Version.TryParse(_installedVersion, out Version? installed))
            return Failed($"The installed version \"{_installedVersion}\" cannot be compared.");

        return new UpdateCheckResult(_installedVersion, Full(latest) > Full(installed), new UpdateInfo(version, notes), null);
    }

    /// <summary>Missing parts count as 0, so 1.2 equals 1.2.0.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private UpdateCheckResult Failed(string problem) => new(_installedVersion, false, null, problem);
}
