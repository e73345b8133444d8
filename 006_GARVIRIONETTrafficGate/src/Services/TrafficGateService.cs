using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.TrafficGate.Services;

/// <summary>
/// Resolves per-host traffic-gate configuration at request time.
///
/// Routing is handled by <see cref="IProxyHostRoutingService"/>, which
/// maintains an in-memory dictionary refreshed every 30 seconds from the
/// shared database.  This class owns rate-limit state and answers
/// maintenance-mode queries from the routing table.
/// </summary>
public class TrafficGateService : ITrafficGateService
{
    private readonly IMemoryCache cache;
    private readonly ILogger<TrafficGateService> logger;
    private readonly IProxyHostRoutingService routingService;

    public TrafficGateService(IMemoryCache cache, ILogger<TrafficGateService> logger, IProxyHostRoutingService routingService)
    {
        this.cache = cache;
        this.logger = logger;
        this.routingService = routingService;
    }

    // === Rate-limit state (cache-only, no DB) ===

    /// <summary>
    /// Rate-limit state lives exclusively in the Traffic Gate's own memory cache.
    /// Each Traffic Gate instance owns its own clock; there is no cross-service
    /// state sharing, making it resilient against main-web-UI restarts.
    /// </summary>
    public bool IsRateLimited(string clientId, string host, out int secondsRemaining)
    {
        // There is one entry per host and client, so a client limited on one host is not limited
        // on another. The state is per process and is lost on restart.
        var cacheKey = $"ratelimit:{host}:{clientId}";
        if (cache.TryGetValue<DateTime>(cacheKey, out var expiresAt))
        {
            // The stored expiry is compared, not just the entry's presence, so an entry the cache
            // has not yet evicted never counts after that time.
            var remaining = (expiresAt - DateTime.UtcNow).TotalSeconds;
            if (remaining > 0)
            {
                // The value is rounded up, so a limited client never sees zero. For example, 0.2 s
                // left reports as 1.
                secondsRemaining = (int)Math.Ceiling(remaining);
                return true;
            }
        }
        secondsRemaining = 0;
        return false;
    }

    /// <summary>
    /// Writes a rate-limit state entry directly to the Traffic Gate's memory cache.
    ///
    /// Written exclusively to the cache so that:
    ///   - No DB write contention on the hot path
    ///   - State is automatically consistent with cache eviction
    ///   - The Traffic Gate is the authoritative owner of rate-limit clocks
    /// </summary>
    public void SetRateLimited(string clientId, string host, int durationSeconds)
    {
        var cacheKey = $"ratelimit:{host}:{clientId}";
        var expiresAt = DateTime.UtcNow.AddSeconds(durationSeconds);
        // Setting the entry again replaces it and restarts the clock. durationSeconds must be
        // positive, because the cache rejects a zero or negative relative expiration.
        cache.Set(cacheKey, expiresAt, TimeSpan.FromSeconds(durationSeconds));
        logger.LogInformation("Client {ClientId} rate limited on {Host} for {Duration}s until {ExpiresAt}",
            clientId, host, durationSeconds, expiresAt);
    }

    // === Maintenance mode (all from in-memory routing table — no DB hit) ===

    public Task<bool> IsMaintenanceModeAsync(string host)
    {
        // Unknown hosts count as not in maintenance.
        var route = routingService.GetRoute(host);
        return Task.FromResult(route?.MaintenanceMode ?? false);
    }

    public Task<MaintenanceInfo?> GetMaintenanceInfoAsync(string host)
    {
        var route = routingService.GetRoute(host);

        if (route?.MaintenanceMode != true)
            return Task.FromResult<MaintenanceInfo?>(null);

        // Only a null message falls back to the default text. An empty message is kept as it is.
        var info = new MaintenanceInfo(
            Message: route.MaintenanceMessage ?? "The service is temporarily unavailable for maintenance.",
            EstimatedEnd: route.MaintenanceEstimatedEnd,
            ContactEmail: null // ProxyHost doesn't have contact email for maintenance
        );

        return Task.FromResult<MaintenanceInfo?>(info);
    }
}

/// <summary>
/// Information about maintenance mode for a proxy host
/// </summary>
public record MaintenanceInfo(
    string Message,
    DateTime? EstimatedEnd,
    string? ContactEmail
);
