using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Hubs;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Broadcasts Tor service events to SignalR clients.
/// </summary>
public class TorEventBroadcaster : ITorEventBroadcaster
{
    /// <summary>
    /// The typed hub client makes each Receive* call a method on ITorHubClient rather than a string
    /// method name.
    /// </summary>
    private readonly IHubContext<TorHub, ITorHubClient> hubContext;
    private readonly ILogger<TorEventBroadcaster> logger;

    public TorEventBroadcaster(
        IHubContext<TorHub, ITorHubClient> hubContext,
        ILogger<TorEventBroadcaster> logger)
    {
        this.hubContext = hubContext;
        this.logger = logger;
    }

    /// <summary>
    /// Broadcasts overall Tor service status to all connected clients.
    /// </summary>
    public async Task BroadcastServiceStatusAsync(
        bool enabled,
        bool isRunning,
        int activeCircuits,
        int healthyCircuits,
        int hiddenServices,
        double averageLatencyMs,
        TimeSpan uptime)
    {
        // Every broadcast method catches and logs its failures, so a SignalR error never reaches
        // the caller.
        try
        {
            var status = new TorServiceStatusDto
            {
                Enabled = enabled,
                IsRunning = isRunning,
                ActiveCircuits = activeCircuits,
                HealthyCircuits = healthyCircuits,
                HiddenServices = hiddenServices,
                AverageLatencyMs = averageLatencyMs,
                Uptime = uptime
            };

            // Clients.All sends to every connection on TorHub, with no group or user filtering.
            await hubContext.Clients.All.ReceiveServiceStatusChanged(status);
            logger.LogDebug("Broadcast Tor service status: Running={IsRunning}, Circuits={Active}/{Healthy}",
                isRunning, activeCircuits, healthyCircuits);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to broadcast Tor service status");
        }
    }

    /// <summary>
    /// Broadcasts circuit status change to all connected clients.
    /// </summary>
    public async Task BroadcastCircuitStatusAsync(
        string circuitId,
        string status,
        int bootstrapProgress,
        double lastLatencyMs,
        int failureCount,
        long totalRequests,
        long totalBytesTransferred,
        DateTime lastHealthCheck)
    {
        try
        {
            // The circuit ID and status travel as separate arguments, so the metrics DTO carries
            // only the measurements.
            var metrics = new CircuitMetricsDto
            {
                BootstrapProgress = bootstrapProgress,
                LastLatencyMs = lastLatencyMs,
                FailureCount = failureCount,
                TotalRequests = totalRequests,
                TotalBytesTransferred = totalBytesTransferred,
                LastHealthCheck = lastHealthCheck
            };

            await hubContext.Clients.All.ReceiveCircuitStatusChanged(
                circuitId,
                status,
                metrics);

            // [..8] needs an ID of at least 8 characters. A shorter or null ID throws here after
            // the send already happened, and the catch below logs it as a failed broadcast.
            logger.LogDebug("Broadcast circuit status: {CircuitId} -> {Status}, Latency={Latency}ms",
                circuitId[..8], status, lastLatencyMs);
        }
        catch (Exception ex)
        {
            // The full ID is logged here, so this line works for IDs of any length.
            logger.LogWarning(ex, "Failed to broadcast circuit status for {CircuitId}", circuitId);
        }
    }

    /// <summary>
    /// Broadcasts circuit health update (latency, failures) to all connected clients.
    /// </summary>
    public async Task BroadcastCircuitHealthUpdateAsync(
        string circuitId,
        double latencyMs,
        int failureCount)
    {
        try
        {
            // Health updates send raw values without a DTO, keeping the payload to the three
            // fields that change.
            await hubContext.Clients.All.ReceiveCircuitHealthUpdate(
                circuitId,
                latencyMs,
                failureCount);

            // As above, IDs shorter than 8 characters throw here after the send.
            logger.LogDebug("Broadcast circuit health: {CircuitId}, Latency={Latency}ms, Failures={Failures}",
                circuitId[..8], latencyMs, failureCount);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to broadcast circuit health for {CircuitId}", circuitId);
        }
    }

    /// <summary>
    /// Broadcasts circuit creation to all connected clients.
    /// </summary>
    public async Task BroadcastCircuitCreatedAsync(
        string circuitId,
        int socksPort,
        int controlPort,
        string status,
        bool isActive,
        DateTime? startedAt)
    {
        try
        {
            var circuit = new TorCircuitInfoDto
            {
                Id = circuitId,
                SocksPort = socksPort,
                ControlPort = controlPort,
                Status = status,
                IsActive = isActive,
                StartedAt = startedAt
            };

            await hubContext.Clients.All.ReceiveCircuitCreated(circuit);
            // As above, IDs shorter than 8 characters throw here after the send.
            logger.LogInformation("Broadcast circuit created: {CircuitId}", circuitId[..8]);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to broadcast circuit creation for {CircuitId}", circuitId);
        }
    }

    /// <summary>
    /// Broadcasts circuit removal to all connected clients.
    /// </summary>
    public async Task BroadcastCircuitRemovedAsync(string circuitId)
    {
        try
        {
            await hubContext.Clients.All.ReceiveCircuitRemoved(circuitId);
            // As above, IDs shorter than 8 characters throw here after the send.
            logger.LogInformation("Broadcast circuit removed: {CircuitId}", circuitId[..8]);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to broadcast circuit removal for {CircuitId}", circuitId);
        }
    }
}
