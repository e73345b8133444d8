/*
 * Carries one SNI route as an immutable positional record: connections on ListenPort whose TLS
 * hostname matches SniHostname go to a backend host, port and protocol.
 */
using System;

namespace GARVIRIO.NET.Shared.DTOs
{
    /// <summary>
    /// Nullable members such as CertificateId or MaxConnections can hold null when no value is set,
    /// and instances compare by value.
    /// </summary>
    public record SniRouteDto(
        int Id,
        int ListenPort,
        string SniHostname,
        string BackendHost,
        int BackendPort,
        string BackendProtocol,
        bool TerminateTls,
        int? CertificateId,
        string? CertificateName,
        bool IsDefault,
        int? MaxConnections,
        int? ConnectTimeoutSeconds,
        int? TimeoutSeconds,
        int? HealthCheckIntervalSeconds,
        string? HealthCheckType,
        string? Label,
        bool Enabled,
        int UserId,
        DateTime CreatedAt,
        DateTime? ModifiedAt);
}
