/*
 * Models the HAProxy side of the proxy. HaProxySettings holds process-wide defaults. Each SniRoute
 * entity maps one SNI hostname on a listen port to a backend, and can point at a stored
 * Certificate and an owning User. HaProxyStatus and HaProxyStats carry process state and live
 * counters back out. Within HaProxyStats, BackendStats reuses every FrontendStats field and adds a
 * health flag.
 */
namespace GARVIRIO.NET.Core.Entities;

/// <summary>
/// Global HAProxy settings (single row).
/// </summary>
public class HaProxySettings : BaseEntity
{
    public bool Enabled { get; set; }
    public string ConfigPath { get; set; } = "/etc/haproxy/haproxy.cfg";
    public int GlobalMaxConnections { get; set; } = 10000;
    /// <summary>
    /// By their names, these three default timeouts are in milliseconds (5000 is five seconds),
    /// while SniRoute's own timeouts are named in seconds.
    /// </summary>
    public int DefaultConnectTimeoutMs { get; set; } = 5000;
    public int DefaultClientTimeoutMs { get; set; } = 50000;
    public int DefaultServerTimeoutMs { get; set; } = 50000;
    public bool StatsEnabled { get; set; } = true;
    public int StatsPort { get; set; } = 8404;
    /// <summary>
    /// The stats listener binds to loopback by default, so only the same machine can reach port
    /// 8404 unless this address is changed.
    /// </summary>
    public string StatsBindAddress { get; set; } = "127.0.0.1";
    public bool LogConnectionMetadata { get; set; }
    public int LogRetentionDays { get; set; } = 7;
    public bool RejectUnmatchedSni { get; set; } = true;
    public int DefaultHealthCheckIntervalSeconds { get; set; } = 5;

    /// <summary>
    /// "auto", "docker" or "systemd".
    /// </summary>
    public string ProcessMode { get; set; } = "auto";
}

/// <summary>
/// An HAProxy route: connections on ListenPort whose TLS SNI matches SniHostname go to the backend.
/// </summary>
public class SniRoute : BaseEntity
{
    public int ListenPort { get; set; }
    public string SniHostname { get; set; } = string.Empty;
    public string BackendHost { get; set; } = string.Empty;
    public int BackendPort { get; set; }
    public string BackendProtocol { get; set; } = "tcp";
    public bool TerminateTls { get; set; }
    /// <summary>
    /// Nullable, so a route may carry no certificate whether or not TerminateTls is set.
    /// </summary>
    public int? CertificateId { get; set; }
    public Certificate? Certificate { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>
    /// Per-route limits are nullable; null leaves the route without its own value for that limit.
    /// </summary>
    public int? MaxConnections { get; set; }
    public int? ConnectTimeoutSeconds { get; set; }
    public int? TimeoutSeconds { get; set; }
    public int? HealthCheckIntervalSeconds { get; set; }
    public string HealthCheckType { get; set; } = "tcp";
    public string? Label { get; set; }
    public bool Enabled { get; set; } = true;
    public int UserId { get; set; }
    public User? User { get; set; }
}

/// <summary>
/// State of the HAProxy process.
/// </summary>
public class HaProxyStatus
{
    public bool IsRunning { get; set; }
    public string? Version { get; set; }
    public TimeSpan? Uptime { get; set; }
    public int? ProcessId { get; set; }
    public int ActiveConnections { get; set; }
    public string? ErrorMessage { get; set; }
    public bool? LastConfigTestSuccess { get; set; }
    public string? LastConfigTestError { get; set; }
}

/// <summary>
/// Live HAProxy statistics read from the stats socket.
/// </summary>
public class HaProxyStats
{
    public long CurrentSessions { get; set; }
    public long TotalSessions { get; set; }
    public long BytesIn { get; set; }
    public long BytesOut { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so callers can enumerate them without a null check.
    /// </summary>
    public List<FrontendStats> Frontends { get; set; } = new();
    public List<BackendStats> Backends { get; set; } = new();
}

/// <summary>
/// Statistics of one HAProxy frontend.
/// </summary>
public class FrontendStats
{
    public string Name { get; set; } = string.Empty;
    public long CurrentSessions { get; set; }
    public long TotalSessions { get; set; }
    public long BytesIn { get; set; }
    public long BytesOut { get; set; }
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// Statistics of one HAProxy backend.
/// </summary>
public class BackendStats : FrontendStats
{
    public bool IsHealthy { get; set; }
}
