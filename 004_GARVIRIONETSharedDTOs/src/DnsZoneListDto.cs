namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// A uniform response representing a list of discovered DNS zones.
/// </summary>
public record DnsZoneListDto(
    bool Success,
    IEnumerable<string>? Zones,
    string? ErrorMessage
);
