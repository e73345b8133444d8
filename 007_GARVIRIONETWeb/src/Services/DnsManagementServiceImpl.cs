/*
 * Data shapes for the nginx configuration and Tor parts of the web client: a configuration file
 * response, Tor status, circuits, settings and a settings update, hidden services, diagnostics,
 * outbound routing hosts and gateway status. None of them has any logic. Their initializers supply
 * the value whenever a field is not set, whether by code or by a JSON key. The update request
 * makes every field nullable, so a caller can leave any of them unset. The other classes use
 * non-null defaults for their strings and collections.
 */
using GARVIRIO.NET.Shared.DTOs;
using System.Net.Http.Json;

namespace GARVIRIO.NET.Web.Services;

/// <summary>
/// Nginx configuration response
/// </summary>
public class NginxConfigResponse
{
    /// <summary>
    /// NginxConfigFileService also builds this class itself on failure, setting only Message.
    /// Exists is then false and Content and ConfigPath are empty, so callers must check Exists
    /// before using Content.
    /// </summary>
    public bool Exists { get; set; }
    public string Content { get; set; } = string.Empty;
    public string ConfigPath { get; set; } = string.Empty;
    /// <summary>
    /// On a successful load this holds whatever the server sent. On a failed one it holds the
    /// client's error text, including the exception message.
    /// </summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Tor status information
/// </summary>
public class TorStatusDto
{
    public bool Enabled { get; set; }
    public bool IsRunning { get; set; }
    public int ActiveCircuits { get; set; }
    public int HealthyCircuits { get; set; }
    public int HiddenServices { get; set; }
    public TimeSpan Uptime { get; set; }
    public double AverageLatencyMs { get; set; }
    public DateTime? LastHealthCheck { get; set; }
}

/// <summary>
/// Tor circuit information (for display)
/// </summary>
public class TorCircuitDto
{
    public string Id { get; set; } = string.Empty;
    public int SocksPort { get; set; }
    public int ControlPort { get; set; }
    public bool IsActive { get; set; }
    public int BootstrapProgress { get; set; }
    public DateTime LastHealthCheck { get; set; }
    public double LastLatencyMs { get; set; }
    public int FailureCount { get; set; }
    public long TotalRequests { get; set; }
    public DateTime? StartedAt { get; set; }
    public string Host { get; set; } = "127.0.0.1";
    public string Status { get; set; } = "Stopped";
}

/// <summary>
/// Tor settings information
/// </summary>
public class TorSettingsDto
{
    public bool Enabled { get; set; }
    /// <summary>
    /// These defaults apply when the settings JSON omits a field: executable "tor", the data
    /// directory shown, ports 9050 and 9051, 3 of at most 10 circuits, and a 60-second bootstrap
    /// timeout.
    /// </summary>
    public string TorExecutablePath { get; set; } = "tor";
    public string DataDirectory { get; set; } = "/var/lib/solmerex/tor";
    public int StartingSocksPort { get; set; } = 9050;
    public int StartingControlPort { get; set; } = 9051;
    public int DefaultCircuitCount { get; set; } = 3;
    public int MaxCircuitCount { get; set; } = 10;
    public int BootstrapTimeoutSeconds { get; set; } = 60;
    public int HealthCheckIntervalSeconds { get; set; } = 30;
    public int MaxLatencyMs { get; set; } = 5000;
    public int MaxFailures { get; set; } = 3;
    public bool AutoRestartOnFailure { get; set; } = true;
    public bool EnableDnsOverTor { get; set; } = false;
    public bool VerboseLogging { get; set; } = false;
    /// <summary>
    /// This property has no initializer, so it is false unless set, just like Enabled.
    /// </summary>
    public bool GatewayModeEnabled { get; set; }
    public string SocksBindAddress { get; set; } = "127.0.0.1";
}

/// <summary>
/// Tor settings update request
/// </summary>
public class TorSettingsUpdateDto
{
    /// <summary>
    /// Every field is nullable, so a request can carry any subset of them. What a null field means
    /// is left to the receiver of the request.
    /// </summary>
    public bool? Enabled { get; set; }
    public int? DefaultCircuitCount { get; set; }
    public int? BootstrapTimeoutSeconds { get; set; }
    public int? HealthCheckIntervalSeconds { get; set; }
    public int? MaxLatencyMs { get; set; }
    public int? MaxFailures { get; set; }
    public bool? EnableDnsOverTor { get; set; }
    public bool? AutoRestartOnFailure { get; set; }
    public bool? VerboseLogging { get; set; }
}

/// <summary>
/// Hidden service information
/// </summary>
public class HiddenServiceDto
{
    public int Id { get; set; }
    /// <summary>
    /// Both the onion address and the port are nullable and may be absent for an entry. DomainNames
    /// is never left unset by default, because it starts as an empty array.
    /// </summary>
    public string? OnionAddress { get; set; }
    public string[] DomainNames { get; set; } = Array.Empty<string>();
    public int? HiddenServicePort { get; set; }
    public bool Enabled { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Tor bond diagnostic information
/// </summary>
public class TorBondDiagnosticsDto
{
    public bool Enabled { get; set; }
    public string DataDirectory { get; set; } = string.Empty;
    public bool DataDirectoryExists { get; set; }
    public string ConfigDirectory { get; set; } = string.Empty;
    public bool ConfigDirectoryExists { get; set; }
    /// <summary>
    /// Both lists start empty, so a diagnostics response that omits them still iterates without a
    /// null check.
    /// </summary>
    public List<string> CircuitDirectoriesFound { get; set; } = new();
    public int StartingSocksPort { get; set; }
    public int CircuitCount { get; set; }
    public bool IsRunning { get; set; }
    public List<string> HiddenServicesFound { get; set; } = new();
}

/// <summary>
/// Tor outbound routing host information
/// </summary>
public class OutboundRoutingHostDto
{
    public int Id { get; set; }
    public string[] DomainNames { get; set; } = Array.Empty<string>();
    public string ForwardHost { get; set; } = string.Empty;
    public int ForwardPort { get; set; }
    public bool TorOutboundEnabled { get; set; }
    public int ActiveCircuitCount { get; set; }
    /// <summary>
    /// "Unknown" is the value a host shows when no status is supplied.
    /// </summary>
    public string Status { get; set; } = "Unknown";
    public DateTime? LastRequestAt { get; set; }
}

/// <summary>
/// Tor gateway status
/// </summary>
public class TorGatewayStatusDto
{
    public bool GatewayEnabled { get; set; }
    public int PrimaryPort { get; set; }
    public string BindAddress { get; set; } = "127.0.0.1";
    public string Hostname { get; set; } = "garvirio-net";
    public List<int> Ports { get; set; } = new();
    public bool IsRunning { get; set; }
    public int ActiveCircuits { get; set; }
    public int HealthyCircuits { get; set; }
    public string ConnectionString { get; set; } = string.Empty;
}
