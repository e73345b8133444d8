namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// DTO for HAProxy frontend statistics from runtime stats socket
/// </summary>
public record HaProxyFrontendStatsDto(
    string Name,
    long CurrentSessions,
    long TotalSessions,
    long BytesIn,
    long BytesOut,
    string Status);

/// <summary>
/// DTO for HAProxy backend statistics from runtime stats socket
/// </summary>
public record HaProxyBackendStatsDto(
    string Name,
    long CurrentSessions,
    long TotalSessions,
    long BytesIn,
    long BytesOut,
    string Status,
    bool IsHealthy);

/// <summary>
/// DTO for HAProxy configuration test result
/// </summary>
public record HaProxyConfigTestDto(
    bool Success,
    string? ErrorMessage);
