namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Request to update HAProxy subsystem settings.
/// </summary>
public record UpdateHaProxySettingsDto(
    bool? Enabled,
    string? ConfigPath,
    int? GlobalMaxConnections,
    int? DefaultConnectTimeoutMs,
    int? DefaultClientTimeoutMs,
    int? DefaultServerTimeoutMs,
    bool? StatsEnabled,
    int? StatsPort,
    string? StatsBindAddress,
    bool? LogConnectionMetadata,
    int? LogRetentionDays,
    bool? RejectUnmatchedSni,
    int? DefaultHealthCheckIntervalSeconds,
    string? ProcessMode)
{
    /// <summary>
    /// Gets optional override for enabling/disabling HAProxy control.
    /// If specified, overrides EnableHaProxy AppSetting.
    /// </summary>
    public bool? Enabled { get; init; } = Enabled;

    /// <summary>
    /// Gets configuration file path to regenerate.
    /// </summary>
    public string? ConfigPath { get; init; } = ConfigPath;

    /// <summary>
    /// Gets global maximum connections limit for HAProxy.
    /// </summary>
    public int? GlobalMaxConnections { get; init; } = GlobalMaxConnections;

    /// <summary>
    /// Gets defaults timeout connect (milliseconds).
    /// </summary>
    public int? DefaultConnectTimeoutMs { get; init; } = DefaultConnectTimeoutMs;

    /// <summary>
    /// Gets defaults timeout client (milliseconds).
    /// </summary>
    public int? DefaultClientTimeoutMs { get; init; } = DefaultClientTimeoutMs;

    /// <summary>
    /// Gets defaults timeout server (milliseconds).
    /// </summary>
    public int? DefaultServerTimeoutMs { get; init; } = DefaultServerTimeoutMs;

    /// <summary>
    /// Gets whether statistics endpoint is enabled (Unix socket).
    /// </summary>
    public bool? StatsEnabled { get; init; } = StatsEnabled;

    /// <summary>
    /// Gets the stats WebSocket reader port.
    /// </summary>
    public int? StatsPort { get; init; } = StatsPort;

    /// <summary>
    /// Gets the stats WebSocket reader bind address.
    /// </summary>
    public string? StatsBindAddress { get; init; } = StatsBindAddress;

    /// <summary>
    /// Gets whether TCP connection metadata should be logged to the DB.
    /// </summary>
    public bool? LogConnectionMetadata { get; init; } = LogConnectionMetadata;

    /// <summary>
    /// Gets how many days of TCP connection log history to retain.
    /// </summary>
    public int? LogRetentionDays { get; init; } = LogRetentionDays;

    /// <summary>
    /// Gets whether connections with unrecognised SNI hostnames should be rejected outright.
    /// </summary>
    public bool? RejectUnmatchedSni { get; init; } = RejectUnmatchedSni;

    /// <summary>
    /// Gets the default health check interval in seconds.
    /// </summary>
    public int? DefaultHealthCheckIntervalSeconds { get; init; } = DefaultHealthCheckIntervalSeconds;

    /// <summary>
    /// Gets the process launch mode: <c>"ExternalSocket"</c> or <c>"ManagedProcess"</c>.
    /// </summary>
    public string? ProcessMode { get; init; } = ProcessMode;
}
