using System.Net;
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Tests.Api;

namespace GARVIRIO.NET.Tests.HaProxy;

/// <summary>
/// HAProxy jobs through the API with Debian's haproxy; the config file lives in the fixture's temp folder.
/// </summary>
public sealed class HaProxyTests : IClassFixture<ApiFixture>
{
    private readonly ApiFixture api;

    public HaProxyTests(ApiFixture api)
    {
        this.api = api;
    }

    /// <summary>
    /// Signs in and enables HAProxy on a temp config file; maxconn stays under this machine's open-file limit.
    /// </summary>
    private async Task<HttpClient> EnableAsync(string email)
    {
        var client = await api.SignInAsync(email);
        // The config file sits in the fixture's folder, so every test in this class writes to the
        // same haproxy.cfg.
        var settings = new UpdateHaProxySettingsDto(true, Path.Combine(api.Dir, "haproxy.cfg"), 2000, null, null, null, null, null, null, null, null, null, null, null);
        (await client.PutAsJsonAsync("/api/haproxy/settings", settings)).EnsureSuccessStatusCode();
        return client;
    }

    [Fact]
    public async Task A_route_is_written_into_haproxy_cfg_and_passes_haproxy_check()
    {
        var client = await EnableAsync("cfg@example.test");

        // All routes share that file, so each test uses its own frontend port (1848x) and backend
        // port (1849x) to keep the routes apart.
        var created = await client.PostAsJsonAsync("/api/haproxy/routes", new CreateSniRouteDto(18480, "app.example.test", "127.0.0.1", 18490));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);

        // The acl name is the host name with its dots turned into underscores.
        Assert.Contains("acl is_app_example_test req.ssl_sni -i app.example.test", File.ReadAllText(Path.Combine(api.Dir, "haproxy.cfg")));
        var test = await (await client.PostAsync("/api/haproxy/test-config", null)).Content.ReadFromJsonAsync<HaProxyConfigTestDto>();
        Assert.True(test!.Success, test.ErrorMessage);
    }

    [Fact]
    public async Task Start_serves_the_routes_reloads_a_new_one_and_stop_ends_the_process()
    {
        var client = await EnableAsync("run@example.test");
        await client.PostAsJsonAsync("/api/haproxy/routes", new CreateSniRouteDto(18481, "run.example.test", "127.0.0.1", 18491));

        (await client.PostAsync("/api/haproxy/start", null)).EnsureSuccessStatusCode();
        // Declared outside the try so the process id is still known after the finally block has
        // stopped HAProxy.
        int pid;
        try
        {
            var status = await client.GetFromJsonAsync<HaProxyStatusDto>("/api/haproxy/status");
            Assert.True(status!.IsRunning);
            pid = status.ProcessId!.Value;
            var stats = await client.GetFromJsonAsync<HaProxyStatsDto>("/api/haproxy/stats");
            // Frontends are named after their listen port, so port 18481 gives "ft_port_18481".
            Assert.Contains(stats!.Frontends, f => f.Name == "ft_port_18481");

            // Creating a route while HAProxy runs reloads it, so the new port starts listening.
            await client.PostAsJsonAsync("/api/haproxy/routes", new CreateSniRouteDto(18482, "new.example.test", "127.0.0.1", 18492));
            Assert.True(await ApiFixture.Until(() => Task.FromResult(ApiFixture.IsListening(18482))));
        }
        finally
        {
            (await client.PostAsync("/api/haproxy/stop", null)).EnsureSuccessStatusCode();
        }

        // A stopped daemon may linger as a zombie until init reaps it.
        Assert.True(await ApiFixture.Until(() => Task.FromResult(!File.Exists($"/proc/{pid}/status") || File.ReadAllText($"/proc/{pid}/status").Contains("State:\tZ"))));
        // Once the process is gone, the first route's port must be closed.
        Assert.False(ApiFixture.IsListening(18481));
    }

    [Fact]
    public async Task A_plain_user_may_not_edit_or_delete_another_users_route()
    {
        var admin = await EnableAsync("owner@example.test");
        var route = await (await admin.PostAsJsonAsync("/api/haproxy/routes", new CreateSniRouteDto(18484, "owned.example.test", "127.0.0.1", 18494))).Content.ReadFromJsonAsync<SniRouteDto>();
        // The second user gets only the "user" role.
        await admin.PostAsJsonAsync("/api/users", new CreateUserDto("plain@example.test", "Plain", "s3cret-pass", ["user"]));
        var plain = await ApiFixture.LoginAsync(api.CreateClient(), "plain@example.test", "s3cret-pass");

        // Forbidden, not NotFound: the route exists, but another user created it.
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.PutAsJsonAsync($"/api/haproxy/routes/{route!.Id}", new { backendPort = 18495 })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.DeleteAsync($"/api/haproxy/routes/{route.Id}")).StatusCode);
    }

    [Fact]
    public async Task A_port_used_by_an_nginx_stream_is_refused()
    {
        var client = await api.SignInAsync("port@example.test");
        var stream = await client.PostAsJsonAsync("/api/streams", new CreateStreamDto(18483, "127.0.0.1", 18493, "tcp"));
        Assert.Equal(HttpStatusCode.Created, stream.StatusCode);

        // Same listen port as the stream above, so the route is refused even though its host name
        // is new.
        var route = await client.PostAsJsonAsync("/api/haproxy/routes", new CreateSniRouteDto(18483, "taken.example.test", "127.0.0.1", 18493));
        Assert.Equal(HttpStatusCode.BadRequest, route.StatusCode);
        Assert.Contains("already used by an Nginx stream proxy", await route.Content.ReadAsStringAsync());
    }
}
