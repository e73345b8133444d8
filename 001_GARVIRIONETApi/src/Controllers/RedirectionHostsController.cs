/*
 * Exposes HTTP endpoints to list, read, create, update and delete redirection hosts, and keeps the
 * database rows and the generated nginx configuration in step. Create and update save to the
 * database first. They then pass an nginx step and an undo step to NginxRejection.ApplyAsync, and
 * a non-null rejection becomes the response as it is. Only after that step returns null does an
 * action send a sync notification and write an audit entry, so both describe changes nginx
 * accepted. Delete reverses the order: the nginx config goes first and the row is removed only
 * afterwards.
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
/// Every endpoint needs an authenticated user, and the write actions narrow this further to the
/// admin and user roles.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class RedirectionHostsController : ControllerBase
{
    private readonly ApplicationDbContext context;
    private readonly INginxConfigService nginxConfig;
    private readonly IConfigurationSyncService syncService;
    private readonly IAuditLogService auditLog;

    public RedirectionHostsController(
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
    public async Task<ActionResult<IEnumerable<RedirectionHostDto>>> GetRedirectionHosts()
    {
        // Certificate is loaded eagerly so MapToDto can read Certificate?.Name from each returned
        // row.
        var redirectionHosts = await context.RedirectionHosts
            .Include(r => r.Certificate)
            .ToListAsync();
        return Ok(redirectionHosts.Select(MapToDto));
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<RedirectionHostDto>> GetRedirectionHost(int id)
    {
        var redirectionHost = await context.RedirectionHosts
            .Include(r => r.Certificate)
            .FirstOrDefaultAsync(r => r.Id == id);
        if (redirectionHost == null)
        {
            return NotFound();
        }
        return MapToDto(redirectionHost);
    }

    [HttpPost]
    [Authorize(Roles = "admin,user")]
    public async Task<ActionResult<RedirectionHostDto>> CreateRedirectionHost([FromBody] CreateRedirectionHostDto dto)
    {
        // The NameIdentifier claim becomes the owner id: a missing claim gives 0, and a
        // non-numeric value makes int.Parse throw FormatException.
        var userIdClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        var userId = int.Parse(userIdClaim ?? "0");

        var redirectionHost = new RedirectionHost
        {
            DomainNames = dto.DomainNames,
            ForwardScheme = dto.ForwardScheme,
            ForwardDomainName = dto.ForwardDomainName,
            ForwardHttpCode = dto.ForwardHttpCode,
            PreservePath = dto.PreservePath,
            BlockExploits = dto.BlockExploits,
            AdvancedConfig = dto.AdvancedConfig ?? string.Empty,
            CertificateId = dto.CertificateId,
            SslForced = dto.SslForced,
            UserId = userId,
            CreatedAt = DateTime.UtcNow
        };

        // Saving before touching nginx gives the row its generated Id, which the notification, the
        // audit entry and the CreatedAtAction location all use.
        context.RedirectionHosts.Add(redirectionHost);
        await context.SaveChangesAsync();

        // The first delegate writes this host's config, tests the whole nginx configuration and
        // reloads it. The second is handed over as the undo step and deletes the row saved above,
        // so a rejected config does not leave a stored host behind.
        var rejection = await NginxRejection.ApplyAsync(nginxConfig, async () =>
                {
                    await nginxConfig.GenerateRedirectionHostConfigAsync(redirectionHost);
                    await nginxConfig.TestNginxConfigAsync();
                    await nginxConfig.ReloadNginxAsync();
                },
                async () =>
                {
                    context.RedirectionHosts.Remove(redirectionHost);
                    await context.SaveChangesAsync();
                });
        if (rejection != null)
        {
            return NginxRejection.Result(rejection);
        }

        // This is sent only once nginx has accepted the change, so listeners are not told about a
        // host that was rolled back.
        await syncService.SendNotifyAsync("RedirectionHost", redirectionHost.Id, ChangeOperation.Create);

        // The audit description joins the domains, so ["a.com","b.com"] becomes "a.com, b.com";
        // the JSON new state holds only the four routing fields.
        await auditLog.LogEntityActionAsync("RedirectionHostAdded", "RedirectionHost", redirectionHost.Id, string.Join(", ", redirectionHost.DomainNames), "Created",
            this.GetCurrentUserId(), System.Text.Json.JsonSerializer.Serialize(new { redirectionHost.DomainNames, redirectionHost.ForwardScheme, redirectionHost.ForwardDomainName, redirectionHost.ForwardHttpCode }), ipAddress: this.GetClientIpAddress());

        return CreatedAtAction(nameof(GetRedirectionHost), new { id = redirectionHost.Id }, MapToDto(redirectionHost));
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> UpdateRedirectionHost(int id, [FromBody] UpdateRedirectionHostDto dto)
    {
        var redirectionHost = await context.RedirectionHosts.FindAsync(id);
        if (redirectionHost == null)
        {
            return NotFound();
        }

        // This snapshot of the tracked values is taken before any field changes. The undo delegate
        // writes it back with SetValues and saves, which restores the row if nginx rejects the new
        // config.
        var originalValues = context.Entry(redirectionHost).CurrentValues.Clone();
        // The audit "before" picture is captured now because the properties are overwritten below.
        var previousState = System.Text.Json.JsonSerializer.Serialize(new { redirectionHost.DomainNames, redirectionHost.ForwardScheme, redirectionHost.ForwardDomainName, redirectionHost.ForwardHttpCode, redirectionHost.Enabled, redirectionHost.CertificateId });

        // This is a partial update: a null DTO field leaves the stored value as it is, so clients
        // send only what changes.
        if (dto.DomainNames != null) redirectionHost.DomainNames = dto.DomainNames;
        if (dto.ForwardScheme != null) redirectionHost.ForwardScheme = dto.ForwardScheme;
        if (dto.ForwardDomainName != null) redirectionHost.ForwardDomainName = dto.ForwardDomainName;
        if (dto.ForwardHttpCode.HasValue) redirectionHost.ForwardHttpCode = dto.ForwardHttpCode.Value;
        if (dto.PreservePath.HasValue) redirectionHost.PreservePath = dto.PreservePath.Value;
        if (dto.BlockExploits.HasValue) redirectionHost.BlockExploits = dto.BlockExploits.Value;
        if (dto.AdvancedConfig != null) redirectionHost.AdvancedConfig = dto.AdvancedConfig;
        if (dto.Enabled.HasValue) redirectionHost.Enabled = dto.Enabled.Value;
        // A CertificateId of 0 clears the link and stores null, any other value such as 5 links
        // that certificate, and omitting the field keeps the current one.
        if (dto.CertificateId.HasValue) redirectionHost.CertificateId = dto.CertificateId == 0 ? null : dto.CertificateId;
        if (dto.SslForced.HasValue) redirectionHost.SslForced = dto.SslForced.Value;

        redirectionHost.ModifiedAt = DateTime.UtcNow;
        // The edit is saved before nginx runs, as in create; the undo relies on originalValues and
        // not on a transaction.
        await context.SaveChangesAsync();

        var rejection = await NginxRejection.ApplyAsync(nginxConfig, async () =>
                {
                    await nginxConfig.GenerateRedirectionHostConfigAsync(redirectionHost);
                    await nginxConfig.TestNginxConfigAsync();
                    await nginxConfig.ReloadNginxAsync();
                },
                async () =>
                {
                    context.Entry(redirectionHost).CurrentValues.SetValues(originalValues);
                    await context.SaveChangesAsync();
                });
        if (rejection != null)
        {
            return NginxRejection.Result(rejection);
        }

        await syncService.SendNotifyAsync("RedirectionHost", redirectionHost.Id, ChangeOperation.Update);

        await auditLog.LogEntityActionAsync("RedirectionHostUpdated", "RedirectionHost", redirectionHost.Id, string.Join(", ", redirectionHost.DomainNames), "Updated",
            this.GetCurrentUserId(), System.Text.Json.JsonSerializer.Serialize(new { redirectionHost.DomainNames, redirectionHost.ForwardScheme, redirectionHost.ForwardDomainName, redirectionHost.ForwardHttpCode, redirectionHost.Enabled }), previousState, this.GetClientIpAddress());

        return NoContent();
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> DeleteRedirectionHost(int id)
    {
        var redirectionHost = await context.RedirectionHosts.FindAsync(id);
        if (redirectionHost == null)
        {
            return NotFound();
        }

        var domainNames = string.Join(", ", redirectionHost.DomainNames);
        // The nginx file is removed and nginx reloaded before the database delete. The undo step
        // does nothing because no database change has been made yet, so on rejection the row
        // stays.
        var rejection = await NginxRejection.ApplyAsync(nginxConfig, async () =>
                {
                    await nginxConfig.DeleteConfigAsync($"redirection-host-{id}.conf");
                    await nginxConfig.ReloadNginxAsync();
                },
                () => Task.CompletedTask);
        if (rejection != null)
        {
            return NginxRejection.Result(rejection);
        }

        // The row is removed only after nginx has dropped this host's config.
        context.RedirectionHosts.Remove(redirectionHost);
        await context.SaveChangesAsync();
        await syncService.SendNotifyAsync("RedirectionHost", id, ChangeOperation.Delete);

        // previousState is read from the entity object, which is still in memory after
        // SaveChangesAsync removed its row.
        await auditLog.LogEntityActionAsync("RedirectionHostDeleted", "RedirectionHost", id, domainNames, "Deleted", this.GetCurrentUserId(), previousState: System.Text.Json.JsonSerializer.Serialize(new { redirectionHost.DomainNames, redirectionHost.ForwardScheme, redirectionHost.ForwardDomainName }), ipAddress: this.GetClientIpAddress());

        return NoContent();
    }

    /// <summary>
    /// CertificateName comes from the navigation property and is null whenever no certificate is
    /// linked or it was not loaded.
    /// </summary>
    private static RedirectionHostDto MapToDto(RedirectionHost r) => new(
        r.Id,
        r.DomainNames,
        r.ForwardScheme,
        r.ForwardDomainName,
        r.ForwardHttpCode,
        r.PreservePath,
        r.BlockExploits,
        r.AdvancedConfig,
        r.Enabled,
        r.CertificateId,
        r.Certificate?.Name,
        r.SslForced,
        r.CreatedAt,
        r.ModifiedAt
    );
}
