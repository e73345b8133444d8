/*
 * Reads one global rate-limit settings row through EF Core, creates or updates it, and merges it
 * with per-proxy-host overrides into an effective limit and IP whitelist. GetSettingsAsync is the
 * shared read path: it swallows database errors and returns null, and the other readers treat null
 * as "no row", which means built-in defaults or disabled. Whitelists are stored as comma-separated
 * strings that are split and trimmed at each use. Domain matching against proxy hosts runs in
 * memory after the hosts are loaded from the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.Services;

public class RateLimitService : IRateLimitService
{
    private readonly ApplicationDbContext context;
    private readonly ILogger<RateLimitService> logger;

    public RateLimitService(ApplicationDbContext context, ILogger<RateLimitService> logger)
    {
        this.context = context;
        this.logger = logger;
    }

    /// <summary>
    /// Takes the first row with no ordering, so only a single row is meaningful. Returns null both
    /// when the table is empty and when the query throws.
    /// </summary>
    public async Task<RateLimitSettings?> GetSettingsAsync()
    {
        try
        {
            return await context.RateLimitSettings.FirstOrDefaultAsync();
        }
        catch (Exception ex)
        {
            // Defensive: if table/migration not yet applied or any DB error occurs,
            // log and return null so callers can default to no rate limiting.
            logger.LogWarning(ex, "Failed to query RateLimitSettings table. Rate limiting may be unavailable.");
            return null;
        }
    }

    /// <summary>
    /// Works as an upsert. With no row, the caller's object is added as is and keeps whatever
    /// ModifiedAt it carried. With a row, the six settings fields are copied onto the tracked
    /// entity and ModifiedAt is stamped in UTC. Errors from the query or from SaveChangesAsync are
    /// not caught here.
    /// </summary>
    public async Task<RateLimitSettings> UpdateSettingsAsync(RateLimitSettings settings)
    {
        var existing = await context.RateLimitSettings.FirstOrDefaultAsync();

        if (existing == null)
        {
            context.RateLimitSettings.Add(settings);
        }
        else
        {
            existing.IsEnabled = settings.IsEnabled;
            existing.DefaultRequestsPerMinute = settings.DefaultRequestsPerMinute;
            existing.DefaultWindowSizeSeconds = settings.DefaultWindowSizeSeconds;
            existing.PolicyType = settings.PolicyType;
            existing.WhitelistIps = settings.WhitelistIps;
            existing.RateLimitExceededMessage = settings.RateLimitExceededMessage;
            existing.ModifiedAt = DateTime.UtcNow;
        }

        await context.SaveChangesAsync();
        logger.LogInformation("Rate limit settings updated: Enabled={IsEnabled}, DefaultRPM={RequestsPerMinute}",
            settings.IsEnabled, settings.DefaultRequestsPerMinute);

        // In the update case the caller's object was never attached, so the tracked row is
        // returned to give back the saved state, including the new ModifiedAt.
        return existing ?? settings;
    }

    /// <summary>
    /// Every proxy host is loaded and then matched in memory with DomainNames.Contains. The first
    /// match wins. Any exception returns the same 100/60/empty defaults used when no settings row
    /// exists.
    /// </summary>
    public async Task<(int RequestsPerMinute, int WindowSeconds, string[] WhitelistIps)> GetEffectiveRateLimitAsync(string domain)
    {
        try
        {
            // No settings row yet (or DB not available) means the defaults: 100 requests per 60
            // seconds with no whitelist. Keep these in step with the catch block below.
            var settings = await GetSettingsAsync();

            // Find proxy host matching this domain
            var proxyHost = (await context.ProxyHosts.ToListAsync())
                .FirstOrDefault(p => p.DomainNames.Contains(domain));

            // Start with global defaults
            var requestsPerMinute = settings?.DefaultRequestsPerMinute ?? 100;
            var windowSeconds = settings?.DefaultWindowSizeSeconds ?? 60;
            var whitelistIps = new List<string>();

            // Parse global whitelist
            if (!string.IsNullOrEmpty(settings?.WhitelistIps))
            {
                // RemoveEmptyEntries drops only zero-length pieces. A piece of only spaces
                // survives the split and becomes an empty string after Trim.
                whitelistIps.AddRange(settings.WhitelistIps.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(ip => ip.Trim()));
            }

            // Apply custom limits if enabled
            if (proxyHost?.UseCustomRateLimit == true)
            {
                // Each override applies on its own: a null custom value keeps the global one. The
                // host whitelist is added to the global list rather than replacing it.
                if (proxyHost.CustomRequestsPerMinute.HasValue)
                    requestsPerMinute = proxyHost.CustomRequestsPerMinute.Value;

                if (proxyHost.CustomWindowSizeSeconds.HasValue)
                    windowSeconds = proxyHost.CustomWindowSizeSeconds.Value;

                if (!string.IsNullOrEmpty(proxyHost.CustomWhitelistIps))
                    whitelistIps.AddRange(proxyHost.CustomWhitelistIps.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(ip => ip.Trim()));
            }

            return (requestsPerMinute, windowSeconds, whitelistIps.Distinct().ToArray());
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to get effective rate limit for domain {Domain}. Using safe defaults.", domain);
            return (100, 60, Array.Empty<string>());
        }
    }

    public async Task<bool> IsRateLimitingEnabledAsync()
    {
        var settings = await GetSettingsAsync();
        // Reports disabled when there is no settings row or the read failed.
        return settings?.IsEnabled ?? false;
    }

    /// <summary>
    /// The global list is checked first, then the host's list. The comparison ignores case, and the
    /// incoming address itself is not trimmed. A blank address, no match or any exception all give
    /// false.
    /// </summary>
    public async Task<bool> IsIpWhitelistedAsync(string ipAddress, string? domain = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
                return false;

            // No settings row yet means an empty global whitelist; the host's own still applies.
            var settings = await GetSettingsAsync();

            // Check global whitelist
            if (!string.IsNullOrEmpty(settings?.WhitelistIps))
            {
                var globalWhitelist = settings.WhitelistIps.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(ip => ip.Trim());

                if (globalWhitelist.Contains(ipAddress, StringComparer.OrdinalIgnoreCase))
                    return true;
            }

            // Check proxy-specific whitelist if domain provided
            if (!string.IsNullOrEmpty(domain))
            {
                // The UseCustomRateLimit filter runs in the database. The domain match runs in
                // memory over the filtered hosts, so a host's whitelist counts here only while its
                // custom limit is switched on.
                var proxyHost = (await context.ProxyHosts
                    .Where(p => p.UseCustomRateLimit)
                    .ToListAsync())
                    .FirstOrDefault(p => p.DomainNames.Contains(domain));

                if (proxyHost != null && !string.IsNullOrEmpty(proxyHost.CustomWhitelistIps))
                {
                    var customWhitelist = proxyHost.CustomWhitelistIps.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(ip => ip.Trim());

                    if (customWhitelist.Contains(ipAddress, StringComparer.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to check IP whitelist for {IpAddress}. Assuming not whitelisted.", ipAddress);
            return false;
        }
    }
}
