using Microsoft.AspNetCore.SignalR;

namespace GARVIRIO.NET.Infrastructure.Hubs;

/// <summary>
/// Events the web UI's Tor pages listen for on /hubs/tor.
/// </summary>
public interface ITorHubClient
{
    Task ReceiveServiceStatusChanged(TorServiceStatusDto status);
    Task ReceiveCircuitStatusChanged(string circuitId, string status, CircuitMetricsDto metrics);
    Task ReceiveCircuitHealthUpdate(string circuitId, double latencyMs, int failureCount);
    Task ReceiveCircuitCreated(TorCircuitInfoDto circuit);
    Task ReceiveCircuitRemoved(string circuitId);
}

/// <summary>
/// Push-only hub (/hubs/tor): <see cref="Services.TorEventBroadcaster"/> sends Tor events to every
/// connected client; clients invoke nothing.
/// </summary>
public class TorHub : Hub<ITorHubClient>
{
}

/// <summary>
/// Overall Tor service status, sent with ReceiveServiceStatusChanged.
/// </summary>
public class TorServiceStatusDto
{
    public bool Enabled { get; set; }
    public bool IsRunning { get; set; }
    public int ActiveCircuits { get; set; }
    public int HealthyCircuits { get; set; }
    public int HiddenServices { get; set; }
    public double AverageLatencyMs { get; set; }
    public TimeSpan Uptime { get; set; }
}

/// <summary>
/// Measurements of one circuit, sent with ReceiveCircuitStatusChanged.
/// </summary>
public class CircuitMetricsDto
{
    public int BootstrapProgress { get; set; }
    public double LastLatencyMs { get; set; }
    public int FailureCount { get; set; }
    public long TotalRequests { get; set; }
    public long TotalBytesTransferred { get; set; }
    public DateTime LastHealthCheck { get; set; }
}

/// <summary>
/// A newly created circuit, sent with ReceiveCircuitCreated.
/// </summary>
public class TorCircuitInfoDto
{
    public string Id { get; set; } = string.Empty;
    public int SocksPort { get; set; }
    public int ControlPort { get; set; }
    public string Status { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime? StartedAt { get; set; }
}
