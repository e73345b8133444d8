using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using GARVIRIO.NET.Tor.Models;
using GARVIRIO.NET.Tor.Services;

namespace GARVIRIO.NET.Tests.Tor;

/// <summary>
/// Runs Debian's tor (installed by .ci/run). Without internet tor never bootstraps, but it opens
/// its listeners, which is all a circuit needs to be active.
/// </summary>
public class TorCircuitManagerTests : IDisposable
{
    private readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "tor-tests-" + Guid.NewGuid().ToString("N"));
    private readonly TorCircuitManager manager = new(
        NullLogger<TorCircuitManager>.Instance,
        new ServiceCollection().AddOptions().BuildServiceProvider().GetRequiredService<IOptionsMonitor<TorSettings>>());

    public void Dispose()
    {
        this.manager.Dispose();
        Directory.Delete(this.dataDirectory, recursive: true);
    }

    private TorCircuit NewCircuit(int socksPort) => new()
    {
        SocksPort = socksPort,
        ControlPort = socksPort + 1,
        DataDirectory = Path.Combine(this.dataDirectory, $"circuit_{socksPort}")
    };

    [Fact]
    public async Task StartCircuit_OnATakenPort_FailsAndStaysListedAsFailed()
    {
        var listener = new TcpListener(IPAddress.Loopback, 29160);
        listener.Start();
        try
        {
            var circuit = this.NewCircuit(29160);

            Assert.False(await this.manager.StartCircuitAsync(circuit));
            Assert.Equal(TorCircuitStatus.Failed, (await this.manager.GetCircuitAsync(circuit.Id))!.Status);
            Assert.Empty(await this.manager.GetActiveCircuitsAsync());
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task TorProcessDying_IsCountedAndRestarted()
    {
        var circuit = this.NewCircuit(29170);
        Assert.True(await this.manager.StartCircuitAsync(circuit));
        var firstPid = circuit.TorProcess!.Id;

        circuit.TorProcess.Kill();
        for (var i = 0; i < 50 && !(circuit.IsActive && circuit.TorProcess?.Id != firstPid); i++)
        {
            await Task.Delay(200);
        }

        Assert.Equal(1, circuit.FailureCount);
        Assert.True(circuit.IsActive);
        Assert.NotEqual(firstPid, circuit.TorProcess!.Id);
    }
}
