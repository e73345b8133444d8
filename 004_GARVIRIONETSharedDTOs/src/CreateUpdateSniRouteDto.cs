namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// DTO for creating a new SNI route.
/// </summary>
public record CreateSniRouteDto(
    int ListenPort,
    string SniHostname,
    string BackendHost,
    int BackendPort,
    string BackendProtocol = "tcp",
    bool TerminateTls = false,
    int? CertificateId = null,
    bool IsDefault = false,
    int? MaxConnections = null,
    int? ConnectTimeoutSeconds = null,
    int? TimeoutSeconds = null,
    int? HealthCheckIntervalSeconds = null,
    string HealthCheckType = "tcp",
    string? Label = null,
    bool Enabled = true
);

/// <summary>
/// DTO for updating an existing SNI route.
/// All properties are nullable to allow partial updates.
/// </summary>
public record UpdateSniRouteDto(
    int? ListenPort,
    string? SniHostname,
    string? BackendHost,
    int? BackendPort,
    string? BackendProtocol,
    bool? TerminateTls,
    int? CertificateId,
    bool? IsDefault,
    int? MaxConnections,
    int? ConnectTimeoutSeconds,
    int? TimeoutSeconds,
    int? HealthCheckIntervalSeconds,
    string? HealthCheckType,
    string? Label,
    bool? Enabled
);
