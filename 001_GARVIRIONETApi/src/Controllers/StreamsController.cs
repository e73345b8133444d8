/*
 * Serves endpoints to list, read, create, update and delete stream proxies, each mapping an
 * incoming port to a forwarding host and port, and keeps their database rows matched with the
 * generated nginx config. Writes go through NginxRejection.ApplyAsync with an nginx step and a
 * database undo step, and a non-null rejection becomes the response unchanged. Create and update
 * save first and undo on rejection. Delete removes the config first and the row only after that.
 * Sync notifications and audit entries follow only a change nginx accepted.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Api.Extensions;
using GARVIRIO.NET.Api.Filters;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Exceptions;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// All endpoints require a signed-in user, and the writes also require the admin or user role.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class StreamsController : ControllerBase
{
    private readonly ApplicationDbContext context;
    private readonly INginxConfigService nginxConfig;
    private readonly IConfigurationSyncService syncService;
    private readonly IAuditLogService auditLog;

    public StreamsController(
        ApplicationDbContext context,
        INginxConfigService nginxConfig,
        IConfigurationSyncService syncService,
        IAuditLogService auditLog)
    {
        this.context = context;
        this.nginxConfig = nginxConfig;
        this.syncService = syncService;
        this.auditLog = auditLog;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<StreamDto>>> GetStreams()
    {
        // MapToDto reads only scalar fields, so the rows are loaded without any Include.
        var streams = await context.Streams.ToListAsync();
        return Ok(streams.Select(MapToDto));
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<StreamDto>> GetStream(int id)
    {
        var stream = await context.Streams.FindAsync(id);
        if (stream == null)
        {
            return NotFound();
        }
        return MapToDto(stream);
    }

    [HttpPost]
    [Authorize(Roles = "admin,user")]
    public async Task<ActionResult<StreamDto>> CreateStream([FromBody] CreateStreamDto dto)
    {
        // A missing NameIdentifier claim gives owner id 0, and a non-numeric one makes int.Parse
        // throw FormatException.
        var userIdClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        var userId = int.Parse(userIdClaim ?? "0");

        var stream = new StreamProxy
        {
            IncomingPort = dto.IncomingPort,
            ForwardingHost = dto.ForwardingHost,
            ForwardingPort = dto.ForwardingPort,
            Protocol = dto.Protocol,
            UserId = userId,
            CreatedAt = DateTime.UtcNow
        };

        context.Streams.Add(stream);
        // The save assigns stream.Id, which the notification, the audit record and the Location
        // header use.
        await context.SaveChangesAsync();

        // The first delegate generates this stream's config, tests the full nginx configuration
        // and reloads it; the undo delegate deletes the newly saved row.
        var rejection = await NginxRejection.ApplyAsync(nginxConfig, async () =>
                {
                    await nginxConfig.GenerateStreamConfigAsync(stream);
                    await nginxConfig.TestNginxConfigAsync();
                    await nginxConfig.ReloadNginxAsync();
                },
                async () =>
                {
                    context.Streams.Remove(stream);
                    await context.SaveChangesAsync();
                });
        if (rejection != null)
        {
            return NginxRejection.Result(rejection);
        }

        await syncService.SendNotifyAsync("Stream", stream.Id, ChangeOperation.Create);

        // Streams carry no name, so the audit description is built from the port: an IncomingPort
        // of 5432 gives "Port 5432".
        await auditLog.LogEntityActionAsync("StreamAdded", "Stream", stream.Id, $"Port {stream.IncomingPort}", "Created", this.GetCurrentUserId(),
            System.Text.Json.JsonSerializer.Serialize(new { stream.IncomingPort, stream.ForwardingHost, stream.ForwardingPort, stream.Protocol }), ipAddress: this.GetClientIpAddress());

        return CreatedAtAction(nameof(GetStream), new { id = stream.Id }, MapToDto(stream));
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> UpdateStream(int id, [FromBody] UpdateStreamDto dto)
    {
        var stream = await context.Streams.FindAsync(id);
        if (stream == null)
        {
            return NotFound();
        }

        // The snapshot is taken before any edits so the undo delegate can restore every column
        // with SetValues if nginx rejects the new config.
        var originalValues = context.Entry(stream).CurrentValues.Clone();
        var previousState = System.Text.Json.JsonSerializer.Serialize(new { stream.IncomingPort, stream.ForwardingHost, stream.ForwardingPort, stream.Protocol, stream.Enabled });

        // Only fields present in the DTO are applied; a null field leaves the stored value
        // untouched.
        if (dto.IncomingPort.HasValue) stream.IncomingPort = dto.IncomingPort.Value;
        if (dto.ForwardingHost != null) stream.ForwardingHost = dto.ForwardingHost;
        if (dto.ForwardingPort.HasValue) stream.ForwardingPort = dto.ForwardingPort.Value;
        if (dto.Protocol != null) stream.Protocol = dto.Protocol;
        if (dto.Enabled.HasValue) stream.Enabled = dto.Enabled.Value;

        stream.ModifiedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();

        var rejection = await NginxRejection.ApplyAsync(nginxConfig, async () =>
                {
                    await nginxConfig.GenerateStreamConfigAsync(stream);
                    await nginxConfig.TestNginxConfigAsync();
                    await nginxConfig.ReloadNginxAsync();
                },
                async () =>
                {
                    context.Entry(stream).CurrentValues.SetValues(originalValues);
                    await context.SaveChangesAsync();
                });
        if (rejection != null)
        {
            return NginxRejection.Result(rejection);
        }

        // This is sent after nginx accepted the change, so an update that was rolled back is not
        // announced.
        await syncService.SendNotifyAsync("Stream", stream.Id, ChangeOperation.Update);

        await auditLog.LogEntityActionAsync("StreamUpdated", "Stream", stream.Id, $"Port {stream.IncomingPort}", "Updated", this.GetCurrentUserId(),
            System.Text.Json.JsonSerializer.Serialize(new { stream.IncomingPort, stream.ForwardingHost, stream.ForwardingPort, stream.Protocol, stream.Enabled }), previousState, this.GetClientIpAddress());

        return NoContent();
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> DeleteStream(int id)
    {
        var stream = await context.Streams.FindAsync(id);
        if (stream == null)
        {
            return NotFound();
        }

        // The label is built here for the audit entry written after the delete.
        var streamName = $"Port {stream.IncomingPort}";
        // The config file named after the route id is deleted and nginx reloaded before the row
        // goes. No database change has happened yet, so the undo step does nothing and a rejection
        // leaves the row in place.
        var rejection = await NginxRejection.ApplyAsync(nginxConfig, async () =>
                {
                    await nginxConfig.DeleteConfigAsync($"stream-{id}.conf");
                    await nginxConfig.ReloadNginxAsync();
                },
                () => Task.CompletedTask);
        if (rejection != null)
        {
            return NginxRejection.Result(rejection);
        }

        // The row is removed only once nginx has dropped this stream's config.
        context.Streams.Remove(stream);
        await context.SaveChangesAsync();
        await syncService.SendNotifyAsync("Stream", id, ChangeOperation.Delete);

        await auditLog.LogEntityActionAsync("StreamDeleted", "Stream", id, streamName, "Deleted", this.GetCurrentUserId(),
            previousState: System.Text.Json.JsonSerializer.Serialize(new { stream.IncomingPort, stream.ForwardingHost, stream.ForwardingPort, stream.Protocol }), ipAddress: this.GetClientIpAddress());

        return NoContent();
    }

    /// <summary>
    /// This is a flat copy of the scalar columns, with no related entities read.
    /// </summary>
    private static StreamDto MapToDto(StreamProxy s) => new(
        s.Id,
        s.IncomingPort,
        s.ForwardingHost,
        s.ForwardingPort,
        s.Protocol,
        s.Enabled,
        s.CreatedAt,
        s.ModifiedAt
    );
}
