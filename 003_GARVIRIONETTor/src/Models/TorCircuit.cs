using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GARVIRIO.NET.Tor.Models;

/// <summary>
/// Represents a Tor circuit with its configuration and status
/// </summary>
public class TorCircuit
{
    /// <summary>
    /// Unique identifier for the circuit
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// The host where Tor is running (always localhost/127.0.0.1 for security)
    /// </summary>
    public string Host { get; set; } = "127.0.0.1";

    /// <summary>
    /// Bind address for the SOCKS5 proxy.
    /// Set to 0.0.0.0 when Tor is used as a Docker sidecar/gateway.
    /// </summary>
    [JsonIgnore]
    public string BindAddress { get; set; } = "127.0.0.1";

    /// <summary>
    /// SOCKS5 proxy port
    /// </summary>
    public int SocksPort { get; set; }

    /// <summary>
    /// Tor control port for managing circuits
    /// </summary>
    public int ControlPort { get; set; }

    /// <summary>
    /// Data directory for this Tor instance
    /// </summary>
    public string DataDirectory { get; set; } = string.Empty;

    /// <summary>
    /// The Tor process
    /// </summary>
    [JsonIgnore]
    public Process? TorProcess { get; set; }

    /// <summary>
    /// Whether the circuit is currently active and healthy
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Current status of the circuit
    /// </summary>
    public TorCircuitStatus Status { get; set; } = TorCircuitStatus.Stopped;

    /// <summary>
    /// Bootstrap percentage (0-100)
    /// </summary>
    public int BootstrapProgress { get; set; }

    /// <summary>
    /// Last time a health check was performed
    /// </summary>
    public DateTime LastHealthCheck { get; set; }

    /// <summary>
    /// Last measured latency through this circuit
    /// </summary>
    public TimeSpan LastLatency { get; set; }

    /// <summary>
    /// LastLatency in milliseconds, the name the web UI's circuit list reads
    /// </summary>
    public double LastLatencyMs => LastLatency.TotalMilliseconds;

    /// <summary>
    /// Number of consecutive failures
    /// </summary>
    public int FailureCount { get; set; }

    /// <summary>
    /// Total requests routed through this circuit
    /// </summary>
    public long TotalRequests { get; set; }

    /// <summary>
    /// Total bytes transferred through this circuit
    /// </summary>
    public long TotalBytesTransferred { get; set; }

    /// <summary>
    /// When the circuit was started
    /// </summary>
    public DateTime? StartedAt { get; set; }

    /// <summary>
    /// How long the circuit has been active
    /// </summary>
    [JsonIgnore]
    public TimeSpan Uptime => StartedAt.HasValue 
        ? DateTime.UtcNow - StartedAt.Value 
        : TimeSpan.Zero;

    /// <summary>
    /// Password hash for Tor control port authentication
    /// </summary>
    [JsonIgnore]
    public string? HashedControlPassword { get; set; }
}
