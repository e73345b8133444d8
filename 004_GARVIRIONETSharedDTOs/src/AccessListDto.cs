/*
 * Immutable records carrying an access list with its nested authorization usernames and client
 * directive/address entries, plus an optional external reference and timestamps.
 */
namespace GARVIRIO.NET.Shared.DTOs;

public record AccessListDto(
    int Id,
    string Name,
    bool SatisfyAny,
    bool PassAuth,
    List<AccessListAuthDto> Authorizations,
    List<AccessListClientDto> Clients,
    string? ExternalRef,
    DateTime CreatedAt,
    DateTime? ModifiedAt);

public record AccessListAuthDto(
    int Id,
    string Username);

public record AccessListClientDto(
    int Id,
    string Directive,
    string Address);
