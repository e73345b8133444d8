/*
 * Records per-minute counts of blocked, allowed and whitelisted requests for each IP address and
 * domain in the RateLimitMetrics table, and reads them back as summaries, rankings and per-domain
 * totals. The three record methods share one pattern: truncate the current UTC time to the minute,
 * look up the row for that window, and either increment a counter or insert a new row with that
 * counter at 1, then save. They catch and log every exception, so a failed write never reaches the
 * caller. The query and cleanup methods have no such handling.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Service for tracking rate limiting metrics to database
/// </summary>
public class RateLimitMetricsService : IRateLimitMetricsService
{
    /// <summary>
    /// Every read and write goes through this context, so recorded changes persist only when
    /// SaveChangesAsync runs inside each method.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<RateLimitMetricsService> _logger;

    public RateLimitMetricsService(
        ApplicationDbContext context,
        ILogger<RateLimitMetricsService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task RecordBlockedRequestAsync(string ipAddress, string domain)
    {
        try
        {
            var now = DateTime.UtcNow;
            // Drops seconds and sub-second ticks so every request in the same minute shares one
            // key. For example, 14:37:52.8 UTC gives windowStart 14:37:00 and windowEnd 14:38:00.
            var windowStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
            var windowEnd = windowStart.AddMinutes(1);

            // Try to find existing metric for this IP/domain/window
            var existingMetric = await _context.RateLimitMetrics
                .FirstOrDefaultAsync(m =>
                    m.IpAddress == ipAddress &&
                    m.Domain == domain &&
                    m.WindowStart == windowStart);

            if (existingMetric != null)
            {
                existingMetric.RequestsBlocked++;
                existingMetric.ModifiedAt = now;
            }
            else
            {
                // This is the first blocked request in the window, so RequestsBlocked starts at 1
                // and RequestsAllowed at 0.
                var newMetric = new RateLimitMetrics
                {
                    IpAddress = ipAddress,
                    Domain = domain,
                    RequestsBlocked = 1,
                    RequestsAllowed = 0,
                    WindowStart = windowStart,
                    WindowEnd = windowEnd,
                    WasWhitelisted = false,
                    CreatedAt = now,
                    ModifiedAt = now
                };
                _context.RateLimitMetrics.Add(newMetric);
            }

            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so recording a metric never interrupts the
            // request being rate-limited.
            _logger.LogError(ex, "Failed to record blocked request for IP {IpAddress}", ipAddress);
        }
    }

    public async Task RecordAllowedRequestAsync(string ipAddress, string domain)
    {
        try
        {
            var now = DateTime.UtcNow;
            var windowStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
            var windowEnd = windowStart.AddMinutes(1);

            // Like the blocked path, this lookup accepts a row whatever its WasWhitelisted value.
            var existingMetric = await _context.RateLimitMetrics
                .FirstOrDefaultAsync(m =>
                    m.IpAddress == ipAddress &&
                    m.Domain == domain &&
                    m.WindowStart == windowStart);

            if (existingMetric != null)
            {
                existingMetric.RequestsAllowed++;
                existingMetric.ModifiedAt = now;
            }
            else
            {
                var newMetric = new RateLimitMetrics
                {
                    IpAddress = ipAddress,
                    Domain = domain,
                    RequestsBlocked = 0,
                    RequestsAllowed = 1,
                    WindowStart = windowStart,
                    WindowEnd = windowEnd,
                    WasWhitelisted = false,
                    CreatedAt = now,
                    ModifiedAt = now
                };
                _context.RateLimitMetrics.Add(newMetric);
            }

            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record allowed request for IP {IpAddress}", ipAddress);
        }
    }

    public async Task RecordWhitelistedBypassAsync(string ipAddress, string domain)
    {
        try
        {
            var now = DateTime.UtcNow;
            var windowStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
            var windowEnd = windowStart.AddMinutes(1);

            // Unlike the other two recorders, this lookup also requires WasWhitelisted. A minute
            // can therefore hold a separate whitelisted row next to a regular row for the same IP
            // and domain.
            var existingMetric = await _context.RateLimitMetrics
                .FirstOrDefaultAsync(m =>
                    m.IpAddress == ipAddress &&
                    m.Domain == domain &&
                    m.WindowStart == windowStart &&
                    m.WasWhitelisted);

            if (existingMetric != null)
            {
                // Whitelisted bypasses are counted in RequestsAllowed. The WasWhitelisted flag is
                // what lets the summary tell them apart.
                existingMetric.RequestsAllowed++;
                existingMetric.ModifiedAt = now;
            }
            else
            {
                var newMetric = new RateLimitMetrics
                {
                    IpAddress = ipAddress,
                    Domain = domain,
                    RequestsBlocked = 0,
                    RequestsAllowed = 1,
                    WindowStart = windowStart,
                    WindowEnd = windowEnd,
                    WasWhitelisted = true,
                    CreatedAt = now,
                    ModifiedAt = now
                };
                _context.RateLimitMetrics.Add(newMetric);
            }

            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record whitelisted bypass for IP {IpAddress}", ipAddress);
        }
    }

    public async Task<RateLimitMetricsSummary> GetMetricsSummaryAsync(DateTime? from = null, DateTime? to = null)
    {
        // With no bounds given, the range is the last seven days up to now. Rows are filtered by
        // CreatedAt, the time a window's row was first written.
        var fromDate = from ?? DateTime.UtcNow.AddDays(-7);
        var toDate = to ?? DateTime.UtcNow;

        // Matching rows are loaded into memory, and all the totals below are computed in C#, not
        // in the database.
        var metrics = await _context.RateLimitMetrics
            .Where(m => m.CreatedAt >= fromDate && m.CreatedAt <= toDate)
            .ToListAsync();

        return new RateLimitMetricsSummary
        {
            TotalBlocked = metrics.Sum(m => m.RequestsBlocked),
            TotalAllowed = metrics.Where(m => !m.WasWhitelisted).Sum(m => m.RequestsAllowed),
            TotalWhitelisted = metrics.Where(m => m.WasWhitelisted).Sum(m => m.RequestsAllowed),
            UniqueIpsBlocked = metrics.Where(m => m.RequestsBlocked > 0).Select(m => m.IpAddress).Distinct().Count(),
            From = fromDate,
            To = toDate
        };
    }

    public async Task<IEnumerable<(string IpAddress, int Count)>> GetTopBlockedIpsAsync(int limit = 10)
    {
        // Sums blocks per IP across every stored row with no date filter. The grouping, filtering,
        // ordering and Take(limit) are translated to the database query.
        var topBlocked = await _context.RateLimitMetrics
            .GroupBy(m => m.IpAddress)
            .Select(g => new
            {
                IpAddress = g.Key,
                BlockCount = g.Sum(m => m.RequestsBlocked)
            })
            .Where(x => x.BlockCount > 0)
            .OrderByDescending(x => x.BlockCount)
            .Take(limit)
            .ToListAsync();

        return topBlocked.Select(r => (r.IpAddress, r.BlockCount));
    }

    public async Task<IEnumerable<(string Domain, int Blocked, int Allowed)>> GetMetricsByDomainAsync()
    {
        var byDomain = await _context.RateLimitMetrics
            .Where(m => m.Domain != null)
            .GroupBy(m => m.Domain)
            .Select(g => new
            {
                Domain = g.Key,
                Blocked = g.Sum(m => m.RequestsBlocked),
                Allowed = g.Sum(m => m.RequestsAllowed)
            })
            .OrderByDescending(x => x.Blocked + x.Allowed)
            .ToListAsync();

        return byDomain.Select(r => (r.Domain, r.Blocked, r.Allowed));
    }

    public async Task ClearOldMetricsAsync(int daysToKeep = 30)
    {
        // With the default of 30, rows created more than 30 days before now are removed.
        var cutoffDate = DateTime.UtcNow.AddDays(-daysToKeep);

        // The old rows are loaded as tracked entities, then deleted in a single SaveChangesAsync.
        // The log entry is written only when at least one row was removed.
        var oldMetrics = await _context.RateLimitMetrics
            .Where(m => m.CreatedAt < cutoffDate)
            .ToListAsync();

        if (oldMetrics.Any())
        {
            _context.RateLimitMetrics.RemoveRange(oldMetrics);
            await _context.SaveChangesAsync();
            _logger.LogInformation("Cleared {Count} old rate limit metrics records", oldMetrics.Count);
        }
    }
}
