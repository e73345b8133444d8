using System.Diagnostics;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Tests.Api;
using GARVIRIO.NET.Web.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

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
    public async Task Enabling_a_hidden_service_gives_the_onion_address_TorBond_made()
    {
        var tor = new TorClientService(await this.fixture.SignInAsync("onion@example.test"));
        var host = new ProxyHost { DomainNames = ["onion.example.test"], ForwardHost = "127.0.0.1", ForwardPort = 8080 };
        using (var scope = this.fixture.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            db.ProxyHosts.Add(host);
            await db.SaveChangesAsync();
        }

        var dir = this.fixture.Dir;
        using var torBond = Process.Start(Path.Combine(AppContext.BaseDirectory, "TorBond"),
            ["--config-dir", $"{dir}/torbond", "--data-dir", $"{dir}/tor-data", "--socks-port", "19150", "--control-port", "19160", "--count", "1"]);
        try
        {
            var onion = await tor.EnableHiddenServiceAsync(host.Id);

            Assert.Matches("^[a-z2-7]{56}\\.onion$", onion);
            Assert.Equal(File.ReadAllText($"{dir}/tor-data/tor_19150/hs_host_{host.Id}/hostname").Trim(), onion);
        }
        finally
        {
            ApiFixture.Run("kill", $"{torBond.Id}");
            torBond.WaitForExit();
        }
    }
}
