/*
 * Exercises the API's host, stream, access-list, client CA, error-page and rate-limit endpoints.
 * Each test checks the nginx files the API writes into the fixture's temporary folders, and
 * several also serve those files through a private nginx and send real requests. HostsFixture
 * writes an nginx.conf that includes those folders and replaces the API's INginxConfigService with
 * TestedNginxConfigService, so each `nginx -t` the API runs checks that file and the configs just
 * written. The class's ServeAsync rewrites a written config's `listen 80;` to a free loopback port
 * and hands it to ApiFixture.ServeAsync. Tests share one HostsFixture, so each uses its own domain
 * names; one test builds a fresh fixture.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Services;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Tests.Api;
using GARVIRIO.NET.Web.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GARVIRIO.NET.Tests.Hosts;

/// <summary>
/// ApiFixture whose API runs its own `nginx -t` against a small nginx.conf that includes the temporary
/// folders as deploy/nginx-setup.sh includes conf.d: stream-*.conf in a stream block, the rest in http.
/// </summary>
public sealed class HostsFixture : ApiFixture
{
    /// <summary>
    /// Runs after ApiFixture's constructor has made conf.d and ssl, and before any client exists,
    /// so the file is in place when the API first runs its config test.
    /// </summary>
    public HostsFixture()
    {
        // The glob [!s]*.conf pulls every conf.d file not starting with s into http, so
        // stream-N.conf files land only in the stream block: proxy-host-3.conf matches the first
        // include, stream-2.conf only the second. The map defines $connection_upgrade for configs
        // that refer to it, and pid and error_log sit in Dir so the test run does not touch the
        // machine's files.
        File.WriteAllText(Path.Combine(Dir, "nginx.conf"), $$"""
            include /etc/nginx/modules-enabled/*.conf;
            pid {{Dir}}/nginx.pid;
            error_log {{Dir}}/nginx-error.log;
            events {}
            http { map $http_upgrade $connection_upgrade { default upgrade; '' close; } include {{Dir}}/conf.d/[!s]*.conf; }
            stream { include {{Dir}}/conf.d/stream-*.conf; }
            """);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The base settings go first so the API keeps its temporary database and folders; the
        // extra setting is read only by TestedNginxConfigService.
        base.ConfigureWebHost(builder);
        builder.UseSetting("Nginx:TestConfig", Path.Combine(Dir, "nginx.conf"));
        // ConfigureTestServices runs after the program's own registrations, so this scoped
        // registration is the one resolved for INginxConfigService.
        builder.ConfigureTestServices(services => services.AddScoped<INginxConfigService, TestedNginxConfigService>());
    }
}

/// <summary>
/// The API's nginx config service with its `nginx -t` pointed at the fixture's nginx.conf.
/// </summary>
public sealed class TestedNginxConfigService(IConfiguration configuration, IRateLimitService rateLimit, INginxSettingsService settings, IDistributedLockService locks, ILogger<NginxConfigService> logger)
    : NginxConfigService(configuration, rateLimit, settings, locks, logger)
{
    /// <summary>
    /// The fixture's nginx.conf is substituted only when the caller gives no path; an explicit path
    /// is passed through unchanged.
    /// </summary>
    protected override Task<(bool IsValid, string Output)> RunNginxConfigTestAsync(string? configPath = null) =>
        base.RunNginxConfigTestAsync(configPath ?? configuration["Nginx:TestConfig"]);
}

public sealed class HostsTests : IClassFixture<HostsFixture>
{
    private readonly HostsFixture api;

    public HostsTests(HostsFixture api)
    {
        this.api = api;
    }

    /// <summary>
    /// Maps a file name to the shared fixture's conf.d, where the API writes host and stream
    /// configs.
    /// </summary>
    private string Conf(string file) => Path.Combine(api.Dir, "conf.d", file);

    private static async Task<T> Created<T>(Task<HttpResponseMessage> request)
    {
        var response = await request;
        // The response body is the assertion message, so a failed create shows the API's own error
        // text.
        Assert.True(response.StatusCode == HttpStatusCode.Created, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// Returns only the certificate PEM; the key is disposed with the method. The basic-constraints
    /// extension marks the certificate as a critical CA with no path-length limit, and it is valid
    /// for one day.
    /// </summary>
    private static string CaPem(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        return cert.ExportCertificatePem();
    }

    /// <summary>
    /// Imports a self-signed certificate for {name}.hosts.test as a custom certificate.
    /// </summary>
    private static async Task<CertificateDto> ImportedAsync(HttpClient client, string name)
    {
        // A throwaway key and self-signed certificate whose CN is the one domain the import names.
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest($"CN={name}.hosts.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        // The certificate PEM and its PKCS#8 key are posted together, so the API has a key pair it
        // can point nginx at.
        return await Created<CertificateDto>(client.PostAsJsonAsync("/api/certificates/import",
            new ImportCertificateDto($"sd:cert:{name}", name, [$"{name}.hosts.test"], cert.ExportCertificatePem(), null, key.ExportPkcs8PrivateKeyPem())));
    }

    /// <summary>
    /// Serves one config the API wrote through a private nginx on a free port (its port 80 moved
    /// there) and answers one request to it.
    /// </summary>
    private Task<HttpResponseMessage> ServeAsync(string file, string host, string path, AuthenticationHeaderValue? auth = null, HostsFixture? on = null)
    {
        // Defaults to the class's shared fixture; the fresh-fixture test passes its own so the
        // file is read from, and served by, that fixture.
        on ??= api;
        // The port is only known to be free at this moment; the private nginx binds it moments
        // later.
        var port = ApiFixture.FreePort();
        // Moves the plain-HTTP server off port 80, which the machine's nginx may hold, onto the
        // free loopback port.
        var served = File.ReadAllText(Path.Combine(on.Dir, "conf.d", file)).Replace("listen 80;", $"listen 127.0.0.1:{port};");
        // The Host header picks the server block by its server_name; auth is sent only when given.
        var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}{path}") { Headers = { Host = host, Authorization = auth } };
        // access_log off at the top of the http block keeps request logging out of these runs.
        return on.ServeAsync($"access_log off;\n{served}", request);
    }

    [Fact]
    public async Task Proxy_host_with_locations_access_list_client_ca_rate_limit_and_timeouts_is_written_and_listed()
    {
        var client = await api.SignInAsync("hosts@example.test");
        // The certificate, client CA and access list are made first because the host below refers
        // to their ids.
        var certificate = await ImportedAsync(client, "app");
        var ca = await Created<ClientCaCertificateDto>(client.PostAsJsonAsync("/api/clientcacertificates", new CreateClientCaCertificateDto("Clients", null, CaPem("Clients CA"))));
        var list = await Created<AccessListDto>(client.PostAsJsonAsync("/api/accesslists", new CreateAccessListDto("Staff", false, false, [new("alice", "wonder")], [new("allow", "127.0.0.1")])));

        // The host forwards to 18600, and its single /api/ location forwards to 18601.
        var host = await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("app.hosts.test", 18600) with
        {
            CertificateId = certificate.Id, ClientCaCertificateId = ca.Id, SslVerifyClient = "on", AccessListId = list.Id,
            UseCustomRateLimit = true, CustomRequestsPerMinute = 120, CustomWhitelistIps = "10.0.0.0/8",
            UseCustomTimeouts = true, CustomReadTimeoutSeconds = 45, Locations = [new("/api/", "http", "127.0.0.1", 18601, "")]
        }));

        var config = File.ReadAllText(Conf($"proxy-host-{host.Id}.conf"));
        // The location's proxy_pass carries 18601, the port the location was given, not the host's
        // 18600.
        Assert.Contains("proxy_pass http://127.0.0.1:18601;", config);
        Assert.Contains($"ssl_client_certificate {api.Dir}/certs/cacerts/ca-{ca.Id}.pem;", config);
        Assert.Contains($"access-list-{list.Id}.conf;", config);
        // A geo block named after the host id carries the host's custom whitelist for its own rate
        // limit.
        Assert.Contains($"geo $ratelimit_bypass_{host.Id}", config);
        Assert.Contains("proxy_read_timeout 45s;", config);
        // The per-host limit zone goes into the shared rate-limit-zones.conf, not into the host's
        // own file.
        Assert.Contains($"zone=garvirio_ratelimit_host_{host.Id}", File.ReadAllText(Conf("rate-limit-zones.conf")));
        Assert.Contains(await client.GetFromJsonAsync<ProxyHostDto[]>("/api/proxyhosts"), h => h.Id == host.Id);

        var gated = await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("gate.hosts.test") with { TrafficGateEnabled = true, EnableFileDownloadOptimization = true }));
        // With both the traffic gate and download optimization on, the 3600s read timeout appears
        // exactly once in the file.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(Conf($"proxy-host-{gated.Id}.conf")), "proxy_read_timeout 3600s;"));
    }

    [Fact]
    public async Task Editing_a_proxy_host_rewrites_its_config_and_stores_maintenance_mode()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var host = await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("edit.hosts.test")));

        // Only forward port, maintenance fields and locations are sent; the NoContent answer is
        // checked below.
        var response = await client.PutAsJsonAsync($"/api/proxyhosts/{host.Id}", new
        {
            forwardPort = 18602, maintenanceMode = true, maintenanceMessage = "back soon",
            locations = new[] { new CreateProxyHostLocationDto("/v2/", "http", "127.0.0.1", 18603, "") }
        });

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        var config = File.ReadAllText(Conf($"proxy-host-{host.Id}.conf"));
        Assert.Contains("proxy_pass http://127.0.0.1:18602;", config);
        Assert.Contains("location /v2/", config);
        var stored = await client.GetFromJsonAsync<ProxyHostDto>($"/api/proxyhosts/{host.Id}");
        Assert.True(stored!.MaintenanceMode);
        Assert.Equal("back soon", stored.MaintenanceMessage);
    }

    [Fact]
    public async Task Maintenance_endpoint_and_external_ref_store_their_values()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var host = await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("ref.hosts.test")));

        // The maintenance endpoint and the external-ref endpoint are each exercised once; the ref
        // without the sd: prefix is expected to be refused.
        var maintenance = await client.PutAsJsonAsync($"/api/proxyhosts/{host.Id}/maintenance", new SetMaintenanceModeDto(true, "upgrading"));
        var setRef = await client.PutAsJsonAsync($"/api/proxyhosts/{host.Id}/external-ref", new SetProxyHostExternalRefDto("sd:app-1"));
        var badRef = await client.PutAsJsonAsync($"/api/proxyhosts/{host.Id}/external-ref", new SetProxyHostExternalRefDto("app-1"));

        Assert.Equal(HttpStatusCode.NoContent, maintenance.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, badRef.StatusCode);
        // The external-ref endpoint answers with the updated host in its body, even though the
        // other PUTs answer NoContent.
        Assert.Equal("sd:app-1", (await setRef.Content.ReadFromJsonAsync<ProxyHostDto>())!.ExternalRef);
        var stored = await client.GetFromJsonAsync<ProxyHostDto>($"/api/proxyhosts/{host.Id}");
        // Both the message from the maintenance endpoint and the accepted ref are read back from
        // storage.
        Assert.Equal(("upgrading", "sd:app-1"), (stored!.MaintenanceMessage, stored.ExternalRef));
    }

    [Fact]
    public async Task Regenerate_one_and_all_the_config_viewer_and_presets_answer()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var host = await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("regen.hosts.test")));
        var file = Conf($"proxy-host-{host.Id}.conf");

        // The file is deleted by hand so that its return can only come from the regenerate call;
        // the same is then done for regenerate-all.
        File.Delete(file);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/proxyhosts/{host.Id}/regenerate", null)).StatusCode);
        Assert.True(File.Exists(file));
        File.Delete(file);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/proxyhosts/regenerate-all", null)).StatusCode);
        Assert.True(File.Exists(file));

        var viewer = await client.GetFromJsonAsync<NginxConfigResponse>($"/api/proxyhosts/{host.Id}/nginx-config");
        // The viewer answers the file's exact current content, with Exists true.
        Assert.Equal((true, File.ReadAllText(file)), (viewer!.Exists, viewer.Content));
        Assert.NotEmpty((await client.GetFromJsonAsync<PresetDto[]>("/api/proxy-hosts/presets"))!);
    }

    [Fact]
    public async Task Deleting_a_proxy_host_removes_its_row_and_config()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var host = await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("gone.hosts.test")));

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/proxyhosts/{host.Id}")).StatusCode);

        Assert.False(File.Exists(Conf($"proxy-host-{host.Id}.conf")));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/proxyhosts/{host.Id}")).StatusCode);
    }

    [Fact]
    public async Task Redirection_host_answers_with_its_code_and_is_edited_listed_and_deleted()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var redirect = await Created<RedirectionHostDto>(client.PostAsJsonAsync("/api/redirectionhosts",
            new CreateRedirectionHostDto(["old.hosts.test"], "https", "new.hosts.test", 302, true, false, "", null, false)));
        var file = $"redirection-host-{redirect.Id}.conf";

        // The 302 keeps the request's path and query on the target host, here /a?x=1.
        var answer = await ServeAsync(file, "old.hosts.test", "/a?x=1");
        Assert.Equal(HttpStatusCode.Found, answer.StatusCode);
        Assert.Equal("https://new.hosts.test/a?x=1", answer.Headers.Location!.ToString());
        // The ACME challenge path is answered 404 by this server instead of being redirected.
        Assert.Equal(HttpStatusCode.NotFound, (await ServeAsync(file, "old.hosts.test", "/.well-known/acme-challenge/none")).StatusCode);

        // After the edit to 308, the written return line ends at the target host with no path
        // part, as checked below.
        var edit = await client.PutAsJsonAsync($"/api/redirectionhosts/{redirect.Id}", new UpdateRedirectionHostDto(["old.hosts.test"], "https", "new2.hosts.test", 308, false, null, null, null, null, null));
        Assert.Equal(HttpStatusCode.NoContent, edit.StatusCode);
        Assert.Contains("return 308 https://new2.hosts.test;", File.ReadAllText(Conf(file)));
        Assert.Contains(await client.GetFromJsonAsync<RedirectionHostDto[]>("/api/redirectionhosts"), r => r.Id == redirect.Id);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/redirectionhosts/{redirect.Id}")).StatusCode);
        Assert.False(File.Exists(Conf(file)));
    }

    [Fact]
    public async Task A_redirection_hosts_certificate_sent_as_zero_is_removed()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var certificate = await ImportedAsync(client, "tls");
        var redirect = await Created<RedirectionHostDto>(client.PostAsJsonAsync("/api/redirectionhosts",
            new CreateRedirectionHostDto(["tls.hosts.test"], "https", "new.hosts.test", 301, true, false, "", certificate.Id, false)));
        Assert.Equal(certificate.Id, redirect.CertificateId);

        // Sending 0 as the certificate id clears the host's certificate, which then reads back as
        // null.
        var clear = await client.PutAsJsonAsync($"/api/redirectionhosts/{redirect.Id}", new UpdateRedirectionHostDto(["tls.hosts.test"], "https", "new.hosts.test", null, null, null, null, null, 0, null));

        Assert.Equal(HttpStatusCode.NoContent, clear.StatusCode);
        Assert.Null((await client.GetFromJsonAsync<RedirectionHostDto>($"/api/redirectionhosts/{redirect.Id}"))!.CertificateId);
    }

    [Fact]
    public async Task A_disabled_redirection_host_no_longer_redirects()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var redirect = await Created<RedirectionHostDto>(client.PostAsJsonAsync("/api/redirectionhosts",
            new CreateRedirectionHostDto(["off.hosts.test"], "https", "new.hosts.test", 302, true, false, "", null, false)));
        // First proves the host redirects while enabled, so the missing file after disabling shows
        // a change and not a broken setup.
        Assert.Equal(HttpStatusCode.Found, (await ServeAsync($"redirection-host-{redirect.Id}.conf", "off.hosts.test", "/")).StatusCode);

        // Only the enabled flag, set false, is sent besides the required names and target; a
        // disabled host's config file is removed.
        var disable = await client.PutAsJsonAsync($"/api/redirectionhosts/{redirect.Id}", new UpdateRedirectionHostDto(["off.hosts.test"], "https", "new.hosts.test", null, null, null, null, false, null, null));

        Assert.Equal(HttpStatusCode.NoContent, disable.StatusCode);
        Assert.False(File.Exists(Conf($"redirection-host-{redirect.Id}.conf")));
    }

    [Fact]
    public async Task Dead_host_is_created_edited_listed_and_deleted()
    {
        var client = await api.SignInAsync("hosts@example.test");
        // A dead host's config answers every request with 404.
        var dead = await Created<DeadHostDto>(client.PostAsJsonAsync("/api/deadhosts", new CreateDeadHostDto(["parked.hosts.test"], null)));
        var file = Conf($"dead-host-{dead.Id}.conf");
        Assert.Contains("return 404;", File.ReadAllText(file));

        // The edit adds a second domain; server_name lists both in the order sent.
        var edit = await client.PutAsJsonAsync($"/api/deadhosts/{dead.Id}", new UpdateDeadHostDto(["parked.hosts.test", "parked2.hosts.test"], null, true));
        Assert.Equal(HttpStatusCode.NoContent, edit.StatusCode);
        Assert.Contains("server_name parked.hosts.test parked2.hosts.test;", File.ReadAllText(file));
        Assert.Contains(await client.GetFromJsonAsync<DeadHostDto[]>("/api/deadhosts"), d => d.Id == dead.Id);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/deadhosts/{dead.Id}")).StatusCode);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task Streams_are_written_into_the_stream_block_edited_listed_and_deleted()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var tcp = await Created<StreamDto>(client.PostAsJsonAsync("/api/streams", new CreateStreamDto(18610, "127.0.0.1", 18600, "tcp")));
        // The UDP stream's listen line carries the udp flag; the TCP one does not, as the edited
        // listen 18612; line shows.
        var udp = await Created<StreamDto>(client.PostAsJsonAsync("/api/streams", new CreateStreamDto(18611, "127.0.0.1", 18601, "udp")));
        Assert.Contains("listen 18611 udp;", File.ReadAllText(Conf($"stream-{udp.Id}.conf")));

        // Only the incoming port changes; the nulls leave the other fields as they were.
        var edit = await client.PutAsJsonAsync($"/api/streams/{tcp.Id}", new UpdateStreamDto(18612, null, null, null, null));
        Assert.Equal(HttpStatusCode.NoContent, edit.StatusCode);
        Assert.Contains("listen 18612;", File.ReadAllText(Conf($"stream-{tcp.Id}.conf")));
        Assert.Equal(2, (await client.GetFromJsonAsync<StreamDto[]>("/api/streams"))!.Count(s => s.Id == tcp.Id || s.Id == udp.Id));
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/streams/{tcp.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/streams/{udp.Id}")).StatusCode);
        Assert.False(File.Exists(Conf($"stream-{tcp.Id}.conf")));
    }

    [Fact]
    public async Task Access_list_writes_htpasswd_and_rules_and_nginx_enforces_basic_auth()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var list = await Created<AccessListDto>(client.PostAsJsonAsync("/api/accesslists", new CreateAccessListDto("Team", false, false, [new("alice", "wonder")], [new("deny", "10.0.0.0/8")])));
        // The update replaces alice with bob and the deny rule with allow all.
        var edit = await client.PutAsJsonAsync($"/api/accesslists/{list.Id}", new UpdateAccessListDto("Team", null, null, [new("bob", "builder")], [new("allow", "all")]));
        Assert.Equal(HttpStatusCode.NoContent, edit.StatusCode);
        Assert.Contains("allow all;", File.ReadAllText(Path.Combine(api.Dir, "access-lists", $"access-list-{list.Id}.conf")));
        // The htpasswd line for bob holds a hash beginning $2, the bcrypt prefix, not the plain
        // password.
        Assert.StartsWith("bob:$2", File.ReadAllText(Path.Combine(api.Dir, "access-lists", $"access-list-{list.Id}.htpasswd")));
        var host = await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("team.hosts.test") with { AccessListId = list.Id }));

        var file = $"proxy-host-{host.Id}.conf";
        // Without credentials nginx answers 401. With bob's credentials it gets any other status;
        // the upstream is dead, so the test does not expect 200.
        Assert.Equal(HttpStatusCode.Unauthorized, (await ServeAsync(file, "team.hosts.test", "/")).StatusCode);
        var basic = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("bob:builder")));
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await ServeAsync(file, "team.hosts.test", "/", basic)).StatusCode);

        Assert.Contains(await client.GetFromJsonAsync<AccessListDto[]>("/api/accesslists"), a => a.Id == list.Id);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/accesslists/{list.Id}")).StatusCode);
        // Deleting the list also rewrites the host's config so that it no longer includes the
        // list's files.
        Assert.DoesNotContain("access-list-", File.ReadAllText(Conf(file)));
    }

    [Fact]
    public async Task Access_list_with_rules_and_no_users_is_created_as_the_form_posts_it()
    {
        var client = await api.SignInAsync("hosts@example.test");

        // Users are sent as null, as the form posts a list with only rules; the list is still
        // created, with no authorizations.
        var list = await Created<AccessListDto>(client.PostAsJsonAsync("/api/accesslists", new CreateAccessListDto("Office", false, false, null, [new("allow", "10.1.0.0/16")])));

        Assert.Empty(list.Authorizations);
        Assert.Contains("allow 10.1.0.0/16;", File.ReadAllText(Path.Combine(api.Dir, "access-lists", $"access-list-{list.Id}.conf")));
    }

    [Fact]
    public async Task Client_ca_is_uploaded_listed_and_deleted_with_its_pem()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var ca = await Created<ClientCaCertificateDto>(client.PostAsJsonAsync("/api/clientcacertificates", new CreateClientCaCertificateDto("Partners", "mTLS", CaPem("Partners CA"))));
        var pem = Path.Combine(api.Dir, "certs", "cacerts", $"ca-{ca.Id}.pem");
        // The subject is read from the uploaded PEM.
        Assert.Equal("CN=Partners CA", ca.Subject);
        Assert.StartsWith("-----BEGIN CERTIFICATE-----", Encoding.ASCII.GetString(File.ReadAllBytes(pem)));

        Assert.Contains(await client.GetFromJsonAsync<ClientCaCertificateDto[]>("/api/clientcacertificates"), c => c.Id == ca.Id);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/clientcacertificates/{ca.Id}")).StatusCode);
        Assert.False(File.Exists(pem));
    }

    [Fact]
    public async Task Custom_error_page_is_edited_previewed_served_by_nginx_reset_and_regenerated()
    {
        var client = await api.SignInAsync("hosts@example.test");
        // The whole page DTO is fetched, one field changed, and put back.
        var pages = await client.GetFromJsonAsync<CustomPageDto[]>("/api/custompages");
        var page = pages!.Single(p => p.PageKey == "502");
        page.Heading = "Backend is napping";
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("/api/custompages/502", page)).StatusCode);
        Assert.Contains("Backend is napping", await client.GetStringAsync("/api/custompages/502/preview"));

        var host = await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("down.hosts.test")));
        // The host forwards to a port nothing listens on, so nginx answers 502 and serves the
        // edited page from error-pages.
        var answer = await ServeAsync($"proxy-host-{host.Id}.conf", "down.hosts.test", "/");
        Assert.Equal(HttpStatusCode.BadGateway, answer.StatusCode);
        Assert.Contains("Backend is napping", await answer.Content.ReadAsStringAsync());

        // Reset writes the default 502 page back over the edited one; regenerate writes the pages
        // again, default.html among them.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/custompages/502/reset", null)).StatusCode);
        Assert.DoesNotContain("Backend is napping", File.ReadAllText(Path.Combine(api.Dir, "error-pages", "502.html")));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/custompages/regenerate", null)).StatusCode);
        Assert.True(File.Exists(Path.Combine(api.Dir, "error-pages", "default.html")));
    }

    [Fact]
    public async Task A_new_APIs_dead_upstream_answers_the_502_page()
    {
        // A fresh fixture has its own database and folders, so no earlier edit of the 502 page can
        // show; it is disposed when the test ends.
        using var fresh = new HostsFixture();
        var client = await fresh.SignInAsync("fresh@example.test");
        var host = await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("fresh.hosts.test")));

        var answer = await ServeAsync($"proxy-host-{host.Id}.conf", "fresh.hosts.test", "/", on: fresh);

        Assert.Equal(HttpStatusCode.BadGateway, answer.StatusCode);
        Assert.Contains("We could not connect to the upstream service.", await answer.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_domain_another_proxy_host_serves_is_refused()
    {
        var client = await api.SignInAsync("hosts@example.test");
        await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("twice.hosts.test")));

        // The same domain in upper case is refused, so the duplicate check ignores case.
        var again = await client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("TWICE.hosts.test"));

        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Contains("already assigned", await again.Content.ReadAsStringAsync());

        var other = await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("other.hosts.test")));
        // An edit that adds a taken domain, in mixed case, is refused as well.
        var edited = await client.PutAsJsonAsync($"/api/proxyhosts/{other.Id}", new { domainNames = new[] { "other.hosts.test", "Twice.hosts.test" } });
        Assert.Equal(HttpStatusCode.BadRequest, edited.StatusCode);
    }

    [Fact]
    public async Task A_config_nginx_rejects_is_rolled_back_and_answered_with_422()
    {
        var client = await api.SignInAsync("hosts@example.test");

        // The unknown directive makes `nginx -t` against the fixture's nginx.conf fail.
        var response = await client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("bad.hosts.test") with { AdvancedConfig = "no_such_directive on;" });

        // The answer is 422 carrying nginx's output, and neither a host row nor a config file with
        // the domain is left behind.
        Assert.Equal((HttpStatusCode)422, response.StatusCode);
        Assert.Contains("unknown directive", await response.Content.ReadAsStringAsync());
        Assert.DoesNotContain(await client.GetFromJsonAsync<ProxyHostDto[]>("/api/proxyhosts"), h => h.DomainNames.Contains("bad.hosts.test"));
        Assert.DoesNotContain(Directory.GetFiles(Path.Combine(api.Dir, "conf.d"), "proxy-host-*.conf"), f => File.ReadAllText(f).Contains("bad.hosts.test"));
    }

    [Fact]
    public async Task Switching_the_global_rate_limit_reaches_the_hosts_and_its_whitelisted_address_is_never_limited()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var host = await Created<ProxyHostDto>(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("limited.hosts.test")));
        var settings = new RateLimitSettingsDto { IsEnabled = true, DefaultRequestsPerMinute = 1, DefaultWindowSizeSeconds = 60, WhitelistIps = "127.0.0.2" };
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("/api/ratelimit/settings", settings)).StatusCode);

        // The zones and the host's config served by a private nginx; burst 10 lets 11 requests a minute through.
        var port = ApiFixture.FreePort();
        // The zones file comes first so its zone definitions precede the host's use of them in the
        // same http block.
        var served = File.ReadAllText(Conf("rate-limit-zones.conf")) + File.ReadAllText(Conf($"proxy-host-{host.Id}.conf")).Replace("listen 80;", $"listen 127.0.0.1:{port};");
        var (whitelisted, other) = await api.ServeAsync($"access_log off;\n{served}", async () =>
            (await ApiFixture.GetFromAsync("127.0.0.2", port, "limited.hosts.test", 12), await ApiFixture.GetFromAsync("127.0.0.3", port, "limited.hosts.test", 12)));
        // The global limit is switched off again; the last assertion checks this takes limit_req
        // out of the host's config.
        settings.IsEnabled = false;
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("/api/ratelimit/settings", settings)).StatusCode);

        Assert.DoesNotContain(HttpStatusCode.TooManyRequests, whitelisted);
        Assert.Equal(11, Array.IndexOf(other, HttpStatusCode.TooManyRequests));
        Assert.DoesNotContain("limit_req ", File.ReadAllText(Conf($"proxy-host-{host.Id}.conf")));
    }
}
