extern alias Api;

using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Tests.Api;
using GARVIRIO.NET.Web.Services;

namespace GARVIRIO.NET.Tests.Cluster;

/// <summary>
/// One API node: the built API program as a child process on its own port, SQLite file and nginx
/// folder, with the other node as its peer (INSTANCE_ID is read per process, so two nodes need two).
/// </summary>
public sealed class ClusterNode : IDisposable
{
    private Process? process;

    public ClusterNode(string id)
    {
        Id = id;
        Url = $"http://127.0.0.1:{ApiFixture.FreePort()}";
        Directory.CreateDirectory(Path.Combine(Dir, "conf.d"));
    }

    public string Id { get; }

    public string Url { get; }

    public string Dir { get; } = Directory.CreateTempSubdirectory("garvirio-cluster-").FullName;

    public async Task StartAsync(string peerUrl)
    {
        // The API's folder, as with dotnet run --project: its appsettings.json holds the settings a start needs.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "../../../../001_GARVIRIONETApi") };
        start.Environment["INSTANCE_ID"] = Id;
        foreach (var arg in new[]
        {
            typeof(Api::Program).Assembly.Location, "--urls", Url, $"--ConnectionStrings:DefaultConnection=Data Source={Dir}/api.db",
            $"--Nginx:ConfigPath={Dir}/conf.d", $"--Nginx:SelfSignedCertPath={Dir}/ssl", $"--Nginx:ErrorPagesPath={Dir}/error-pages",
            $"--Nginx:AccessListsPath={Dir}/access-lists", $"--Nginx:CertPath={Dir}/certs", $"--TorBond:ConfigDirectory={Dir}/torbond",
            "--Clustering:Enabled=true", $"--Clustering:NodeId={Id}", $"--Clustering:PeerNodes:0={peerUrl}", "--Logging:LogLevel:Default=Warning"
        })
        {
            start.ArgumentList.Add(arg);
        }

        process = Process.Start(start)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        Assert.True(await ApiFixture.Until(async () => (await http.GetAsync($"{Url}/api/cluster/health")).IsSuccessStatusCode));
    }

    /// <summary>
    /// Registers an admin on this node and returns a client carrying the JWT its login answered with.
    /// </summary>
    public Task<HttpClient> SignInAsync() => ApiFixture.SignInAsync(new HttpClient { BaseAddress = new Uri(Url) }, $"admin@{Id}.test");

    /// <summary>
    /// Ends the node's process; its folder and database stay for the next start.
    /// </summary>
    public void Stop()
    {
        process?.Kill(true);
        process?.WaitForExit();
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// Node A starts first, so B's connection to A's hub is up when B starts (and B's first heartbeat
/// reaches A); A's connection to B comes up on one of its retries, which is awaited here.
/// </summary>
public sealed class ClusterFixture : IAsyncLifetime
{
    private readonly bool startedNginx = ApiFixture.StartNginx();

    public ClusterNode A { get; } = new("node-a");

    public ClusterNode B { get; } = new("node-b");

    public async Task InitializeAsync()
    {
        await A.StartAsync(B.Url);
        await B.StartAsync(A.Url);
        await AConnectedToBAsync();
    }

    /// <summary>
    /// Waits until A's connection to B's hub is up (B reaches A's hub as it starts).
    /// </summary>
    public async Task AConnectedToBAsync()
    {
        var a = await A.SignInAsync();
        Assert.True(await ApiFixture.Until(
            async () => (await a.GetFromJsonAsync<JsonElement>("/api/cluster/diagnostic")).GetProperty("thisInstance").GetProperty("signalR").GetProperty("peerConnections").GetInt32() == 1,
            60));
    }

    public Task DisposeAsync()
    {
        A.Dispose();
        B.Dispose();
        if (startedNginx)
        {
            ApiFixture.Run("nginx", "-s quit");
        }

        return Task.CompletedTask;
    }
}

public sealed class ClusterTests : IClassFixture<ClusterFixture>
{
    private readonly ClusterFixture cluster;

    public ClusterTests(ClusterFixture cluster)
    {
        this.cluster = cluster;
    }

    private static async Task<int> CreateProxyHostAsync(HttpClient client, string domain)
    {
        var response = await client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost(domain));
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<ProxyHostDto>())!.Id;
    }

    [Fact]
    public async Task A_proxy_host_created_on_one_node_appears_on_the_other_with_its_nginx_config()
    {
        var id = await CreateProxyHostAsync(await cluster.A.SignInAsync(), "synced.example.test");

        var config = Path.Combine(cluster.B.Dir, "conf.d", $"proxy-host-{id}.conf");
        Assert.True(await ApiFixture.Until(() => Task.FromResult(File.Exists(config) && File.ReadAllText(config).Contains("server_name synced.example.test;"))));
        var onB = await (await cluster.B.SignInAsync()).GetFromJsonAsync<ProxyHostDto>($"/api/proxyhosts/{id}");
        Assert.Equal("synced.example.test", onB!.DomainNames.Single());
    }

    [Fact]
    public async Task An_access_listed_proxy_host_with_a_location_reaches_the_other_node_with_its_access_list_and_location()
    {
        var b = await cluster.B.SignInAsync();
        var a = await cluster.A.SignInAsync();
        var list = await a.PostAsJsonAsync("/api/accesslists", new CreateAccessListDto("team", false, false, [new("u1", "p1")], [], "sd:team"));
        var listId = (await list.Content.ReadFromJsonAsync<AccessListDto>())!.Id;
        var host = ApiFixture.NewProxyHost("listed.example.test") with { AccessListId = listId, Locations = [new("/api", "http", "127.0.0.1", 18700, "")] };
        var id = (await (await a.PostAsJsonAsync("/api/proxyhosts", host)).Content.ReadFromJsonAsync<ProxyHostDto>())!.Id;
        var update = await a.PutAsJsonAsync($"/api/proxyhosts/{id}", new { Locations = new[] { new CreateProxyHostLocationDto("/api", "http", "127.0.0.1", 18701, "") } });
        Assert.Equal(HttpStatusCode.NoContent, update.StatusCode);

        Assert.True(await ApiFixture.Until(async () => (await b.GetFromJsonAsync<ProxyHostDto>($"/api/proxyhosts/{id}"))!.Locations.SingleOrDefault()?.ForwardPort == 18701));
        Assert.Equal(listId, (await b.GetFromJsonAsync<ProxyHostDto>($"/api/proxyhosts/{id}"))!.AccessListId);
        Assert.Equal("sd:team", (await b.GetFromJsonAsync<AccessListDto>($"/api/accesslists/{listId}"))!.ExternalRef);
        var config = Path.Combine(cluster.B.Dir, "conf.d", $"proxy-host-{id}.conf");
        Assert.True(await ApiFixture.Until(() => Task.FromResult(File.Exists(config) && File.ReadAllText(config).Contains($"access-list-{listId}.conf;"))));
    }

    [Fact]
    public async Task The_cluster_status_page_data_shows_both_nodes_healthy_after_their_heartbeats()
    {
        var web = new ClusterClientService(await cluster.A.SignInAsync());

        Assert.True(await ApiFixture.Until(async () => (await web.GetClusterStatusAsync())!.Instances.Count(i => i.IsHealthy) == 2));
        var status = await web.GetClusterStatusAsync();
        Assert.Equal("node-a", status!.CurrentInstance);
        Assert.Equal(["node-a", "node-b"], status.Instances.Select(i => i.InstanceId).Order());
        Assert.Equal(2, status.ClusterHealth!.HealthyInstances);
    }

    [Fact]
    public async Task A_full_sync_requested_by_the_node_behind_imports_the_peers_data_into_its_sync_history()
    {
        // B is behind when it was down while A changed.
        cluster.B.Stop();
        await CreateProxyHostAsync(await cluster.A.SignInAsync(), "full.example.test");
        await cluster.B.StartAsync(cluster.A.Url);
        await cluster.AConnectedToBAsync();
        var web = new ClusterClientService(await cluster.B.SignInAsync());

        Assert.True(await web.RequestFullSyncAsync());

        Assert.True(await ApiFixture.Until(async () => (await web.GetSyncHistoryAsync())!.Cast<SyncOperationDto>()
            .Any(op => op.SyncType == "Full" && op.PeerNodeId == "node-a" && op.Status == "Completed")));
    }

    [Fact]
    public async Task The_primary_node_is_set_to_a_peer_read_back_and_cleared()
    {
        var web = new ClusterClientService(await cluster.A.SignInAsync());

        Assert.True(await ApiFixture.Until(() => web.SetPrimaryNodeAsync("node-b")));
        Assert.Equal("node-b", (await web.GetPrimaryNodeAsync())!.PrimaryNodeId);

        Assert.True(await web.ClearPrimaryNodeAsync());
        Assert.False((await web.GetPrimaryNodeAsync())!.HasPrimaryNode);
    }

    [Fact]
    public async Task Both_nodes_name_the_same_leader_once_they_have_heard_each_other()
    {
        var nodes = new[] { new ClusterClientService(await cluster.A.SignInAsync()), new ClusterClientService(await cluster.B.SignInAsync()) };

        foreach (var node in nodes)
        {
            // Both heartbeats in, serials alike; each node elected itself alone at its start, so
            // the election asked for here waits out the 60 s cooldown.
            Assert.True(await ApiFixture.Until(async () => (await node.GetClusterStatusAsync())!.Instances.Count(i => i.IsHealthy && i.IsUpToDate) == 2, 60));
            Assert.True(await ApiFixture.Until(async () => (await node.TriggerElectionAsync())?.Message?.StartsWith("Election completed") == true, 90));
        }

        Assert.Equal("node-a", (await nodes[0].GetLeaderInfoAsync())!.LeaderNodeId);
        Assert.Equal("node-a", (await nodes[1].GetLeaderInfoAsync())!.LeaderNodeId);
    }
}
