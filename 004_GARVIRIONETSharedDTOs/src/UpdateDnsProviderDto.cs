/*
 * Holds DNS provider settings, each one nullable, covering name, zone, TTL, IPv4 and IPv6 targets,
 * CNAME use and enabled state.
 */
namespace GARVIRIO.NET.Shared.DTOs;

public record UpdateDnsProviderDto(
    string? Name,
    string? ProviderType,
    string? ApiBaseUrl,
    string? ApiToken,
    string? DefaultZone,
    int? DefaultTtl,
    string? TargetIpAddress,
    string? TargetIpv6Address,
    bool? UseCname,
    string? DefaultCnameTarget,
    bool? CreateAaaaRecords,
    string? Description,
    bool? IsEnabled);
