namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Consolidated metrics from HAProxy stats socket.
/// </summary>
public record HaProxyStatsDto(
    long CurrentSessions,
    long TotalSessions,
    long BytesIn,
    long BytesOut,
    List<HaProxyFrontendStatsDto> Frontends,
    List<HaProxyBackendStatsDto> Backends)
{
    /// <summary>
    /// Gets the total current sessions across all frontends.
    /// </summary>
    public long CurrentSessions { get; init; } = CurrentSessions;

    /// <summary>
    /// Gets total sessions created since HAProxy startup.
    /// </summary>
    public long TotalSessions { get; init; } = TotalSessions;

    /// <summary>
    /// Gets total bytes received across all connections.
    /// </summary>
    public long BytesIn { get; init; } = BytesIn;

    /// <summary>
    /// Gets total bytes sent across all connections.
    /// </summary>
    public long BytesOut { get; init; } = BytesOut;

    /// <summary>
    /// Gets per-frontend statistics.
    /// </summary>
    public List<HaProxyFrontendStatsDto> Frontends { get; init; } = Frontends;

    /// <summary>
    /// Gets per-backend server statistics.
    /// </summary>
    public List<HaProxyBackendStatsDto> Backends { get; init; } = Backends;
}
