using System.Net.Http.Json;
using System.Text.Json;

namespace BelviDor.License;

/// <summary>
/// Online check: POST <c>{"purchaseCode","machineId"}</c> as JSON to the activation URL, which
/// answers <c>{"valid": bool}</c>. Only https is used; http is accepted for a loopback host
/// alone.
/// </summary>
public sealed class HttpsLicenseService : ILicenseService
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpsLicenseService(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl;
    }

    public async Task<OnlineCheck> ValidateAsync(string purchaseCode, string machineId, CancellationToken ct)
    {
        // The URL is checked on every call. A malformed URL, or any scheme other than https (http
        // only for a loopback host), reports Unreachable instead of throwing.
        if (!Uri.TryCreate(_baseUrl, UriKind.Absolute, out Uri? uri)
            || !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return OnlineCheck.Unreachable;

        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync(uri, new { purchaseCode, machineId }, ct).ConfigureAwait(false);
            // A non-success status reports Unreachable, never Invalid. Only a body with "valid":
            // false reports Invalid.
            if (!response.IsSuccessStatusCode)
                return OnlineCheck.Unreachable;
            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // A missing "valid" property or a non-object root throws, and the catch below turns
            // that into Unreachable. Non-boolean values also map to Unreachable.
            return doc.RootElement.GetProperty("valid").ValueKind switch
            {
                JsonValueKind.True => OnlineCheck.Valid,
                JsonValueKind.False => OnlineCheck.Invalid,
                _ => OnlineCheck.Unreachable,
            };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested &&
            ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // The filter lets a cancellation requested through ct propagate. A
            // TaskCanceledException while ct is not cancelled, such as a timeout, maps to
            // Unreachable.
            return OnlineCheck.Unreachable;
        }
    }
}
