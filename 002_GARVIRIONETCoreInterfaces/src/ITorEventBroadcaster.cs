namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Each broadcast passes plain values rather than an entity. Circuits are identified by a string
/// circuitId throughout, latencies are milliseconds as double, and uptime is a TimeSpan.
/// </summary>
public interface ITorEventBroadcaster
{
    /// <summary>
    /// Broadcast Tor service status update to all connected clients.
    /// </summary>
    Task BroadcastServiceStatusAsync(bool enabled, bool isRunning, int activeCircuits, int healthyCircuits, int hiddenServices, double averageLatencyMs, TimeSpan uptime);

    /// <summary>
    /// Broadcast circuit status update to all connected clients.
    /// </summary>
    Task BroadcastCircuitStatusAsync(string circuitId, string status, int bootstrapProgress, double lastLatencyMs, int failureCount, long totalRequests, long totalBytesTransferred, DateTime lastHealthCheck);

    /// <summary>
    /// Broadcast circuit health update to all connected clients.
    /// </summary>
    Task BroadcastCircuitHealthUpdateAsync(string circuitId, double latencyMs, int failureCount);

    /// <summary>
    /// Broadcast circuit creation to all connected clients.
    /// </summary>
    Task BroadcastCircuitCreatedAsync(string circuitId, int socksPort, int controlPort, string status, bool isActive, DateTime? startedAt);

    /// <summary>
    /// Broadcast circuit removal to all connected clients.
    /// </summary>
    Task BroadcastCircuitRemovedAsync(string circuitId);
}
