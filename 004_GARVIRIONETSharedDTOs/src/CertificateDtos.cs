/*
 * Declares immutable records for certificate data: creating a certificate with provider, domains,
 * ACME email and optional PEM text, partially updating it, exporting and importing PEM material,
 * and setting an external reference.
 */
namespace GARVIRIO.NET.Shared.DTOs;

public record CreateCertificateDto(
    string Name,
    string Provider,
    string[] DomainNames,
    string AcmeEmail,
    bool IsAutoRenew,
    string? CertificatePem,
    string? CertificateKeyPem,
    string? IntermediatePem,
    string? ExternalRef = null
);


/// <summary>
/// Every member is nullable, unlike the required members of CreateCertificateDto.
/// </summary>
public record UpdateCertificateDto(
    string? Name,
    bool? IsAutoRenew,
    string? CertificatePem,
    string? CertificateKeyPem,
    string? IntermediatePem,
    string? ExternalRef = null
);

/// <summary>
/// Uses ChainPem where the create and update records use IntermediatePem, matching
/// ImportCertificateDto's PEM member names.
/// </summary>
public record CertificateExportDto(
    int Id,
    string? ExternalRef,
    string[] DomainNames,
    string? CertificatePem,
    string? ChainPem,              // <-- bewusst "ChainPem"
    string? PrivateKeyPem,
    DateTime? ExpiresAt
);

public record ImportCertificateDto(
    string? ExternalRef,
    string? Name,
    string[] DomainNames,
    string? CertificatePem,
    string? ChainPem,              // <-- bewusst "ChainPem"
    string? PrivateKeyPem
);

public record SetCertificateExternalRefDto(
    string? ExternalRef
);
