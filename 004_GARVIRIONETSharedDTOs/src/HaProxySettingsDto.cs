namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Contains the global settings specific to the HAProxy configuration.
/// </summary>
/// <param name="Id">The primary key of the setting record.</param>
/// <param name="Enabled">Indicates whether HAProxy integration is enabled.</param>
/// <param name="ConfigPath">The path where HAProxy configuration is generated.</param>
/// <param name="GlobalMaxConnections">Maximum concurrent connections allowed.</param>
/// <param name="DefaultConnectTimeoutMs">Default backend connection timeout in milliseconds.</param>
/// <param name="DefaultClientTimeoutMs">Default client connection timeout in milliseconds.</param>
/// <param name="DefaultServerTimeoutMs">Default server connection timeout in milliseconds.</param>
/// <param name="StatsEnabled">Indicates whether HAProxy statistics monitoring is active.</param>
/// <param name="StatsPort">The port for HAProxy statistics.</param>
/// <param name="StatsBindAddress">The bind address for HAProxy statistics.</param>
/// <param name="LogConnectionMetadata">Indicates whether connection metadata should be logged.</param>
/// <param name="LogRetentionDays">Number of days to retain connection logs.</param>
/// <param name="RejectUnmatchedSni">Indicates whether to reject unmatched SNI requests.</param>
/// <param name="DefaultHealthCheckIntervalSeconds">Default interval in seconds for backend health checks.</param>
/// <param name="ProcessMode">The execution mode of the HAProxy process.</param>
/// <param name="CreatedAt">The timestamp when the setting was created.</param>
/// <param name="ModifiedAt">The timestamp of the most recent modification.</param>
public record HaProxySettingsDto(
    int Id,
    bool Enabled,
    string ConfigPath,
    int GlobalMaxConnections,
    int DefaultConnectTimeoutMs,
    int DefaultClientTimeoutMs,
    int DefaultServerTimeoutMs,
    bool StatsEnabled,
    int StatsPort,
    string StatsBindAddress,
    bool LogConnectionMetadata,
    int LogRetentionDays,
    bool RejectUnmatchedSni,
    int DefaultHealthCheckIntervalSeconds,
    string ProcessMode,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);
