namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// A null field is left unchanged.
/// </summary>
public record UpdateUserDto(
    string? Name,
    string? Password,
    bool? IsDisabled,
    string[]? Roles);
