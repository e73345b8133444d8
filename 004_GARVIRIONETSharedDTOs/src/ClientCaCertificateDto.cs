namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Client CA certificate DTO for API responses
/// </summary>
public record ClientCaCertificateDto(
    int Id,
    string Name,
    string? Description,
    string? Subject,
    string? Issuer,
    DateTime? NotBefore,
    DateTime? NotAfter,
    string? FingerprintSha256,
    int UsedByProxyHosts,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);

/// <summary>
/// Upload client CA certificate request
/// </summary>
public record CreateClientCaCertificateDto(
    string Name,
    string? Description,
    string CaCertificatePem
);
