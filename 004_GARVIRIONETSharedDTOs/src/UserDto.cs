namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// User DTO for API responses
/// </summary>
public record UserDto(
    int Id,
    string Email,
    string Name,
    bool IsDisabled,
    string[] Roles,
    string Avatar,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);

/// <summary>
/// Create user request
/// </summary>
public record CreateUserDto(
    string Email,
    string Name,
    string Password,
    string[] Roles
);
