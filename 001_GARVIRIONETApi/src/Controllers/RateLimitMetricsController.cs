/*
 * Admin-only endpoints over IRateLimitMetricsService return a metrics summary, the most blocked
 * IPs and per-domain counts, and delete old metrics. Each action passes its query values straight
 * to the service. It reshapes some results into camel-cased anonymous objects and turns any
 * exception into a logged 500 response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GARVIRIO.NET.Core.Interfaces;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// API controller for rate limit metrics and analytics.
/// </summary>
[Authorize(Roles = "admin")]
[ApiController]
[Route("api/[controller]")]
public class RateLimitMetricsController : ControllerBase
{
    private readonly IRateLimitMetricsService metricsService;
    private readonly ILogger<RateLimitMetricsController> logger;

    public RateLimitMetricsController(
        IRateLimitMetricsService metricsService,
        ILogger<RateLimitMetricsController> logger)
    {
        this.metricsService = metricsService;
        this.logger = logger;
    }

    /// <summary>
    /// Gets rate limit metrics summary for a time range
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary(
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null)
    {
        try
        {
            // Missing from or to values are passed on as null. How an open range is treated is up
            // to the service.
            var summary = await metricsService.GetMetricsSummaryAsync(from, to);
            return Ok(summary);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get rate limit metrics summary");
            return StatusCode(500, new { error = "Failed to retrieve metrics summary" });
        }
    }

    /// <summary>
    /// Gets top IPs that have been rate limited
    /// </summary>
    [HttpGet("top-blocked-ips")]
    public async Task<IActionResult> GetTopBlockedIps([FromQuery] int limit = 10)
    {
        try
        {
            // The limit, 10 by default, is passed on without a range check. Each item's Count is
            // renamed to blockCount in the response.
            var topIps = await metricsService.GetTopBlockedIpsAsync(limit);
            return Ok(topIps.Select(x => new { ipAddress = x.IpAddress, blockCount = x.Count }));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get top blocked IPs");
            return StatusCode(500, new { error = "Failed to retrieve top blocked IPs" });
        }
    }

    /// <summary>
    /// Gets metrics grouped by domain
    /// </summary>
    [HttpGet("by-domain")]
    public async Task<IActionResult> GetMetricsByDomain()
    {
        try
        {
            var metrics = await metricsService.GetMetricsByDomainAsync();
            // The total is computed here rather than by the service. For example, 3 blocked and 7
            // allowed gives a total of 10.
            return Ok(metrics.Select(x => new
            {
                domain = x.Domain,
                blocked = x.Blocked,
                allowed = x.Allowed,
                total = x.Blocked + x.Allowed
            }));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get metrics by domain");
            return StatusCode(500, new { error = "Failed to retrieve domain metrics" });
        }
    }

    /// <summary>
    /// Clears old metrics data
    /// </summary>
    [HttpDelete("cleanup")]
    public async Task<IActionResult> ClearOldMetrics([FromQuery] int daysToKeep = 30)
    {
        try
        {
            // The daysToKeep value, 30 by default, is passed on without a range check. The success
            // message repeats whatever value was given.
            await metricsService.ClearOldMetricsAsync(daysToKeep);
            return Ok(new { message = $"Old metrics cleared (keeping last {daysToKeep} days)" });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to clear old metrics");
            return StatusCode(500, new { error = "Failed to clear old metrics" });
        }
    }
}
