using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GARVIRIO.NET.Tor.Interfaces;
using GARVIRIO.NET.Tor.Models;

namespace GARVIRIO.NET.Tor.Services;

/// <summary>
/// Picks among the circuit manager's healthy circuits: active ones with fewer than MaxFailures
/// consecutive failures. Every pick counts as one request on the chosen circuit.
/// </summary>
public class TorLoadBalancer : ITorLoadBalancer
{
    private readonly ILogger<TorLoadBalancer> _logger;
    private readonly ITorCircuitManager _circuitManager;
    private readonly IOptionsMonitor<TorSettings> _settingsMonitor;
    private int _roundRobinIndex = -1;

    public TorLoadBalancer(
        ILogger<TorLoadBalancer> logger,
        ITorCircuitManager circuitManager,
        IOptionsMonitor<TorSettings> settingsMonitor)
    {
        _logger = logger;
        _circuitManager = circuitManager;
        _settingsMonitor = settingsMonitor;
    }

    public Task<TorCircuit?> GetNextCircuitAsync()
    {
        return GetCircuitAsync(RoutingMode.RoundRobin);
    }

    public Task<TorCircuit?> GetBestCircuitAsync()
    {
        return GetCircuitAsync(RoutingMode.BestLatency);
    }

    /// <summary>
    /// RoundRobin cycles through the healthy circuits in SOCKS port order, LeastConnections takes
    /// the one with the fewest requests, BestLatency the lowest measured latency (untested circuits
    /// last), Random any.
    /// </summary>
    public async Task<TorCircuit?> GetCircuitAsync(RoutingMode mode)
    {
        var circuits = await GetHealthyCircuitsAsync();
        if (circuits.Count == 0)
        {
            _logger.LogWarning("No healthy Tor circuit available for {Mode} routing", mode);
            return null;
        }

        var circuit = mode switch
        {
            RoutingMode.LeastConnections => circuits.MinBy(c => c.TotalRequests)!,
            RoutingMode.BestLatency => circuits.MinBy(c => c.LastLatency == TimeSpan.Zero ? TimeSpan.MaxValue : c.LastLatency)!,
            RoutingMode.Random => circuits[Random.Shared.Next(circuits.Count)],
            _ => circuits[(int)((uint)Interlocked.Increment(ref _roundRobinIndex) % circuits.Count)]
        };

        circuit.TotalRequests++;
        return circuit;
    }

    public async Task UpdateCircuitHealthAsync(string circuitId, bool isHealthy, TimeSpan latency)
    {
        var circuit = await _circuitManager.GetCircuitAsync(circuitId);
        if (circuit == null)
        {
            return;
        }

        circuit.LastHealthCheck = DateTime.UtcNow;
        circuit.LastLatency = latency;
        circuit.FailureCount = isHealthy ? 0 : circuit.FailureCount + 1;
        if (circuit.IsActive)
        {
            circuit.Status = isHealthy ? TorCircuitStatus.Active : TorCircuitStatus.Degraded;
        }
    }

    public async Task<List<TorCircuit>> GetHealthyCircuitsAsync()
    {
        var maxFailures = _settingsMonitor.CurrentValue.MaxFailures;
        var circuits = await _circuitManager.GetActiveCircuitsAsync();
        return circuits.Where(c => c.FailureCount < maxFailures).ToList();
    }

    /// <summary>
    /// Stops every circuit that is not healthy, including failed ones that are no longer active.
    /// </summary>
    public async Task RemoveUnhealthyCircuitsAsync()
    {
        var healthy = (await GetHealthyCircuitsAsync()).Select(c => c.Id).ToHashSet();
        foreach (var circuit in await _circuitManager.GetAllCircuitsAsync())
        {
            if (!healthy.Contains(circuit.Id))
            {
                _logger.LogInformation("Removing unhealthy Tor circuit {CircuitId}", circuit.Id);
                await _circuitManager.StopCircuitAsync(circuit.Id);
            }
        }
    }

    /// <summary>
    /// Restarts every unhealthy circuit in place, so the pool keeps its size, and clears the
    /// request counts that LeastConnections compares.
    /// </summary>
    public async Task RebalanceCircuitsAsync()
    {
        var healthy = (await GetHealthyCircuitsAsync()).Select(c => c.Id).ToHashSet();
        foreach (var circuit in await _circuitManager.GetAllCircuitsAsync())
        {
            circuit.TotalRequests = 0;
            if (!healthy.Contains(circuit.Id))
            {
                circuit.FailureCount = 0;
                await _circuitManager.RestartCircuitAsync(circuit.Id);
            }
        }
    }
}
