using System.Text.Json.Serialization;

namespace GARVIRIO.NET.Tor.Models;

/// <summary>
/// Tor configuration and settings
/// </summary>
public class TorSettings
{
    /// <summary>
    /// Whether Tor SOCKS5 proxy integration is enabled
    /// </summary>
    public bool Enabled { get; set; }
    
    /// <summary>
    /// Path to the tor executable
    /// </summary>
    public string TorExecutablePath { get; set; } = "tor";
    
    /// <summary>
    /// Root directory for Tor data and configurations
    /// </summary>
    public string DataDirectory { get; set; } = "/var/lib/solmerex/tor";
    
    /// <summary>
    /// Starting SOCKS port for circuit assignment
    /// </summary>
    public int StartingSocksPort { get; set; } = 9050;
    
    /// <summary>
    /// Starting control port for circuit management
    /// </summary>
    public int StartingControlPort { get; set; } = 9051;
    
    /// <summary>
    /// Number of circuits to create initially
    /// </summary>
    public int DefaultCircuitCount { get; set; } = 3;
    
    /// <summary>
    /// Maximum number of concurrent circuits allowed
    /// </summary>
    public int MaxCircuitCount { get; set; } = 10;
    
    /// <summary>
    /// Timeout for Tor bootstrap in seconds
    /// </summary>
    public int BootstrapTimeoutSeconds { get; set; } = 60;
    
    /// <summary>
    /// Interval between health checks in seconds
    /// </summary>
    public int HealthCheckIntervalSeconds { get; set; } = 30;
    
    /// <summary>
    /// Maximum allowed latency in milliseconds before marking circuit unhealthy
    /// </summary>
    public int MaxLatencyMs { get; set; } = 5000;
    
    /// <summary>
    /// Number of consecutive failures before replacing a circuit
    /// </summary>
    public int MaxFailures { get; set; } = 3;
    
    /// <summary>
    /// Enable DNS resolution through Tor to prevent DNS leaks
    /// </summary>
    public bool EnableDnsOverTor { get; set; }
    
    /// <summary>
    /// Automatically restart failed circuits
    /// </summary>
    public bool AutoRestartOnFailure { get; set; } = true;
    
    /// <summary>
    /// Enable verbose Tor process logging
    /// </summary>
    public bool VerboseLogging { get; set; }
    
    // ==================== NETWORK / BIND SETTINGS ====================

    /// <summary>
    /// Address the SOCKS5 proxy binds to on each circuit.
    /// Defaults to 127.0.0.1 for safety (loopback only, not exposed to network).
    /// Set to 0.0.0.0 only when Tor is running as a Docker sidecar or gateway
    /// and other containers/hosts need to reach the SOCKS5 proxy on a shared network.
    /// </summary>
    public string SocksBindAddress { get; set; } = "127.0.0.1";

    /// <summary>
    /// When enabled, Tor acts as an outbound proxy/gateway:
    /// - SOCKS5 bind address is set to 0.0.0.0 so it's reachable from Docker networks
    /// When disabled, Tor runs process-local with loopback-only binding (127.0.0.1).
    /// </summary>
    public bool GatewayModeEnabled { get; set; }
}

/// <summary>
/// Tor status information
/// </summary>
public class TorStatus
{
    /// <summary>
    /// Whether Tor integration is enabled
    /// </summary>
    public bool Enabled { get; set; }
    
    /// <summary>
    /// Whether the Tor service is currently running
    /// </summary>
    public bool IsRunning { get; set; }
    
    /// <summary>
    /// Tor version
    /// </summary>
    public string? Version { get; set; }
    
    /// <summary>
    /// Number of active circuits
    /// </summary>
    public int ActiveCircuits { get; set; }
    
    /// <summary>
    /// Number of healthy circuits
    /// </summary>
    public int HealthyCircuits { get; set; }
    
    /// <summary>
    /// Number of hidden services
    /// </summary>
    public int HiddenServices { get; set; }
    
    /// <summary>
    /// Average latency across all circuits in milliseconds
    /// </summary>
    public double AverageLatencyMs { get; set; }
    
    /// <summary>
    /// Total bandwidth in bytes per second
    /// </summary>
    public long BandwidthBytesPerSecond { get; set; }
    
    /// <summary>
    /// Service uptime
    /// </summary>
    public TimeSpan Uptime { get; set; }
    
    /// <summary>
    /// Time of last health check
    /// </summary>
    public DateTime? LastHealthCheck { get; set; }
    
    /// <summary>
    /// Error message if Tor is not running properly
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Partial update request for Tor settings
/// Only non-null fields will be updated
/// </summary>
public class TorSettingsUpdateRequest
{
    /// <summary>
    /// Enable or disable Tor integration
    /// </summary>
    public bool? Enabled { get; set; }

    /// <summary>
    /// Number of initial circuits to create
    /// </summary>
    public int? DefaultCircuitCount { get; set; }

    /// <summary>
    /// Maximum number of concurrent circuits allowed
    /// </summary>
    public int? MaxCircuitCount { get; set; }

    /// <summary>
    /// Timeout for Tor bootstrap in seconds
    /// </summary>
    public int? BootstrapTimeoutSeconds { get; set; }

    /// <summary>
    /// Interval between health checks in seconds
    /// </summary>
    public int? HealthCheckIntervalSeconds { get; set; }

    /// <summary>
    /// Maximum allowed latency in milliseconds
    /// </summary>
    public int? MaxLatencyMs { get; set; }

    /// <summary>
    /// Number of consecutive failures before replacing a circuit
    /// </summary>
    public int? MaxFailures { get; set; }

    /// <summary>
    /// Enable DNS resolution through Tor
    /// </summary>
    public bool? EnableDnsOverTor { get; set; }

    /// <summary>
    /// Automatically restart failed circuits
    /// </summary>
    public bool? AutoRestartOnFailure { get; set; }

    /// <summary>
    /// Enable verbose Tor process logging
    /// </summary>
    public bool? VerboseLogging { get; set; }

    /// <summary>
    /// Enable Gateway Mode - Tor acts as a proxy for web servers
    /// </summary>
    public bool? GatewayModeEnabled { get; set; }
}
