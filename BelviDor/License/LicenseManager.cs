using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelviDor.License;

/// <summary>
/// Reads the licence key from the <see cref="LicenseStore"/> and answers the feature and size
/// gates. Every call reads the key file again, so adding or removing a key takes effect at once.
/// </summary>
/// <remarks>
/// Key file: <c>{"payload":{purchaseCode, product, features[], maxBytes?, expires?, machineId?},
/// "signature":"&lt;base64&gt;"}</c>. The signature is ECDSA P-256 / SHA-256 (IEEE P1363) over the
/// UTF-8 bytes of the payload's JSON text exactly as it stands in the file. Only a key whose
/// signature verifies against <see cref="PublicKey"/>, that has not expired and that is not bound
/// to another machine counts; anything else is the unlicensed Demo edition.
/// </remarks>
public sealed class LicenseManager
{
    /// <summary>Edition name without a valid key (also the ReportContext default).</summary>
    private const string DemoEdition = "Demo";

    /// <summary>
    /// Public key (SubjectPublicKeyInfo, DER, base64) of the issuer. Its private key is not kept
    /// anywhere in this project.
    /// </summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfUKFw55iYVrqR390DjH2s5MWGs2+D2wUM3i3nX2ZUx2ltC9Vut3hhMShPcktzQQzsoM/0qSpllWVmmz0SESTTQ==";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly LicenseStore _store;

    public LicenseManager(LicenseStore store) => _store = store;

    /// <summary>Stable id of this machine: a hash of /etc/machine-id, or of the machine name.</summary>
    public string MachineId { get; } = ComputeMachineId();

    /// <summary>Purchase code of the valid key, or null without one.</summary>
    public string? PurchaseCode => Load().Key?.PurchaseCode;

    public LicenseStatus Evaluate()
    {
        (LicenseKey? key, string state) = Load();
        return key is null
            ? new LicenseStatus(DemoEdition, state, false)
            : new LicenseStatus(key.Product, state, true);
    }

    public void RemoveKey() => _store.Delete();

    public (bool allowed, string reason) Check(Feature feature)
    {
        (LicenseKey? key, string state) = Load();
        if (key is null)
            return (false, $"{feature} is not available in the {DemoEdition} edition. {state}");
        if (key.Features is null || !key.Features.Contains(feature.ToString()))
            return (false, $"{feature} is not included in the {key.Product} licence.");
        return (true, string.Empty);
    }

    /// <summary>
    /// Size gate for exports. A key may carry a byte limit (size-bound, "on demand" licences);
    /// without a valid key the limit is 0, so the Demo edition exports nothing.
    /// </summary>
    public (bool allowed, string reason) CheckSize(long bytes)
    {
        LicenseKey? key = Load().Key;
        long limit = key is null ? 0 : key.MaxBytes ?? long.MaxValue;
        if (bytes <= limit)
            return (true, string.Empty);
        return (false, $"{bytes:N0} bytes exceed the {key?.Product ?? DemoEdition} limit of {limit:N0} bytes.");
    }

    private (LicenseKey? Key, string State) Load()
    {
        string? text = _store.Read();
        if (text is null)
            return (null, "Unlicensed: no licence key.");

        LicenseKey? key;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            JsonElement payload = doc.RootElement.GetProperty("payload");
            byte[] signature = Convert.FromBase64String(doc.RootElement.GetProperty("signature").GetString() ?? "");
            string raw = payload.GetRawText();
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(raw), signature, HashAlgorithmName.SHA256))
                return (null, "Unlicensed: the licence key signature is not valid.");
            key = JsonSerializer.Deserialize<LicenseKey>(raw, Json);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return (null, "Unlicensed: the licence key is damaged.");
        }

        if (key is null || string.IsNullOrEmpty(key.Product))
            return (null, "Unlicensed: the licence key is damaged.");
        if (key.Expires is { } expires && expires < DateTimeOffset.UtcNow)
            return (null, $"Unlicensed: the licence expired on {expires:yyyy-MM-dd}.");
        if (key.MachineId is not null && key.MachineId != MachineId)
            return (null, "Unlicensed: the licence belongs to another machine.");
        return (key, key.Expires is { } until ? $"Licensed until {until:yyyy-MM-dd}." : "Licensed.");
    }

    private static string ComputeMachineId()
    {
        string source = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        if (source.Length == 0)
            source = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)), 0, 16);
    }

    private sealed record LicenseKey(
        string PurchaseCode, string Product, string[]? Features, long? MaxBytes,
        DateTimeOffset? Expires, string? MachineId);
}
