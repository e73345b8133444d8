namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// IsDisabled alone is nullable, so it can be left unset.
/// </summary>
public record UpdateUserDto(
    string Name,
    string Password,
    bool? IsDisabled,
    string[] Roles);
