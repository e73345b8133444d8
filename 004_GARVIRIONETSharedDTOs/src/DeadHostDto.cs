namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Dead host DTO for API responses
/// </summary>
public record DeadHostDto(
    int Id,
    string[] DomainNames,
    int? CertificateId,
    string? CertificateName,
    bool Enabled,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);

/// <summary>
/// Create dead host request
/// </summary>
public record CreateDeadHostDto(
    string[] DomainNames,
    int? CertificateId
);

/// <summary>
/// Update dead host request
/// </summary>
public record UpdateDeadHostDto(
    string[]? DomainNames,
    int? CertificateId,
    bool? Enabled
);
