using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

/// <summary>
/// Client for rate limit API operations.
/// </summary>
public interface IRateLimitClientService
{
    /// <summary>
    /// Gets all rate limit settings.
    /// </summary>
    Task<RateLimitSettingsDto> GetSettingsAsync();

    /// <summary>
    /// Updates rate limit settings.
    /// </summary>
    Task<RateLimitSettingsDto> UpdateSettingsAsync(RateLimitSettingsDto settings);

    /// <summary>
    /// Checks if rate limiting is enabled.
    /// </summary>
    Task<bool> IsEnabledAsync();

    /// <summary>
    /// Gets a summary of rate limit metrics.
    /// </summary>
    Task<RateLimitMetricsSummaryDto> GetMetricsSummaryAsync(DateTime? from = null, DateTime? to = null);

    /// <summary>
    /// Gets the top blocked IPs.
    /// </summary>
    Task<IEnumerable<TopBlockedIpDto>> GetTopBlockedIpsAsync(int limit = 10);

    /// <summary>
    /// Gets metrics by domain.
    /// </summary>
    Task<IEnumerable<DomainMetricsDto>> GetMetricsByDomainAsync();
}
