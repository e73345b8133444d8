/*
 * Exposes read-only HTTP endpoints over stored audit log entries, plus one admin-only endpoint
 * that deletes old entries. Each action hands its route and query values to the injected audit log
 * service, then projects the returned entries into anonymous JSON shapes, so each endpoint exposes
 * only the fields it lists. The list endpoints wrap the entries with a count and echo back their
 * inputs, while the single-entry endpoint also returns metadata. Every action uses the same error
 * pattern: any exception is logged and turned into a 500 response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GARVIRIO.NET.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// The class-level Authorize attribute requires an authenticated caller for every action here; the
/// cleanup action also requires the admin role on top of this.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class AuditLogsController : ControllerBase
{
    /// <summary>
    /// All data access goes through this service; the controller keeps no state of its own between
    /// requests.
    /// </summary>
    private readonly IAuditLogService auditLogService;
    private readonly ILogger<AuditLogsController> logger;

    public AuditLogsController(IAuditLogService auditLogService, ILogger<AuditLogsController> logger)
    {
        this.auditLogService = auditLogService;
        this.logger = logger;
    }

    /// <summary>
    /// Get audit logs with optional filtering.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult> GetAuditLogs(
        [FromQuery] string? eventType = null,
        [FromQuery] int? userId = null,
        [FromQuery] string? entityType = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] int limit = 100)
    {
        // Any exception from the service or the projection falls into the catch below rather than
        // reaching the caller unhandled.
        try
        {
            var logs = await auditLogService.GetAuditLogsAsync(eventType, userId, entityType, startDate, endDate, limit);

            // The filters object echoes the values actually used, including the default limit of
            // 100 when the caller gives none, so a client can see which query produced the list.
            return Ok(new
            {
                count = logs.Count(),
                filters = new { eventType, userId, entityType, startDate, endDate, limit },
                logs = logs.Select(log => new
                {
                    log.Id,
                    log.Timestamp,
                    log.NodeId,
                    log.UserId,
                    log.UserEmail,
                    log.EventType,
                    log.EntityType,
                    log.EntityId,
                    log.EntityName,
                    log.Action,
                    log.Success,
                    log.ErrorMessage,
                    log.IpAddress,
                    log.SyncOperationId
                })
            });
        }
        catch (Exception ex)
        {
            // Logging the full exception keeps the stack trace on the server side, while the
            // response below carries only the message text.
            logger.LogError(ex, "Failed to retrieve audit logs");
            return StatusCode(500, new { error = "Failed to retrieve audit logs", details = ex.Message });
        }
    }

    /// <summary>
    /// Get audit logs for a specific entity.
    /// </summary>
    [HttpGet("entity/{entityType}/{entityId:int}")]
    public async Task<ActionResult> GetEntityAuditLogs(string entityType, int entityId, [FromQuery] int limit = 50)
    {
        try
        {
            // The int route constraint on entityId means a request with a non-numeric id never
            // reaches this action, because routing finds no match.
            var logs = await auditLogService.GetEntityAuditLogsAsync(entityType, entityId, limit);

            // Unlike the general list, this shape includes ChangeData and PreviousData and leaves
            // out entity and sync fields, since the entity is already named in the route.
            return Ok(new
            {
                entityType,
                entityId,
                count = logs.Count(),
                logs = logs.Select(log => new
                {
                    log.Id,
                    log.Timestamp,
                    log.NodeId,
                    log.UserId,
                    log.UserEmail,
                    log.EventType,
                    log.Action,
                    log.ChangeData,
                    log.PreviousData,
                    log.Success,
                    log.ErrorMessage,
                    log.IpAddress
                })
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to retrieve entity audit logs");
            return StatusCode(500, new { error = "Failed to retrieve entity audit logs", details = ex.Message });
        }
    }

    /// <summary>
    /// Get a specific audit log entry by ID.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<ActionResult> GetAuditLog(int id)
    {
        try
        {
            var log = await auditLogService.GetAuditLogAsync(id);

            // A missing entry becomes a 404 whose error text names the requested id, rather than
            // an empty 200 response.
            if (log == null)
            {
                return NotFound(new { error = $"Audit log {id} not found" });
            }

            return Ok(new
            {
                log.Id,
                log.Timestamp,
                log.NodeId,
                log.UserId,
                log.UserEmail,
                log.EventType,
                log.EntityType,
                log.EntityId,
                log.EntityName,
                log.Action,
                log.ChangeData,
                log.PreviousData,
                log.Success,
                log.ErrorMessage,
                log.IpAddress,
                log.SyncOperationId,
                log.Metadata
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to retrieve audit log");
            return StatusCode(500, new { error = "Failed to retrieve audit log", details = ex.Message });
        }
    }

    /// <summary>
    /// Get distinct event types.
    /// </summary>
    [HttpGet("event-types")]
    public async Task<ActionResult> GetEventTypes()
    {
        try
        {
            // This call applies no filters and passes a limit of 10000, so the event type list is
            // built only from whatever entries that single call returns.
            var logs = await auditLogService.GetAuditLogsAsync(limit: 10000);
            // Types are de-duplicated and sorted. For example, entries typed B, A and B yield the
            // list A, B with a count of 2.
            var eventTypes = logs.Select(l => l.EventType).Distinct().OrderBy(e => e).ToList();

            return Ok(new
            {
                count = eventTypes.Count,
                eventTypes
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to retrieve event types");
            return StatusCode(500, new { error = "Failed to retrieve event types", details = ex.Message });
        }
    }

    /// <summary>
    /// Cleanup old audit logs (admin only).
    /// </summary>
    [HttpPost("cleanup")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult> CleanupOldLogs([FromQuery] int? retentionDays = null)
    {
        try
        {
            // A missing retentionDays falls back to 90, so a bare POST keeps the last 90 days. A
            // value of 30 is passed as 30, and zero or negative values reach the service
            // unchanged.
            var days = retentionDays ?? 90;
            var deletedCount = await auditLogService.CleanupOldLogsAsync(days);

            // The response reports the number of deleted records from the service and the
            // retention period used, stamped with the current UTC time.
            return Ok(new
            {
                message = $"Cleanup completed: {deletedCount} records deleted",
                deletedCount,
                retentionDays = days,
                timestamp = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to cleanup audit logs");
            return StatusCode(500, new { error = "Failed to cleanup audit logs", details = ex.Message });
        }
    }
}
