/*
 * Provides CRUD endpoints for dead hosts; callers must be authenticated, and changes need the
 * admin or user role. Writes go to ApplicationDbContext and the nginx configuration is kept in
 * step with them. Create and update save the row first, then generate the config, test it and
 * reload nginx through NginxRejection.ApplyAsync, passing a delegate that deletes the new row or
 * restores the saved values. A non-null error from that call is returned via NginxRejection.Result
 * and ends the request. Delete runs the other way round: it removes the config file and reloads
 * nginx before removing the row. The sync notification and audit entry are sent only once nginx
 * has accepted the change.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Api.Extensions;
using GARVIRIO.NET.Api.Filters;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Api.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class DeadHostsController : ControllerBase
{
    private readonly ApplicationDbContext context;
    private readonly INginxConfigService nginxConfig;
    private readonly IConfigurationSyncService syncService;
    private readonly IAuditLogService auditLog;

    public DeadHostsController(ApplicationDbContext context, INginxConfigService nginxConfig, IConfigurationSyncService syncService, IAuditLogService auditLog)
    {
        this.context = context;
        this.nginxConfig = nginxConfig;
        this.syncService = syncService;
        this.auditLog = auditLog;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<DeadHostDto>>> GetDeadHosts()
    {
        // Certificate is included so MapToDto can report the certificate name.
        var deadHosts = await context.DeadHosts
            .Include(d => d.Certificate)
            .ToListAsync();

        return Ok(deadHosts.Select(MapToDto));
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<DeadHostDto>> GetDeadHost(int id)
    {
        var deadHost = await context.DeadHosts
            .Include(d => d.Certificate)
            .FirstOrDefaultAsync(d => d.Id == id);

        if (deadHost == null)
        {
            return NotFound();
        }

        return MapToDto(deadHost);
    }

    [HttpPost]
    [Authorize(Roles = "admin,user")]
    public async Task<ActionResult<DeadHostDto>> CreateDeadHost([FromBody] CreateDeadHostDto dto)
    {
        // A missing NameIdentifier claim falls back to user id 0; a non-numeric claim value makes
        // int.Parse throw.
        var userId = int.Parse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "0");

        var deadHost = new DeadHost
        {
            DomainNames = dto.DomainNames,
            CertificateId = dto.CertificateId,
            UserId = userId,
            CreatedAt = DateTime.UtcNow
        };

        // Saved before any nginx work so that deadHost.Id is assigned; the notify call, the audit
        // entry and the CreatedAtAction route all use that Id.
        context.DeadHosts.Add(deadHost);
        await context.SaveChangesAsync();

        var configError = await NginxRejection.ApplyAsync(
            nginxConfig,
            async () =>
            {
                await nginxConfig.GenerateDeadHostConfigAsync(deadHost);
                await nginxConfig.TestNginxConfigAsync();
                await nginxConfig.ReloadNginxAsync();
            },
            async () =>
            {
                // Undo delegate for the insert: it deletes the row saved above.
                context.DeadHosts.Remove(deadHost);
                await context.SaveChangesAsync();
            });
        if (configError is not null)
        {
            return NginxRejection.Result(configError);
        }

        // Reached only when configError is null, so nothing is notified or audited for a host that
        // nginx rejected.
        await syncService.SendNotifyAsync("DeadHost", deadHost.Id, ChangeOperation.Create);
        // string.Join builds the audit display name; for example, domains a.com and b.com give
        // "a.com, b.com".
        await auditLog.LogEntityActionAsync(
            "DeadHostAdded",
            "DeadHost",
            deadHost.Id,
            string.Join(", ", deadHost.DomainNames),
            "Created",
            this.GetCurrentUserId(),
            JsonSerializer.Serialize(new { deadHost.DomainNames, deadHost.CertificateId }),
            null,
            this.GetClientIpAddress());

        return CreatedAtAction(nameof(GetDeadHost), new { id = deadHost.Id }, MapToDto(deadHost));
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> UpdateDeadHost(int id, [FromBody] UpdateDeadHostDto dto)
    {
        var deadHost = await context.DeadHosts.FindAsync(id);
        if (deadHost == null)
        {
            return NotFound();
        }

        // Clone copies the tracked values before any change so the undo delegate can write them
        // back with SetValues. previousState is a separate JSON copy kept for the audit log.
        var originalValues = context.Entry(deadHost).CurrentValues.Clone();
        var previousState = JsonSerializer.Serialize(new
        {
            deadHost.DomainNames,
            deadHost.CertificateId,
            deadHost.Enabled
        });

        // Each DTO field is optional and null keeps the stored value; for example, a body with
        // only Enabled toggles the host and leaves domains and certificate alone.
        if (dto.DomainNames != null)
        {
            deadHost.DomainNames = dto.DomainNames;
        }

        // As in update_dead_host: null leaves the certificate as it is, 0 removes it.
        if (dto.CertificateId.HasValue)
        {
            deadHost.CertificateId = dto.CertificateId == 0 ? null : dto.CertificateId;
        }

        if (dto.Enabled.HasValue)
        {
            deadHost.Enabled = dto.Enabled.Value;
        }

        // ModifiedAt is updated and saved before nginx is touched, even when the DTO changed
        // nothing.
        deadHost.ModifiedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();

        var configError = await NginxRejection.ApplyAsync(
            nginxConfig,
            async () =>
            {
                await nginxConfig.GenerateDeadHostConfigAsync(deadHost);
                await nginxConfig.TestNginxConfigAsync();
                await nginxConfig.ReloadNginxAsync();
            },
            async () =>
            {
                // Writes back the cloned values, ModifiedAt included, and saves them, which undoes
                // the update above.
                context.Entry(deadHost).CurrentValues.SetValues(originalValues);
                await context.SaveChangesAsync();
            });
        if (configError is not null)
        {
            return NginxRejection.Result(configError);
        }

        await syncService.SendNotifyAsync("DeadHost", deadHost.Id, ChangeOperation.Update);
        await auditLog.LogEntityActionAsync(
            "DeadHostUpdated",
            "DeadHost",
            deadHost.Id,
            string.Join(", ", deadHost.DomainNames),
            "Updated",
            this.GetCurrentUserId(),
            JsonSerializer.Serialize(new { deadHost.DomainNames, deadHost.CertificateId, deadHost.Enabled }),
            previousState,
            this.GetClientIpAddress());

        return NoContent();
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> DeleteDeadHost(int id)
    {
        var deadHost = await context.DeadHosts.FindAsync(id);
        if (deadHost == null)
        {
            return NotFound();
        }

        // Joined before removal so the audit display name is still available after the entity is
        // deleted.
        var domainNames = string.Join(", ", deadHost.DomainNames);

        var configError = await NginxRejection.ApplyAsync(
            nginxConfig,
            async () =>
            {
                // Unlike create and update, there is no test step here. The undo delegate does
                // nothing because the database is not touched until the nginx steps have
                // succeeded.
                await nginxConfig.DeleteConfigAsync($"dead-host-{id}.conf");
                await nginxConfig.ReloadNginxAsync();
            },
            () => Task.CompletedTask);
        if (configError is not null)
        {
            return NginxRejection.Result(configError);
        }

        // The row is removed only once the config delete and reload have succeeded; if they fail,
        // the host stays in the database.
        context.DeadHosts.Remove(deadHost);
        await context.SaveChangesAsync();

        await syncService.SendNotifyAsync("DeadHost", id, ChangeOperation.Delete);
        // After Remove the in-memory entity still holds its values, so it supplies the previous
        // state. The new state is null for a delete.
        await auditLog.LogEntityActionAsync(
            "DeadHostDeleted",
            "DeadHost",
            id,
            domainNames,
            "Deleted",
            this.GetCurrentUserId(),
            null,
            JsonSerializer.Serialize(new { deadHost.DomainNames, deadHost.CertificateId }),
            this.GetClientIpAddress());

        return NoContent();
    }

    /// <summary>
    /// CertificateName comes from the Certificate navigation and is null when the host has no
    /// certificate or the navigation is not loaded.
    /// </summary>
    private static DeadHostDto MapToDto(DeadHost d)
    {
        return new DeadHostDto(
            d.Id,
            d.DomainNames,
            d.CertificateId,
            d.Certificate?.Name,
            d.Enabled,
            d.CreatedAt,
            d.ModifiedAt);
    }
}
