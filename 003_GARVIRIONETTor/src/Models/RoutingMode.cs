namespace GARVIRIO.NET.Tor.Models;

/// <summary>
/// Load balancing algorithms for circuit selection
/// </summary>
public enum RoutingMode
{
    /// <summary>
    /// Round-robin load balancing across all available circuits
    /// </summary>
    RoundRobin,

    /// <summary>
    /// Least connections load balancing
    /// </summary>
    LeastConnections,

    /// <summary>
    /// Best latency-based selection
    /// </summary>
    BestLatency,

    /// <summary>
    /// Random selection from available circuits
    /// </summary>
    Random
}
