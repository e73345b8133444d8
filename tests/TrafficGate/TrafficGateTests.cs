/*
 * Starts a real upstream app on a free loopback port, seeds a SQLite file with two gated proxy
 * hosts that point at it, and runs the Traffic Gate program in memory against that file. The
 * upstream has a websocket echo, a GET that echoes its query, and an endpoint that always answers
 * 429. Each test sends requests through the gate's test client with a chosen Host and
 * X-Forwarded-For. It then checks either what the upstream returned or what the gate answered on
 * its own. xUnit builds a fresh instance per test, so each test gets its own database file,
 * upstream and gate, which DisposeAsync tears down.
 */
using System.Net;
using System.Net.WebSockets;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Infrastructure.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;

namespace GARVIRIO.NET.Tests.TrafficGate;

/// <summary>
/// The Traffic Gate program against a SQLite file holding its proxy hosts and a real upstream on 127.0.0.1.
/// </summary>
public sealed class TrafficGateTests : IAsyncLifetime
{
    /// <summary>
    /// The Guid keeps each test's database file apart from every other test's file.
    /// </summary>
    private readonly string dbPath = Path.Combine(Path.GetTempPath(), $"gate-{Guid.NewGuid():N}.db");
    private WebApplication upstream = null!;
    private WebApplicationFactory<GARVIRIO.NET.TrafficGate.Program> gate = null!;
    /// <summary>
    /// Counts the requests that reached the upstream's /limited endpoint; the 429 test expects
    /// exactly one.
    /// </summary>
    private int limitedHits;

    public async Task InitializeAsync()
    {
        upstream = WebApplication.CreateBuilder().Build();
        // Port 0 lets the OS pick a free port, so the real port can only be read back after
        // StartAsync.
        upstream.Urls.Add("http://127.0.0.1:0");
        // The websocket middleware is added before the /echo mapping so that AcceptWebSocketAsync
        // can upgrade the request.
        upstream.UseWebSockets();
        upstream.Map("/echo", async (HttpContext c) =>
        {
            using var socket = await c.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[64];
            // Only the first frame is echoed, and only up to 64 bytes of it.
            var received = await socket.ReceiveAsync(buffer, default);
            await socket.SendAsync(buffer.AsMemory(0, received.Count), WebSocketMessageType.Text, true, default);
        });
        upstream.MapGet("/hello", (HttpRequest r) => $"upstream saw {r.Query["q"]}");
        upstream.MapGet("/limited", (HttpResponse r) =>
        {
            Interlocked.Increment(ref limitedHits);
            // The test expects the gate's own Retry-After to fall within (0, 30] of this value.
            r.Headers["Retry-After"] = "30";
            return Results.StatusCode(429);
        });
        await upstream.StartAsync();
        var port = new Uri(upstream.Urls.First()).Port;

        var options = new DbContextOptionsBuilder<ApplicationDbContext>().UseSqlite($"Data Source={dbPath}").Options;
        await using (var db = new ApplicationDbContext(options))
        {
            // EnsureCreated builds the schema straight from the model, with no migrations.
            await db.Database.EnsureCreatedAsync();
            db.ProxyHosts.AddRange(
                Host("app.test", port, maintenance: false),
                Host("down.test", port, maintenance: true));
            await db.SaveChangesAsync();
        }

        gate = new WebApplicationFactory<GARVIRIO.NET.TrafficGate.Program>().WithWebHostBuilder(b =>
            b.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={dbPath}"));
    }

    /// <summary>
    /// Only the maintenance host gets a message and a UTC end time, which the 503 test looks for in
    /// the page.
    /// </summary>
    private static ProxyHost Host(string domain, int port, bool maintenance) => new()
    {
        DomainNames = [domain],
        ForwardScheme = "http",
        ForwardHost = "127.0.0.1",
        ForwardPort = port,
        Enabled = true,
        TrafficGateEnabled = true,
        MaintenanceMode = maintenance,
        MaintenanceMessage = maintenance ? "Back after the database upgrade" : null,
        MaintenanceEstimatedEnd = maintenance ? new DateTime(2030, 1, 2, 15, 30, 0, DateTimeKind.Utc) : null,
    };

    private Task<HttpResponseMessage> GetAsync(string host, string path, string forwardedFor = "198.51.100.1")
    {
        // The base address sets the Host header, which is how the gate picks the proxy host.
        var client = gate.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri($"http://{host}") });
        client.DefaultRequestHeaders.Add("X-Forwarded-For", forwardedFor);
        return client.GetAsync(path);
    }

    [Fact]
    public async Task Forwards_a_gated_host_to_its_upstream()
    {
        var response = await GetAsync("app.test", "/hello?q=42");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("upstream saw 42", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Maintenance_mode_answers_503_with_the_hosts_maintenance_message_and_end()
    {
        var response = await GetAsync("down.test", "/hello");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        var page = await response.Content.ReadAsStringAsync();
        Assert.Contains("Back after the database upgrade", page);
        Assert.Contains("2030-01-02 15:30", page);
    }

    [Fact]
    public async Task A_websocket_opens_through_the_gate_and_carries_frames_both_ways()
    {
        var client = gate.Server.CreateWebSocketClient();
        // The ws URI's host, app.test, routes the upgrade to the gated host rather than to the
        // upstream directly.
        using var socket = await client.ConnectAsync(new Uri("ws://app.test/echo"), default);
        await socket.SendAsync("ping"u8.ToArray(), WebSocketMessageType.Text, true, default);
        var buffer = new byte[64];
        var received = await socket.ReceiveAsync(buffer, default);
        Assert.Equal("ping", System.Text.Encoding.UTF8.GetString(buffer, 0, received.Count));
    }

    [Fact]
    public async Task Upstream_429_rate_limits_the_client_at_the_gate_with_Retry_After()
    {
        // As nginx forwards them: the client's own X-Forwarded-For with its connection's address appended.
        var first = await GetAsync("app.test", "/limited", "203.0.113.7, 198.51.100.1");
        // Only the client-supplied first entry differs from the first request, yet a 429 is still
        // expected. So the limit is expected to be keyed on the appended connection address, and
        // this second request is answered by the gate itself.
        var second = await GetAsync("app.test", "/hello", "203.0.113.8, 198.51.100.1");
        Assert.Equal(HttpStatusCode.TooManyRequests, first.StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, second.StatusCode);
        Assert.True(int.Parse(second.Headers.GetValues("Retry-After").Single()) is > 0 and <= 30);
        Assert.Equal(1, limitedHits);
    }

    public async Task DisposeAsync()
    {
        await gate.DisposeAsync();
        await upstream.DisposeAsync();
        // Pooled SQLite connections can keep the file open, so the pools are cleared before the
        // delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(dbPath);
    }
}
