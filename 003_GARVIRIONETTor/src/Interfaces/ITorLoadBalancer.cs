using GARVIRIO.NET.Tor.Models;

namespace GARVIRIO.NET.Tor.Interfaces;

/// <summary>
/// Interface for load balancing across multiple Tor circuits
/// </summary>
public interface ITorLoadBalancer
{
    /// <summary>
    /// Gets the next circuit using round-robin algorithm
    /// </summary>
    /// <returns>Next available circuit</returns>
    Task<TorCircuit?> GetNextCircuitAsync();

    /// <summary>
    /// Gets the best performing circuit based on latency and health
    /// </summary>
    /// <returns>Best circuit</returns>
    Task<TorCircuit?> GetBestCircuitAsync();

    /// <summary>
    /// Gets a circuit using a specific routing strategy
    /// </summary>
    /// <param name="mode">Routing mode to use</param>
    /// <returns>Circuit based on routing strategy</returns>
    Task<TorCircuit?> GetCircuitAsync(RoutingMode mode);

    /// <summary>
    /// Updates circuit health metrics
    /// </summary>
    /// <param name="circuitId">Circuit to update</param>
    /// <param name="isHealthy">Health status</param>
    /// <param name="latency">Measured latency</param>
    Task UpdateCircuitHealthAsync(string circuitId, bool isHealthy, TimeSpan latency);

    /// <summary>
    /// Gets circuits that are healthy and available
    /// </summary>
    /// <returns>List of healthy circuits</returns>
    Task<List<TorCircuit>> GetHealthyCircuitsAsync();

    /// <summary>
    /// Removes failed circuits from the pool
    /// </summary>
    Task RemoveUnhealthyCircuitsAsync();

    /// <summary>
    /// Rebalances circuits across destinations
    /// </summary>
    Task RebalanceCircuitsAsync();
}
