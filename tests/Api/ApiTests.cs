extern alias Api;

using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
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
/// Also the helpers the other test classes share.
/// </summary>
public class ApiFixture : WebApplicationFactory<Api::Program>
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("garvirio-api-").FullName;

    private readonly bool startedNginx = StartNginx();

    public ApiFixture()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "conf.d"));
        Directory.CreateDirectory(Path.Combine(Dir, "ssl"));
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=default", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(Path.Combine(Dir, "ssl", "default.crt"), cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(Dir, "ssl", "default.key"), key.ExportPkcs8PrivateKeyPem());
    }

    public static (int ExitCode, string Output) Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true, RedirectStandardOutput = true })!;
        var output = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Starts the machine's nginx when it is not running; true when it was started here (and is to be stopped).
    /// </summary>
    public static bool StartNginx() => !File.Exists("/run/nginx.pid") && Run("nginx", "").ExitCode == 0;

    /// <summary>
    /// A 127.0.0.1 port that is free now.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static bool IsListening(int port) => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);

    /// <summary>
    /// Polls until the check holds, for at most the given seconds.
    /// </summary>
    public static async Task<bool> Until(Func<Task<bool>> check, int seconds = 30)
    {
        for (var stop = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < stop; await Task.Delay(250))
        {
            try
            {
                if (await check())
                {
                    return true;
                }
            }
            catch (HttpRequestException)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Starts pebble unless it answers (stubs/Certes/start-pebble.sh) and sets the settings the script prints,
    /// which point the Certes stand-in at it.
    /// </summary>
    public static void StartPebble()
    {
        var script = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Certes/start-pebble.sh");
        foreach (var line in Run("bash", script).Output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var setting = line["export ".Length..].Split('=', 2);
            Environment.SetEnvironmentVariable(setting[0], setting[1]);
        }
    }

    /// <summary>
    /// A plain proxy host for the domain, forwarding to a port nothing listens on.
    /// </summary>
    public static CreateProxyHostDto NewProxyHost(string domain, int port = 18699) =>
        new([domain], "http", "127.0.0.1", port, false, false, false, false, false, false, null, null, false, null, null, null, false, false, null, null, null, false, 0);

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
    public Task<HttpClient> SignInAsync(string email) => SignInAsync(CreateClient(), email);

    /// <summary>
    /// Makes an administrator on the API the client reaches and gives the client the JWT its login answered with: the
    /// server's first account, which registers with its roles, makes the user through /api/users.
    /// </summary>
    public static async Task<HttpClient> SignInAsync(HttpClient client, string email)
    {
        await client.PostAsJsonAsync("/api/auth/register", new CreateUserDto("first-admin@example.test", "Admin", "s3cret-pass", ["admin"]));
        await LoginAsync(client, "first-admin@example.test", "s3cret-pass");
        await client.PostAsJsonAsync("/api/users", new CreateUserDto(email, "Admin", "s3cret-pass", ["admin"]));
        return await LoginAsync(client, email, "s3cret-pass");
    }

    /// <summary>
    /// Logs in and gives the client the JWT the login answered with.
    /// </summary>
    public static async Task<HttpClient> LoginAsync(HttpClient client, string email, string password)
    {
        var login = await client.PostAsJsonAsync("/api/auth/login", new LoginDto(email, password));
        login.EnsureSuccessStatusCode();
        var token = (await login.Content.ReadFromJsonAsync<LoginResponseDto>())!.Token;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// An MCP client on the API's /mcp endpoint, as an MCP client program connects.
    /// </summary>
    public Task<McpClient> ConnectMcpAsync()
    {
        var http = CreateClient();
        return McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(http.BaseAddress!, "/mcp"), TransportMode = HttpTransportMode.StreamableHttp }, http));
    }

    /// <summary>
    /// Runs a private nginx (pid and error log in Dir) with the given http block, sends it the request and quits it
    /// gracefully: once its pid file is gone it has also written the request's log line.
    /// </summary>
    public Task<HttpResponseMessage> ServeAsync(string http, HttpRequestMessage request) =>
        ServeAsync(http, async () =>
        {
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            return await client.SendAsync(request);
        });

    /// <summary>
    /// Runs a private nginx as above while send runs, then quits it gracefully.
    /// </summary>
    public async Task<T> ServeAsync<T>(string http, Func<Task<T>> send)
    {
        var conf = Path.Combine(Dir, "serve.conf");
        File.WriteAllText(conf, $"user root; pid {Dir}/serve.pid; error_log {Dir}/serve.log; events {{}}\nhttp {{ {http}\n}}\n");
        var start = Run("nginx", $"-c {conf}");
        Assert.True(start.ExitCode == 0, start.Output);
        try
        {
            return await send();
        }
        finally
        {
            Run("nginx", $"-c {conf} -s quit");
            SpinWait.SpinUntil(() => !File.Exists($"{Dir}/serve.pid"), 5000);
        }
    }

    /// <summary>
    /// Sends count GETs for the host to the 127.0.0.1 port from the given loopback address; answers their statuses.
    /// </summary>
    public static async Task<HttpStatusCode[]> GetFromAsync(string address, int port, string host, int count)
    {
        using var client = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = async (context, token) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                socket.Bind(new IPEndPoint(IPAddress.Parse(address), 0));
                await socket.ConnectAsync(context.DnsEndPoint, token);
                return new NetworkStream(socket, true);
            }
        });
        var statuses = new HttpStatusCode[count];
        for (var i = 0; i < count; i++)
        {
            statuses[i] = (await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/") { Headers = { Host = host } })).StatusCode;
        }

        return statuses;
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

/// <summary>
/// A stand-in web program of stubs/ (built with the tests) on a free 127.0.0.1 port, started with the given
/// arguments; it answers once this is made, and disposing stops it.
/// </summary>
public class StandIn : IDisposable
{
    private readonly Process process;

    public StandIn(string name, string args)
        : this(AppContext.BaseDirectory.Replace("/tests/bin/", $"/stubs/{name}/bin/") + $"{name}.dll", $"http://127.0.0.1:{ApiFixture.FreePort()}", args)
    {
    }

    /// <summary>
    /// Starts a built program of this repository at the given address and waits until it answers.
    /// </summary>
    public StandIn(string dll, string url, string args)
    {
        Url = url;
        process = Process.Start(new ProcessStartInfo("dotnet", $"{dll} --urls {Url} {args}") { RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        for (var i = 0; i < 100 && !http.GetAsync(Url).ContinueWith(t => t.IsCompletedSuccessfully).Result; i++)
        {
            Thread.Sleep(100);
        }
    }

    public string Url { get; }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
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

        await ApiFixture.LoginAsync(client, "first@example.test", "right-pass");
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/users")).StatusCode);

        var wrong = await client.PostAsJsonAsync("/api/auth/login", new LoginDto("first@example.test", "wrong-pass"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        // A later account registers without the roles it names.
        var later = await client.PostAsJsonAsync("/api/auth/register", new CreateUserDto("later@example.test", "Later", "right-pass", ["admin"]));
        Assert.Equal(HttpStatusCode.Created, later.StatusCode);
        await ApiFixture.LoginAsync(client, "later@example.test", "right-pass");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/users")).StatusCode);
    }

    [Fact]
    public async Task Mcp_endpoint_lists_the_tools_and_answers_a_call()
    {
        await using var mcp = await api.ConnectMcpAsync();

        var tools = await mcp.ListToolsAsync();
        Assert.Equal(45, tools.Count);

        var result = await mcp.CallToolAsync("get_proxy_host", new Dictionary<string, object?> { ["id"] = 999 });
        Assert.Contains("ProxyHost with ID 999 not found", ((TextContentBlock)result.Content[0]).Text);
    }
}
