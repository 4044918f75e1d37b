/*
 * Checks that the license manager falls back to the Demo edition when no valid key exists, refuses
 * forged or damaged key files and still deletes them on RemoveKey. It also checks how the online
 * check reads its answers. Keys are written as JSON into the license folder under a temp root. A
 * local HttpListener answers the online check: a refusal must map to Invalid, and a port with no
 * listener to Unreachable.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BelviDor.Configuration;
using BelviDor.License;
using BelviDor.Tests.Vbk;
using Xunit;

namespace BelviDor.Tests.Studio;

public class LicenseTests
{
    // What a key would carry; no test signs it with the product's key, so none is ever valid.
    private const string Payload = """{"purchaseCode":"PC-1","product":"Pro","features":["DeepScan","FileRecovery","VmExports"]}""";

    [Fact]
    public void Without_a_key_the_edition_is_Demo_and_every_gate_refuses()
    {
        using var tmp = new TempFolder();
        var license = new LicenseManager(new LicenseStore(new AppPaths(tmp.Path).LicenseFolder));
        LicenseStatus status = license.Evaluate();
        Assert.Equal(("Demo", false), (status.ProductName, status.IsLicensed));
        Assert.Null(license.PurchaseCode);
        // Every Feature value is checked, so a new member is covered too. The refusal reason must
        // name the feature.
        foreach (Feature feature in Enum.GetValues<Feature>())
        {
            (bool allowed, string reason) = license.Check(feature);
            Assert.False(allowed);
            Assert.Contains(feature.ToString(), reason);
        }
        // Even a size of 1 is refused without a license.
        Assert.False(license.CheckSize(1).allowed);
    }

    [Theory]
    [InlineData("unsigned")]
    [InlineData("signed with another key")]
    [InlineData("damaged")]
    public void Forged_or_damaged_keys_are_refused_and_RemoveKey_deletes_the_file(string kind)
    {
        using var tmp = new TempFolder();
        string folder = new AppPaths(tmp.Path).LicenseFolder;
        string file = Path.Combine(Directory.CreateDirectory(folder).FullName, "license.key");
        // A fresh P-256 key signs the exact payload bytes, so the signature is well formed. Only
        // the check against the product's own key can reject it.
        using var throwaway = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string signature = Convert.ToBase64String(throwaway.SignData(Encoding.UTF8.GetBytes(Payload), HashAlgorithmName.SHA256));
        // Three files: the payload with no signature, truncated JSON, and the payload with the
        // foreign signature.
        File.WriteAllText(file, kind switch
        {
            "unsigned" => $$"""{"payload":{{Payload}}}""",
            "damaged" => """{"payload":""",
            _ => $$"""{"payload":{{Payload}},"signature":"{{signature}}"}""",
        });

        var license = new LicenseManager(new LicenseStore(folder));
        Assert.False(license.Evaluate().IsLicensed);
        Assert.False(license.Check(Feature.DeepScan).allowed);
        Assert.Null(license.PurchaseCode);
        // RemoveKey deletes the key file even when the key was refused.
        license.RemoveKey();
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task Online_check_is_Invalid_only_on_an_explicit_refusal()
    {
        int port = LogAndUpdateTests.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Stand-in licence server: it refuses every code.
        Task<string> server = Task.Run(async () =>
        {
            // Handles exactly one request, then finishes and returns the method and body for the
            // check below.
            HttpListenerContext context = await listener.GetContextAsync();
            string body = context.Request.HttpMethod + " " + await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            await context.Response.OutputStream.WriteAsync("""{"valid":false}"""u8.ToArray());
            context.Response.Close();
            return body;
        });
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        Assert.Equal(OnlineCheck.Invalid,
            await new HttpsLicenseService(http, $"http://127.0.0.1:{port}/").ValidateAsync("PC-1", "M-1", default));
        // The body is posted as JSON starting with purchaseCode, then machineId.
        Assert.StartsWith("POST {\"purchaseCode\":\"PC-1\",\"machineId\":\"M-1\"", await server);
        // A second free port with nothing listening fails to connect, which must read as
        // Unreachable rather than Invalid.
        Assert.Equal(OnlineCheck.Unreachable,
            await new HttpsLicenseService(http, $"http://127.0.0.1:{LogAndUpdateTests.FreePort()}/").ValidateAsync("PC-1", "M-1", default));
    }
}
