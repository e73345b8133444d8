namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Stream DTO for API responses
/// </summary>
public record StreamDto(
    int Id,
    int IncomingPort,
    string ForwardingHost,
    int ForwardingPort,
    string Protocol,
    bool Enabled,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);

/// <summary>
/// Create stream request
/// </summary>
public record CreateStreamDto(
    int IncomingPort,
    string ForwardingHost,
    int ForwardingPort,
    string Protocol
);

/// <summary>
/// Update stream request
/// </summary>
public record UpdateStreamDto(
    int? IncomingPort,
    string? ForwardingHost,
    int? ForwardingPort,
    string? Protocol,
    bool? Enabled
);
