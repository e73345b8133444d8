/*
 * Exposes an HTTP API for logs pushed by outside hosts. An anonymous POST validates, sanitizes and
 * stores each entry, then optionally forwards it through the notification service and records
 * whether that worked. Endpoints marked Authorize page through, summarize, purge and list the
 * stored entries. Every action works directly on the ExternalLogs set of the injected database
 * context. Each action turns any exception into a 500 response carrying the exception message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Services;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class ExternalLogsController : ControllerBase
{
    /// <summary>
    /// Context used by every action; ingestion saves through it twice when a notification succeeds.
    /// </summary>
    private readonly ApplicationDbContext _dbContext;
    /// <summary>
    /// Created in the constructor rather than injected, so its IP-anonymizing setting comes from
    /// configuration read at construction.
    /// </summary>
    private readonly Core.Services.LogSanitizationService _sanitizationService;
    /// <summary>
    /// Nullable because the constructor parameter defaults to null; when absent, ingestion skips
    /// notifying and the stats endpoint reports an empty rate-limit map.
    /// </summary>
    private readonly MattermostNotificationService? _notificationService;
    private readonly ILogger<ExternalLogsController> _logger;
    /// <summary>
    /// Kept for PurgeLogs, which reads the retention default on each call.
    /// </summary>
    private readonly IConfiguration _configuration;

    public ExternalLogsController(
        ApplicationDbContext dbContext,
        ILogger<ExternalLogsController> logger,
        IConfiguration configuration,
        MattermostNotificationService? notificationService = null)
    {
        _dbContext = dbContext;
        _logger = logger;
        _configuration = configuration;
        _notificationService = notificationService;

        // Initialize sanitization service with config settings
        var anonymizeIPs = configuration.GetValue<bool>("Logging:AnonymizeIPs", false);
        // Logging:AnonymizeIPs falls back to false when the key is missing, so IP anonymization is
        // off unless configured.
        _sanitizationService = new Core.Services.LogSanitizationService(
            anonymizeIPs: anonymizeIPs
        );
    }

    /// <summary>
    /// Ingest external log (syslog-style endpoint)
    /// POST /api/ExternalLogs
    /// </summary>
    /// <remarks>
    /// Simple syslog-style endpoint for external applications to submit logs and alerts.
    /// 
    /// **Example requests:**
    /// 
    /// INFO - System event
    /// ```json
    /// {
    ///   "sourceHost": "backup-server-01",
    ///   "severity": "info",
    ///   "facility": "backup",
    ///   "message": "Daily backup completed successfully"
    /// }
    /// ```
    /// 
    /// WARNING - Performance alert
    /// ```json
    /// {
    ///   "sourceHost": "192.168.1.50",
    ///   "severity": "warning",
    ///   "facility": "monitoring",
    ///   "message": "High memory usage: 85%",
    ///   "metadata": {
    ///     "cpu": "75%",
    ///     "memory": "8.5GB"
    ///   }
    /// }
    /// ```
    /// 
    /// ERROR - Application error
    /// ```json
    /// {
    ///   "sourceHost": "web-app-01",
    ///   "severity": "error",
    ///   "facility": "application",
    ///   "message": "Database connection failed",
    ///   "timestamp": "2026-01-06T03:30:00Z"
    /// }
    /// ```
    /// 
    /// **Severity levels:** `info`, `warning`, `error`  
    /// **Facility:** Categorizes the log source (e.g., `syslog`, `backup`, `monitoring`, `application`)  
    /// **Metadata:** Optional key-value pairs for additional context  
    /// **Timestamp:** Optional, defaults to current time  
    /// **No authentication required** - Accepts any source host
    /// </remarks>
    [HttpPost]
    [AllowAnonymous]
    public async Task<IActionResult> IngestLog([FromBody] ExternalLogRequest request)
    {
        // Any exception from sanitizing, saving or notifying is caught below and returned as a 500
        // with the exception text.
        try
        {
            // Validate required fields
            if (string.IsNullOrWhiteSpace(request.SourceHost) || string.IsNullOrWhiteSpace(request.Message))
            {
                // Whitespace-only values count as missing, and nothing is stored in that case.
                return BadRequest(new { error = "SourceHost and Message are required" });
            }

            // Sanitize the log message before storage and notification
            var sanitizedMessage = _sanitizationService.Sanitize(request.Message);
            // The stats compare the original and sanitized text: ContainedSensitiveData decides
            // below whether the raw message may be kept, and WasSanitized is echoed to the caller.
            var sanitizationStats = _sanitizationService.GetStats(request.Message, sanitizedMessage);

            // SourceIP prefers the client-supplied value, then the connection's remote address,
            // then the literal unknown. Severity and facility are lowercased so the lowercasing
            // GetLogs filters match any input case (for example, WARNING is stored as warning),
            // defaulting to info and syslog. Metadata is kept as a JSON string, and a missing
            // timestamp becomes the current UTC time.
            var logEntry = new ExternalLog
            {
                SourceHost = request.SourceHost,
                SourceIP = request.SourceIP ?? HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                Severity = request.Severity?.ToLower() ?? "info",
                Facility = request.Facility?.ToLower() ?? "syslog",
                Message = sanitizedMessage, // Store sanitized version
                RawMessage = sanitizationStats.ContainedSensitiveData ? null : request.Message, // Only store raw if no sensitive data
                Metadata = request.Metadata != null
                    ? System.Text.Json.JsonSerializer.Serialize(request.Metadata)
                    : null,
                Timestamp = request.Timestamp ?? DateTime.UtcNow,
                NotificationSent = false
            };

            // Saving before notifying means the entry stays stored even if the notification call
            // throws, although the caller then receives a 500.
            _dbContext.ExternalLogs.Add(logEntry);
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Ingested log from {SourceHost} with severity {Severity}",
                logEntry.SourceHost,
                logEntry.Severity
            );

            // Send notification if service is available (sanitized message already in logEntry)
            if (_notificationService != null)
            {
                // Passes the already-sanitized message from logEntry, so notifications carry the
                // sanitized text rather than the request's original.
                var notificationSent = await _notificationService.SendLogNotificationAsync(
                    sourceHost: logEntry.SourceHost,
                    sourceIP: logEntry.SourceIP,
                    severity: logEntry.Severity,
                    facility: logEntry.Facility,
                    message: logEntry.Message,
                    timestamp: logEntry.Timestamp
                );

                // Only a true result marks the entry. A second save writes the flag and the UTC
                // send time; otherwise NotificationSent stays false.
                if (notificationSent)
                {
                    logEntry.NotificationSent = true;
                    logEntry.NotificationSentAt = DateTime.UtcNow;
                    await _dbContext.SaveChangesAsync();
                }
            }

            // notificationSent mirrors the stored flag, so it is false when no notification
            // service is registered.
            return Ok(new
            {
                success = true,
                logId = logEntry.Id,
                wasSanitized = sanitizationStats.WasSanitized,
                notificationSent = logEntry.NotificationSent
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ingesting log from {SourceHost}", request.SourceHost);
            return StatusCode(500, new { error = "Failed to ingest log", details = ex.Message });
        }
    }

    /// <summary>
    /// Query external logs with pagination and filtering
    /// GET /api/ExternalLogs
    /// </summary>
    [HttpGet]
    [Authorize]
    public async Task<IActionResult> GetLogs(
        [FromQuery] string? sourceHost = null,
        [FromQuery] string? severity = null,
        [FromQuery] string? facility = null,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        try
        {
            // Filters are appended to one query expression that runs in the database; omitted or
            // blank parameters add no condition.
            var query = _dbContext.ExternalLogs.AsQueryable();

            // Apply filters
            if (!string.IsNullOrWhiteSpace(sourceHost))
                query = query.Where(l => l.SourceHost == sourceHost);

            // The filter value is lowercased to match the lowercase form stored at ingestion,
            // while sourceHost above is compared exactly as given.
            if (!string.IsNullOrWhiteSpace(severity))
                query = query.Where(l => l.Severity == severity.ToLower());

            if (!string.IsNullOrWhiteSpace(facility))
                query = query.Where(l => l.Facility == facility.ToLower());

            // Both the from and to bounds are inclusive.
            if (from.HasValue)
                query = query.Where(l => l.Timestamp >= from.Value);

            if (to.HasValue)
                query = query.Where(l => l.Timestamp <= to.Value);

            // Counted before paging, so total reflects every match and not just the returned page.
            var totalCount = await query.CountAsync();

            // Newest first. page is 1-based, so page 3 with pageSize 50 skips 100 rows and takes
            // the next 50. The projection leaves out RawMessage and Metadata.
            var logs = await query
                .OrderByDescending(l => l.Timestamp)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(l => new
                {
                    l.Id,
                    l.SourceHost,
                    l.SourceIP,
                    l.Severity,
                    l.Facility,
                    l.Message,
                    l.Timestamp,
                    l.NotificationSent,
                    l.CreatedAt
                })
                .ToListAsync();

            // totalPages rounds up: 101 matches at pageSize 50 gives ceiling(2.02) = 3, and zero
            // matches gives 0.
            return Ok(new
            {
                total = totalCount,
                page,
                pageSize,
                totalPages = (int)Math.Ceiling(totalCount / (double)pageSize),
                logs
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error querying external logs");
            return StatusCode(500, new { error = "Failed to query logs", details = ex.Message });
        }
    }

    /// <summary>
    /// Get statistics about external logs
    /// GET /api/ExternalLogs/stats
    /// </summary>
    [HttpGet("stats")]
    [Authorize]
    public async Task<IActionResult> GetStats([FromQuery] int days = 7)
    {
        try
        {
            // The window is relative to the current UTC time, so days=7 covers entries whose
            // Timestamp falls within the last seven days; that Timestamp may be the
            // client-supplied value.
            var since = DateTime.UtcNow.AddDays(-days);

            var totalCount = await _dbContext.ExternalLogs
                .Where(l => l.Timestamp >= since)
                .CountAsync();

            // Each breakdown runs its own query with the same since filter, so one call makes five
            // database round trips.
            var bySeverity = await _dbContext.ExternalLogs
                .Where(l => l.Timestamp >= since)
                .GroupBy(l => l.Severity)
                .Select(g => new { severity = g.Key, count = g.Count() })
                .ToListAsync();

            // Keeps only the ten hosts with the most entries, largest first; the severity and
            // facility groupings are neither ordered nor capped.
            var byHost = await _dbContext.ExternalLogs
                .Where(l => l.Timestamp >= since)
                .GroupBy(l => l.SourceHost)
                .Select(g => new { sourceHost = g.Key, count = g.Count() })
                .OrderByDescending(x => x.count)
                .Take(10)
                .ToListAsync();

            var byFacility = await _dbContext.ExternalLogs
                .Where(l => l.Timestamp >= since)
                .GroupBy(l => l.Facility)
                .Select(g => new { facility = g.Key, count = g.Count() })
                .ToListAsync();

            // Counts entries whose flag was set by a successful notification during ingestion.
            var sentNotifications = await _dbContext.ExternalLogs
                .Where(l => l.Timestamp >= since && l.NotificationSent)
                .CountAsync();

            // Rate limiting stats
            var rateLimitedHosts = _notificationService?.GetRateLimitStats() ?? new Dictionary<string, int>();

            // rate_limited_hosts is an empty map when no notification service is registered.
            return Ok(new
            {
                total_logs = totalCount,
                by_severity = bySeverity,
                by_host = byHost,
                by_facility = byFacility,
                sent_notifications = sentNotifications,
                rate_limited_hosts = rateLimitedHosts
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting log statistics");
            return StatusCode(500, new { error = "Failed to get statistics", details = ex.Message });
        }
    }

    /// <summary>
    /// Purge old logs based on retention policy
    /// DELETE /api/ExternalLogs/purge?days=90
    /// </summary>
    [HttpDelete("purge")]
    [Authorize]
    public async Task<IActionResult> PurgeLogs([FromQuery] int? days = null)
    {
        try
        {
            // An explicit days query value wins; otherwise Logging:RetentionDays is used,
            // defaulting to 90.
            var retentionDays = days ?? _configuration.GetValue<int>("Logging:RetentionDays", 90);
            // Only entries strictly older than the cutoff are removed, so days=90 keeps the last
            // 90 days.
            var cutoffDate = DateTime.UtcNow.AddDays(-retentionDays);

            // Counted first so the response and log can report the number removed, and so an empty
            // purge returns early without a save.
            var logsToDelete = await _dbContext.ExternalLogs
                .Where(l => l.Timestamp < cutoffDate)
                .CountAsync();

            if (logsToDelete == 0)
            {
                return Ok(new { 
                    success = true, 
                    message = $"No logs to purge", 
                    logsDeleted = 0 
                });
            }

            // RemoveRange enumerates the filtered query, loading the matching entities into the
            // context, and SaveChangesAsync then deletes them.
            _dbContext.ExternalLogs.RemoveRange(
                _dbContext.ExternalLogs.Where(l => l.Timestamp < cutoffDate)
            );
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Purged {Count} external logs older than {Days} days",
                logsToDelete,
                retentionDays
            );

            // logsDeleted is the earlier count, taken in a separate query before the delete.
            return Ok(new { 
                success = true, 
                message = $"Successfully purged {logsToDelete} log(s) older than {retentionDays} days",
                logsDeleted = logsToDelete,
                cutoffDate = cutoffDate
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error purging external logs");
            return StatusCode(500, new { error = "Failed to purge logs", details = ex.Message });
        }
    }

    /// <summary>
    /// Get unique source hosts for filtering
    /// GET /api/ExternalLogs/hosts
    /// </summary>
    [HttpGet("hosts")]
    [Authorize]
    public async Task<IActionResult> GetHosts()
    {
        try
        {
            // Returns the distinct host names across all stored entries, sorted ascending, as a
            // bare array; no date window applies.
            var hosts = await _dbContext.ExternalLogs
                .Select(l => l.SourceHost)
                .Distinct()
                .OrderBy(h => h)
                .ToListAsync();

            return Ok(hosts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting source hosts");
            return StatusCode(500, new { error = "Failed to get hosts", details = ex.Message });
        }
    }
}
