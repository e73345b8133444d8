namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Interface for tracking and analyzing rate limiting metrics
/// </summary>
public interface IRateLimitMetricsService
{
    /// <summary>
    /// Record a rate limit blocked request
    /// </summary>
    Task RecordBlockedRequestAsync(string ipAddress, string? domain);

    /// <summary>
    /// Record a rate limit allowed request
    /// </summary>
    Task RecordAllowedRequestAsync(string ipAddress, string? domain);

    /// <summary>
    /// Record a whitelisted IP bypass
    /// </summary>
    Task RecordWhitelistedBypassAsync(string ipAddress, string? domain);

    /// <summary>
    /// Get rate limit metrics summary for a time period
    /// </summary>
    Task<RateLimitMetricsSummary> GetMetricsSummaryAsync(DateTime? from = null, DateTime? to = null);

    /// <summary>
    /// Get top blocked IPs
    /// </summary>
    Task<IEnumerable<(string IpAddress, int Count)>> GetTopBlockedIpsAsync(int limit = 10);

    /// <summary>
    /// Get metrics by domain
    /// </summary>
    Task<IEnumerable<(string Domain, int Blocked, int Allowed)>> GetMetricsByDomainAsync();

    /// <summary>
    /// Clear old metrics data
    /// </summary>
    Task ClearOldMetricsAsync(int daysToKeep = 30);
}
