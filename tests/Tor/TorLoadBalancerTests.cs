using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using GARVIRIO.NET.Tor.Interfaces;
using GARVIRIO.NET.Tor.Models;
using GARVIRIO.NET.Tor.Services;

namespace GARVIRIO.NET.Tests.Tor;

/// <summary>
/// Circuit choice per RoutingMode over a fixed pool: A, B and C are healthy; D is not active and
/// E has reached MaxFailures (3), so neither may ever be picked.
/// </summary>
public class TorLoadBalancerTests
{
    private static TorLoadBalancer CreateBalancer() => new(
        NullLogger<TorLoadBalancer>.Instance,
        new PoolCircuitManager(
        [
            new() { Id = "A", IsActive = true, TotalRequests = 2, LastLatency = TimeSpan.FromMilliseconds(200) },
            new() { Id = "B", IsActive = true, TotalRequests = 9, LastLatency = TimeSpan.FromMilliseconds(50) },
            new() { Id = "C", IsActive = true, TotalRequests = 1 },
            new() { Id = "D", IsActive = false, LastLatency = TimeSpan.FromMilliseconds(1) },
            new() { Id = "E", IsActive = true, FailureCount = 3, LastLatency = TimeSpan.FromMilliseconds(1) }
        ]),
        new ServiceCollection().AddOptions().BuildServiceProvider().GetRequiredService<IOptionsMonitor<TorSettings>>());

    [Theory]
    [InlineData(RoutingMode.RoundRobin, "A,B,C,A")]
    // Each pick counts a request: C goes 1 -> 2, then A (2) comes first among the least used.
    [InlineData(RoutingMode.LeastConnections, "C,A,C,A")]
    // Untested C (zero latency) comes last, not first.
    [InlineData(RoutingMode.BestLatency, "B,B,B,B")]
    public async Task GetCircuitAsync_PicksByRoutingMode(RoutingMode mode, string expected)
    {
        var balancer = CreateBalancer();
        var picks = new List<string>();
        for (var i = 0; i < 4; i++)
        {
            picks.Add((await balancer.GetCircuitAsync(mode))!.Id);
        }

        Assert.Equal(expected, string.Join(",", picks));
    }

    [Fact]
    public async Task GetCircuitAsync_Random_NeverPicksInactiveOrFailingCircuits()
    {
        var balancer = CreateBalancer();
        for (var i = 0; i < 50; i++)
        {
            Assert.Contains((await balancer.GetCircuitAsync(RoutingMode.Random))!.Id, new[] { "A", "B", "C" });
        }
    }

    /// <summary>
    /// Holds a fixed pool; only the reads the balancer's picks use are answered.
    /// </summary>
    private sealed class PoolCircuitManager(List<TorCircuit> circuits) : ITorCircuitManager
    {
        public Task<List<TorCircuit>> GetAllCircuitsAsync() => Task.FromResult(circuits);
        public Task<List<TorCircuit>> GetActiveCircuitsAsync() => Task.FromResult(circuits.Where(c => c.IsActive).ToList());
        public Task<TorCircuit?> GetCircuitAsync(string circuitId) => Task.FromResult(circuits.FirstOrDefault(c => c.Id == circuitId));
        public Task<bool> StartCircuitAsync(TorCircuit circuit) => throw new NotSupportedException();
        public Task<bool> StopCircuitAsync(string circuitId) => throw new NotSupportedException();
        public Task<bool> TestCircuitLatencyAsync(string circuitId) => throw new NotSupportedException();
        public Task<bool> RestartCircuitAsync(string circuitId) => throw new NotSupportedException();
        public Task ShutdownAllAsync() => throw new NotSupportedException();
        public Task<Dictionary<string, string>> GetOnionAddressesAsync(string circuitId) => throw new NotSupportedException();
    }
}
