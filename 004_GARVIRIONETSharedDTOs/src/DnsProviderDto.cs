namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// DNS provider data transfer object
/// </summary>
public record DnsProviderDto(
    int Id,
    string Name,
    string ProviderType,
    bool IsEnabled,
    bool IsActive,
    string ApiBaseUrl,
    string DefaultZone,
    int DefaultTtl,
    string? TargetIpAddress,
    string? TargetIpv6Address,
    bool UseCname,
    string? DefaultCnameTarget,
    bool CreateAaaaRecords,
    string? Description,
    DateTime? LastTestedAt,
    bool? LastTestSuccess,
    string? LastTestError,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);

/// <summary>
/// Request model for creating a DNS provider
/// </summary>
public record CreateDnsProviderDto(
    string Name,
    string ProviderType,
    string ApiBaseUrl,
    string ApiToken,
    string DefaultZone,
    int DefaultTtl = 300,
    string? TargetIpAddress = null,
    string? TargetIpv6Address = null,
    bool UseCname = false,
    string? DefaultCnameTarget = null,
    bool CreateAaaaRecords = false,
    string? Description = null,
    bool IsEnabled = true,
    bool IsActive = false
);
