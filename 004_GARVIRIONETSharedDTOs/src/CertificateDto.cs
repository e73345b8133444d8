/*
 * Immutable positional record carrying one certificate's provider, domain names, optional ACME
 * email, expiry and renewal schedule.
 */
namespace GARVIRIO.NET.Shared.DTOs;

public record CertificateDto(
  int Id,
  string Name,
  string Provider,
  string[] DomainNames,
  string? AcmeEmail,
  DateTime? ExpiresAt,
  bool IsAutoRenew,
  DateTime? NextRenewalAt,
  string? ExternalRef,
  DateTime CreatedAt,
  DateTime? ModifiedAt
);
