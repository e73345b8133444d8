extern alias Api;

using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Tests.Api;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ProviderConfig = Api::GARVIRIO.NET.Api.Controllers.CertificateProviderConfigDto;
using TestResult = Api::GARVIRIO.NET.Api.Controllers.TestConnectionResultDto;

namespace GARVIRIO.NET.Tests.Certificates;

/// <summary>
/// Certificate jobs through the real API: Let's Encrypt against Debian's pebble (started by
/// stubs/Certes/start-pebble.sh), the ValraVik CA stand-in (key "vv-key") on a free port, and imported PEMs.
/// </summary>
public sealed class CertificatesTests : IClassFixture<ApiFixture>
{
    private readonly ApiFixture api;

    public CertificatesTests(ApiFixture api)
    {
        this.api = api;
    }

    [Fact]
    public async Task Lets_encrypt_certificate_from_pebble_is_written_for_nginx_and_renewed_by_hand_and_when_due()
    {
        // Pebble must be listening before the order, or issuing fails.
        ApiFixture.StartPebble();
        var client = await api.SignInAsync("le@example.test");
        var response = await client.PostAsJsonAsync("/api/certificates", new CreateCertificateDto("le", "letsencrypt", ["le.certs.test"], "le@example.test", true, null, null, null));
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var issued = (await response.Content.ReadFromJsonAsync<CertificateDto>())!;

        // Each certificate gets its own folder; id 3 gives certs/garvirio-3.
        var dir = Path.Combine(api.Dir, "certs", $"garvirio-{issued.Id}");
        var conf = Path.Combine(api.Dir, "le-nginx.conf");
        // `nginx -t` on a config that loads the written fullchain and key proves the files are
        // usable by nginx as written.
        File.WriteAllText(conf, $"pid {api.Dir}/nginx.pid;\nevents {{}}\nhttp {{ server {{ listen 127.0.0.1:8443 ssl; server_name le.certs.test; ssl_certificate {dir}/fullchain.pem; ssl_certificate_key {dir}/privkey.pem; }} }}\n");
        var test = ApiFixture.Run("nginx", $"-t -c {conf}");
        Assert.True(test.ExitCode == 0, test.Output);

        var first = File.ReadAllText($"{dir}/cert.pem");
        // A one-second pause so the renewed certificate's expiry, counted in whole seconds, is
        // later than the first.
        await Task.Delay(1000);
        var renewed = await (await client.PostAsync($"/api/certificates/{issued.Id}/renew", null)).Content.ReadFromJsonAsync<CertificateDto>();
        Assert.True(renewed!.ExpiresAt > issued.ExpiresAt);
        Assert.NotEqual(first, File.ReadAllText($"{dir}/cert.pem"));

        // The auto-renewal path (CertificateRenewalBackgroundService) once the certificate falls due.
        var renewedByHand = File.ReadAllText($"{dir}/fullchain.pem");
        using (var scope = api.Services.CreateScope())
        {
            // Marking the certificate due yesterday lets the background service's check pick it up
            // without waiting.
            await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Certificates.Where(c => c.Id == issued.Id)
                .ExecuteUpdateAsync(c => c.SetProperty(x => x.NextRenewalAt, DateTime.UtcNow.AddDays(-1)));
            await scope.ServiceProvider.GetRequiredService<ICertificateService>().CheckAndRenewCertificatesAsync();
        }

        var export = (await client.GetFromJsonAsync<CertificateExportDto>($"/api/certificates/{issued.Id}/export"))!;
        // fullchain.pem must be the certificate, a newline, then the chain, exactly as the export
        // gives them.
        Assert.Equal(export.CertificatePem + "\n" + export.ChainPem, File.ReadAllText($"{dir}/fullchain.pem"));
        Assert.NotEqual(renewedByHand, File.ReadAllText($"{dir}/fullchain.pem"));
    }

    [Fact]
    public async Task Lets_encrypt_order_without_domains_or_acme_email_fails_with_the_providers_message()
    {
        var client = await api.SignInAsync("le-fail@example.test");

        var noDomains = await client.PostAsJsonAsync("/api/certificates", new CreateCertificateDto("x", "letsencrypt", [], "a@example.test", true, null, null, null));
        Assert.Equal(HttpStatusCode.BadRequest, noDomains.StatusCode);
        Assert.Contains("No domains specified", await noDomains.Content.ReadAsStringAsync());

        var noEmail = await client.PostAsJsonAsync("/api/certificates", new CreateCertificateDto("x", "letsencrypt", ["x.certs.test"], "", true, null, null, null));
        Assert.Contains("ACME email is required for Let's Encrypt certificates", await noEmail.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ValraVik_provider_test_passes_with_its_key_and_fails_with_the_cas_message_on_a_wrong_one()
    {
        using var ca = new StandIn("ValraVikCa", "--ApiKey vv-key");
        var client = await api.SignInAsync("vv-test@example.test");

        var good = await client.PostAsJsonAsync("/api/certificateproviderconfigs/test", new { providerType = "valravik", apiBaseUrl = ca.Url, apiKey = "vv-key" });
        var goodResult = (await good.Content.ReadFromJsonAsync<TestResult>())!;
        Assert.True(goodResult.Success, goodResult.ErrorMessage);

        var wrong = await client.PostAsJsonAsync("/api/certificateproviderconfigs/test", new { providerType = "valravik", apiBaseUrl = ca.Url, apiKey = "other" });
        // The CA's 401 message must reach the caller unchanged.
        Assert.Contains("Invalid or missing API key", (await wrong.Content.ReadFromJsonAsync<TestResult>())!.ErrorMessage);
    }

    [Fact]
    public async Task ValraVik_certificate_is_issued_after_a_provider_edit_without_its_key_and_its_root_installed_in_the_system_trust_store()
    {
        using var ca = new StandIn("ValraVikCa", "--ApiKey vv-key");
        var client = await api.SignInAsync("vv@example.test");
        var created = await client.PostAsJsonAsync("/api/certificateproviderconfigs", new { name = "VV", providerType = "valravik", apiBaseUrl = ca.Url, apiKey = "vv-key" });
        var config = (await created.Content.ReadFromJsonAsync<ProviderConfig>())!;
        // The edit sends no apiKey. The issue below succeeding shows the stored key was kept.
        var edit = await client.PutAsJsonAsync($"/api/certificateproviderconfigs/{config.Id}", new { name = "VV renamed", isActive = true, apiBaseUrl = ca.Url, autoInstallRootCa = true });
        Assert.Equal(HttpStatusCode.OK, edit.StatusCode);

        try
        {
            var response = await client.PostAsJsonAsync("/api/certificates", new CreateCertificateDto("vv", "valravik", ["app.quatadex.local"], "", true, null, null, null));
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            var issued = (await response.Content.ReadFromJsonAsync<CertificateDto>())!;
            Assert.Equal("valravik", (await client.GetFromJsonAsync<CertificateDto>($"/api/certificates/{issued.Id}"))!.Provider);

            // `openssl verify` uses the system trust store, so this passes only if the CA root was
            // installed there.
            var verify = ApiFixture.Run("openssl", $"verify {api.Dir}/certs/garvirio-{issued.Id}/cert.pem");
            Assert.True(verify.ExitCode == 0, verify.Output);
        }
        finally
        {
            // Removing the root and rebuilding the store keeps it from trusting later tests.
            File.Delete("/usr/local/share/ca-certificates/quatadex-root-ca.crt");
            ApiFixture.Run("update-ca-certificates", "--fresh");
        }
    }

    [Fact]
    public async Task Imported_pems_are_exported_unchanged_and_deleted_with_their_files()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=imp.certs.test", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30));
        var client = await api.SignInAsync("imp@example.test");

        var response = await client.PostAsJsonAsync("/api/certificates/import",
            new ImportCertificateDto("sd:cert:imp", "imp", ["imp.certs.test"], cert.ExportCertificatePem(), null, key.ExportPkcs8PrivateKeyPem()));
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var id = (await response.Content.ReadFromJsonAsync<CertificateDto>())!.Id;

        var export = await client.GetFromJsonAsync<CertificateExportDto>($"/api/certificates/{id}/export");
        Assert.Equal((cert.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem()), (export!.CertificatePem, export.PrivateKeyPem));
        // The private key file must be readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(api.Dir, "certs", $"garvirio-{id}", "privkey.pem")));

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/certificates/{id}")).StatusCode);
        Assert.False(Directory.Exists(Path.Combine(api.Dir, "certs", $"garvirio-{id}")));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/certificates/{id}")).StatusCode);
    }
}
