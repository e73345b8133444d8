extern alias Api;

using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GARVIRIO.NET.Shared.DTOs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace GARVIRIO.NET.Tests.Api;

/// <summary>
/// The real API program on a temporary SQLite file and temporary nginx directories. The API still
/// tests and reloads the machine's nginx, which is started here when it is not running.
/// </summary>
public class ApiFixture : WebApplicationFactory<Api::Program>
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("garvirio-api-").FullName;

    private readonly bool startedNginx;

    public ApiFixture()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "conf.d"));
        Directory.CreateDirectory(Path.Combine(Dir, "ssl"));
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=default", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(Path.Combine(Dir, "ssl", "default.crt"), cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(Dir, "ssl", "default.key"), key.ExportPkcs8PrivateKeyPem());

        if (!File.Exists("/run/nginx.pid"))
        {
            startedNginx = Run("nginx", "").ExitCode == 0;
        }
    }

    public static (int ExitCode, string Output) Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true, RedirectStandardOutput = true })!;
        var output = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={Dir}/api.db");
        builder.UseSetting("Nginx:ConfigPath", $"{Dir}/conf.d");
        builder.UseSetting("Nginx:SelfSignedCertPath", $"{Dir}/ssl");
        builder.UseSetting("Nginx:ErrorPagesPath", $"{Dir}/error-pages");
        builder.UseSetting("Nginx:AccessListsPath", $"{Dir}/access-lists");
        builder.UseSetting("Nginx:CertPath", $"{Dir}/certs");
        builder.UseSetting("TorBond:ConfigDirectory", $"{Dir}/torbond");
    }

    /// <summary>
    /// Registers a user through the API and returns a client carrying the JWT its login answered with.
    /// </summary>
    public async Task<HttpClient> SignInAsync(string email)
    {
        var client = CreateClient();
        await client.PostAsJsonAsync("/api/auth/register", new CreateUserDto(email, "Admin", "s3cret-pass", ["admin"]));
        var login = await client.PostAsJsonAsync("/api/auth/login", new LoginDto(email, "s3cret-pass"));
        var token = (await login.Content.ReadFromJsonAsync<LoginResponseDto>())!.Token;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!Directory.Exists(Dir))
        {
            return;
        }

        if (startedNginx)
        {
            Run("nginx", "-s quit");
        }

        Directory.Delete(Dir, true);
    }
}

public sealed class ApiTests : IClassFixture<ApiFixture>
{
    private readonly ApiFixture api;

    public ApiTests(ApiFixture api)
    {
        this.api = api;
    }

    [Fact]
    public async Task First_admin_registers_and_signs_in_and_a_wrong_password_is_refused()
    {
        var client = api.CreateClient();
        var register = await client.PostAsJsonAsync("/api/auth/register", new CreateUserDto("first@example.test", "First", "right-pass", ["admin"]));
        Assert.Equal(HttpStatusCode.Created, register.StatusCode);

        var login = await client.PostAsJsonAsync("/api/auth/login", new LoginDto("first@example.test", "right-pass"));
        var token = (await login.Content.ReadFromJsonAsync<LoginResponseDto>())!.Token;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/users")).StatusCode);

        var wrong = await client.PostAsJsonAsync("/api/auth/login", new LoginDto("first@example.test", "wrong-pass"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
    }

    [Fact]
    public async Task Creating_a_proxy_host_writes_a_config_nginx_accepts()
    {
        var client = await api.SignInAsync("hosts@example.test");
        var dto = new CreateProxyHostDto(["app.example.test"], "http", "127.0.0.1", 8080, false, false, false, false, false, false,
            null, null, false, null, null, null, false, false, null, null, null, false, 0);

        var response = await client.PostAsJsonAsync("/api/proxyhosts", dto);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var host = (await response.Content.ReadFromJsonAsync<ProxyHostDto>())!;

        var config = File.ReadAllText(Path.Combine(api.Dir, "conf.d", $"proxy-host-{host.Id}.conf"));
        Assert.Contains("server_name app.example.test;", config);
        var nginxConf = Path.Combine(api.Dir, "nginx.conf");
        File.WriteAllText(nginxConf, $"pid {api.Dir}/nginx.pid;\nevents {{}}\nhttp {{ include {api.Dir}/conf.d/*.conf; }}\n");
        var test = ApiFixture.Run("nginx", $"-t -c {nginxConf}");
        Assert.True(test.ExitCode == 0, test.Output);
    }

    [Fact]
    public async Task Mcp_endpoint_lists_the_tools_and_answers_a_call()
    {
        var http = api.CreateClient();
        var transport = new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(http.BaseAddress!, "/mcp"), TransportMode = HttpTransportMode.StreamableHttp }, http);
        await using var mcp = await McpClient.CreateAsync(transport);

        var tools = await mcp.ListToolsAsync();
        Assert.Equal(45, tools.Count);

        var result = await mcp.CallToolAsync("get_proxy_host", new Dictionary<string, object?> { ["id"] = 999 });
        Assert.Contains("ProxyHost with ID 999 not found", ((TextContentBlock)result.Content[0]).Text);
    }
}
