/*
 * Positional records that describe a new access list, with nested lists of username/password
 * entries and client address rules.
 */
namespace GARVIRIO.NET.Shared.DTOs;

public record CreateAccessListDto(
  string Name,
  bool SatisfyAny,
  bool PassAuth,
  List<CreateAccessListAuthDto>? Authorizations,
  List<CreateAccessListClientDto>? Clients,
  string? ExternalRef = null
);

public record CreateAccessListAuthDto(
  string Username,
  string Password
);

/// <summary>
/// Each client rule pairs a directive string with an address.
/// </summary>
public record CreateAccessListClientDto(
  string Directive,
  string Address
);
