using System.Diagnostics;
using System.Text.Json.Nodes;
using GARVIRIO.NET.Tests.Api;
using GARVIRIO.NET.Web.Services;
using Microsoft.AspNetCore.Hosting;

namespace GARVIRIO.NET.Tests.TorJobs;

/// <summary>
/// ApiFixture with Tor enabled on its own ports: circuits on SOCKS 19050+ and control 20050+,
/// TorBond (the stand-in, started by the test that needs it) on SOCKS 19150.
/// </summary>
public sealed class TorApiFixture : ApiFixture
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("Tor:Enabled", "true")
            .UseSetting("Tor:DefaultCircuitCount", "1")
            .UseSetting("Tor:StartingSocksPort", "19050")
            .UseSetting("Tor:StartingControlPort", "20050")
            .UseSetting("Tor:DataDirectory", $"{this.Dir}/tor")
            .UseSetting("TorBond:DataDirectory", $"{this.Dir}/tor-data")
            .UseSetting("TorBond:StartingSocksPort", "19150")
            .UseSetting("TorBond:CircuitCount", "1");
    }
}

/// <summary>
/// Runs Debian's tor. Without internet it never bootstraps, but it listens and writes onion keys.
/// </summary>
public sealed class TorJobsTests : IClassFixture<TorApiFixture>
{
    private readonly TorApiFixture fixture;

    public TorJobsTests(TorApiFixture fixture)
    {
        this.fixture = fixture;
    }

    [Fact]
    public async Task Start_runs_tor_on_its_socks_port_and_stop_ends_it()
    {
        var tor = new TorClientService(await this.fixture.SignInAsync("start@example.test"));

        Assert.True(await tor.StartTorAsync());
        Assert.True((await tor.GetStatusAsync()).IsRunning);
        Assert.Equal(20050, Assert.Single(await tor.GetCircuitsAsync()).ControlPort);
        Assert.True(ApiFixture.IsListening(19050));

        Assert.True(await tor.StopTorAsync());
        Assert.False((await tor.GetStatusAsync()).IsRunning);
        Assert.False(ApiFixture.IsListening(19050));
    }

    [Fact]
    public async Task A_settings_update_is_read_back()
    {
        var tor = new TorClientService(await this.fixture.SignInAsync("settings@example.test"));

        await tor.UpdateSettingsAsync(new TorSettingsUpdateDto { MaxLatencyMs = 1234, VerboseLogging = true });

        var settings = await tor.GetSettingsAsync();
        Assert.Equal(1234, settings.MaxLatencyMs);
        Assert.True(settings.VerboseLogging);
    }

    [Fact]
    public async Task A_hidden_service_enabled_on_the_Tor_page_is_the_proxy_hosts_one_until_it_is_deleted()
    {
        var client = await this.fixture.SignInAsync("onion@example.test");
        var tor = new TorClientService(client);
        var hosts = new ProxyHostService(client);
        var host = (await hosts.CreateAsync(ApiFixture.NewProxyHost("onion.example.test")))!;

        var dir = this.fixture.Dir;
        using var torBond = Process.Start(Path.Combine(AppContext.BaseDirectory, "TorBond"),
            ["--config-dir", $"{dir}/torbond", "--data-dir", $"{dir}/tor-data", "--socks-port", "19150", "--control-port", "19160", "--count", "1"]);
        try
        {
            var onion = await tor.EnableHiddenServiceAsync(host.Id);

            Assert.Matches("^[a-z2-7]{56}\\.onion$", onion);
            Assert.Equal([onion], await hosts.GetOnionAddressesAsync(host.Id));
            Assert.Contains($"server_name onion.example.test {onion};", File.ReadAllText($"{dir}/conf.d/proxy-host-{host.Id}.conf"));

            Assert.True(await hosts.DeleteAsync(host.Id));
            Assert.Empty(JsonNode.Parse(File.ReadAllText($"{dir}/torbond/torbond-config.json"))!["hiddenServices"]!.AsArray());
        }
        finally
        {
            ApiFixture.Run("kill", $"{torBond.Id}");
            torBond.WaitForExit();
        }
    }

    [Fact]
    public async Task The_gateway_page_reads_the_gateway_status_the_API_sends()
    {
        var tor = new TorClientService(await this.fixture.SignInAsync("gateway@example.test"));

        await tor.SetGatewayModeAsync(true);
        var status = (await tor.GetGatewayStatusAsync())!;
        await tor.SetGatewayModeAsync(false);

        Assert.True(status.GatewayEnabled);
        Assert.Equal("0.0.0.0", status.BindAddress);
        Assert.Equal(19050, status.PrimaryPort);
        Assert.Equal($"socks5://{status.Hostname}:19050", status.ConnectionString);
    }
}
