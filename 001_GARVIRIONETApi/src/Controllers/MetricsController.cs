/*
 * Serves read-only traffic statistics for proxy hosts over HTTP, built from rows of the
 * ProxyHostMetrics table in the injected database context. Each row carries a PeriodStart, a proxy
 * host id, a request count, bytes sent and per-class status counts, and every action filters rows
 * by a cutoff counted back from the current UTC time before summing them. The dashboard action
 * totals all hosts over three windows, ranks hosts by traffic and by errors, then looks up their
 * domain names in ProxyHosts. The other two actions return one host's rows, or per-period totals
 * across all hosts.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// The class-level Authorize attribute covers every action, so unauthenticated callers are rejected
/// before any query runs.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class MetricsController : ControllerBase
{
    /// <summary>
    /// Supplied by dependency injection; every query in this class goes through this context.
    /// </summary>
    private readonly ApplicationDbContext _context;

    public MetricsController(ApplicationDbContext context)
    {
        _context = context;
    }

    [HttpGet("dashboard")]
    public async Task<ActionResult<object>> GetDashboardStats()
    {
        // All three windows are measured back from this one UTC reading, so they share the same
        // end point; a row counts when its PeriodStart is at or after the cutoff.
        var now = DateTime.UtcNow;
        var last24h = now.AddHours(-24);
        var last7d = now.AddDays(-7);
        var last30d = now.AddDays(-30);

        // Get overall statistics
        var stats24h = await _context.ProxyHostMetrics
            .Where(m => m.PeriodStart >= last24h)
            .GroupBy(m => 1)
            .Select(g => new
            {
                TotalRequests = g.Sum(m => m.RequestCount),
                TotalBytes = g.Sum(m => m.BytesSent),
                Status2xx = g.Sum(m => m.Status2xx),
                Status3xx = g.Sum(m => m.Status3xx),
                Status4xx = g.Sum(m => m.Status4xx),
                Status5xx = g.Sum(m => m.Status5xx),
            })
            .FirstOrDefaultAsync();

        // Like the 24-hour query above, grouping on the constant 1 puts every matching row into a
        // single group. The query therefore returns one summary row, or null when no rows fall in
        // the window, and the response later turns that null into zeros.
        var stats7d = await _context.ProxyHostMetrics
            .Where(m => m.PeriodStart >= last7d)
            .GroupBy(m => 1)
            .Select(g => new
            {
                TotalRequests = g.Sum(m => m.RequestCount),
                TotalBytes = g.Sum(m => m.BytesSent),
            })
            .FirstOrDefaultAsync();

        // The longer windows sum only requests and bytes; the status breakdown is reported for the
        // last 24 hours alone.
        var stats30d = await _context.ProxyHostMetrics
            .Where(m => m.PeriodStart >= last30d)
            .GroupBy(m => 1)
            .Select(g => new
            {
                TotalRequests = g.Sum(m => m.RequestCount),
                TotalBytes = g.Sum(m => m.BytesSent),
            })
            .FirstOrDefaultAsync();

        // Get per-host statistics for top performers
        var topHosts24h = await _context.ProxyHostMetrics
            .Where(m => m.PeriodStart >= last24h)
            .GroupBy(m => m.ProxyHostId)
            .Select(g => new
            {
                ProxyHostId = g.Key,
                TotalRequests = g.Sum(m => m.RequestCount),
                TotalBytes = g.Sum(m => m.BytesSent),
            })
            .OrderByDescending(x => x.TotalRequests)
            .Take(10)
            .ToListAsync();

        // Only rows with at least one 4xx or 5xx count enter this ranking, so a host without
        // errors never appears here, even if it tops the traffic list. TotalErrors adds the two
        // sums: 30 client errors and 5 server errors rank as 35.
        var topHostsErrors = await _context.ProxyHostMetrics
            .Where(m => m.PeriodStart >= last24h && (m.Status4xx > 0 || m.Status5xx > 0))
            .GroupBy(m => m.ProxyHostId)
            .Select(g => new
            {
                ProxyHostId = g.Key,
                ClientErrors = g.Sum(m => m.Status4xx),
                ServerErrors = g.Sum(m => m.Status5xx),
                TotalErrors = g.Sum(m => m.Status4xx) + g.Sum(m => m.Status5xx)
            })
            .OrderByDescending(x => x.TotalErrors)
            .Take(10)
            .ToListAsync();

        // Get proxy host details for top hosts
        var proxyHostIds = topHosts24h.Select(h => h.ProxyHostId)
            .Union(topHostsErrors.Select(h => h.ProxyHostId))
            .Distinct()
            .ToList();

        // Contains on the in-memory id list becomes one set-membership query, so the names for up
        // to twenty distinct ids arrive in a single round trip.
        var proxyHosts = await _context.ProxyHosts
            .Where(p => proxyHostIds.Contains(p.Id))
            .Select(p => new { p.Id, p.DomainNames })
            .ToListAsync();

        // Names are joined in memory. A host id with no matching ProxyHosts row, or with no domain
        // names, is shown as "Unknown" rather than dropped, so the list keeps the entries and
        // order of the traffic ranking.
        var topHosts24hWithNames = topHosts24h.Select(h =>
        {
            var host = proxyHosts.FirstOrDefault(p => p.Id == h.ProxyHostId);
            return new
            {
                h.ProxyHostId,
                DomainName = host?.DomainNames?.FirstOrDefault() ?? "Unknown",
                h.TotalRequests,
                h.TotalBytes
            };
        }).ToList();

        // Same name join for the error ranking, which keeps its order by TotalErrors.
        var topHostsErrorsWithNames = topHostsErrors.Select(h =>
        {
            var host = proxyHosts.FirstOrDefault(p => p.Id == h.ProxyHostId);
            return new
            {
                h.ProxyHostId,
                DomainName = host?.DomainNames?.FirstOrDefault() ?? "Unknown",
                h.ClientErrors,
                h.ServerErrors,
                h.TotalErrors
            };
        }).ToList();

        // Each summary falls back to zero when its window had no rows, so the response has the
        // same shape even on an empty table.
        return Ok(new
        {
            last24h = new
            {
                totalRequests = stats24h?.TotalRequests ?? 0,
                totalBytes = stats24h?.TotalBytes ?? 0,
                avgRequestsPerDay = Math.Round((stats24h?.TotalRequests ?? 0) / 86400.0, 2),
                statusCodes = new
                {
                    status2xx = stats24h?.Status2xx ?? 0,
                    status3xx = stats24h?.Status3xx ?? 0,
                    status4xx = stats24h?.Status4xx ?? 0,
                    status5xx = stats24h?.Status5xx ?? 0,
                }
            },
            last7d = new
            {
                TotalRequests = stats7d?.TotalRequests ?? 0,
                TotalBytes = stats7d?.TotalBytes ?? 0,
            },
            last30d = new
            {
                TotalRequests = stats30d?.TotalRequests ?? 0,
                TotalBytes = stats30d?.TotalBytes ?? 0,
            },
            topHostsByTraffic24h = topHosts24hWithNames,
            topHostsByErrors24h = topHostsErrorsWithNames
        });
    }

    /// <summary>
    /// hours comes from the query string and defaults to 24.
    /// </summary>
    [HttpGet("proxyhosts/{proxyHostId}")]
    public async Task<ActionResult<object>> GetProxyHostMetrics(int proxyHostId, [FromQuery] int hours = 24)
    {
        // FindAsync looks the host up by primary key; a missing host yields a 404 with a message
        // body before any metrics are read.
        var proxyHost = await _context.ProxyHosts.FindAsync(proxyHostId);
        if (proxyHost == null)
        {
            return NotFound(new { message = "Proxy host not found" });
        }

        // With hours=6 at 12:00 UTC the cutoff is 06:00, and a row starting exactly at 06:00 is
        // included.
        var cutoff = DateTime.UtcNow.AddHours(-hours);

        // Rows come back in PeriodStart order, so the series can be plotted as returned.
        var metrics = await _context.ProxyHostMetrics
            .Where(m => m.ProxyHostId == proxyHostId && m.PeriodStart >= cutoff)
            .OrderBy(m => m.PeriodStart)
            .Select(m => new
            {
                m.PeriodStart,
                m.RequestCount,
                m.BytesSent,
                m.Status2xx,
                m.Status3xx,
                m.Status4xx,
                m.Status5xx,
            })
            .ToListAsync();

        // Calculate totals
        var totals = new
        {
            totalRequests = metrics.Sum(m => m.RequestCount),
            totalBytes = metrics.Sum(m => m.BytesSent),
            statusCodes = new
            {
                status2xx = metrics.Sum(m => m.Status2xx),
                status3xx = metrics.Sum(m => m.Status3xx),
                status4xx = metrics.Sum(m => m.Status4xx),
                status5xx = metrics.Sum(m => m.Status5xx),
            }
        };

        // The totals are summed in memory from the same rows returned as timeSeries, so they agree
        // with the series, and an empty window gives zeros. The "to" value is a second UTC
        // reading, taken slightly after the one the cutoff was based on.
        return Ok(new
        {
            proxyHostId,
            domainNames = proxyHost.DomainNames,
            timeRange = new
            {
                from = cutoff,
                to = DateTime.UtcNow,
                hours = hours
            },
            totals,
            timeSeries = metrics
        });
    }

    [HttpGet("timeseries")]
    public async Task<ActionResult<object>> GetTimeSeriesMetrics([FromQuery] int hours = 24)
    {
        var cutoff = DateTime.UtcNow.AddHours(-hours);

        // Rows are grouped by their exact PeriodStart, so rows from different hosts that share a
        // period merge into one point: two hosts with 100 requests each at 10:00 give a single
        // entry of 200. A period with no rows produces no entry, not a zero.
        var hourlyMetrics = await _context.ProxyHostMetrics
            .Where(m => m.PeriodStart >= cutoff)
            .GroupBy(m => m.PeriodStart)
            .Select(g => new
            {
                PeriodStart = g.Key,
                TotalRequests = g.Sum(m => m.RequestCount),
                TotalBytes = g.Sum(m => m.BytesSent),
                Status2xx = g.Sum(m => m.Status2xx),
                Status3xx = g.Sum(m => m.Status3xx),
                Status4xx = g.Sum(m => m.Status4xx),
                Status5xx = g.Sum(m => m.Status5xx),
            })
            .OrderBy(m => m.PeriodStart)
            .ToListAsync();

        // Uses the same time-range envelope as the per-host endpoint, with "to" read again at
        // response time.
        return Ok(new
        {
            timeRange = new
            {
                from = cutoff,
                to = DateTime.UtcNow,
                hours = hours
            },
            metrics = hourlyMetrics
        });
    }
}
