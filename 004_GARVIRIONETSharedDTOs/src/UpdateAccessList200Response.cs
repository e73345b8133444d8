/*
 * The update record reuses the create entry types, but its flags are nullable; a second record
 * carries only ExternalRef.
 */
namespace GARVIRIO.NET.Shared.DTOs;

public record UpdateAccessListDto(
  string Name,
  bool? SatisfyAny,
  bool? PassAuth,
  List<CreateAccessListAuthDto>? Authorizations,
  List<CreateAccessListClientDto>? Clients,
  string? ExternalRef = null
);

public record SetAccessListExternalRefDto(
  string? ExternalRef
);
