/*
 * Serves REST endpoints for access lists, which hold basic-auth users and client address rules,
 * using EF Core for storage and regenerating nginx configuration on writes. Create, update and
 * delete each follow the same order. The database change is saved first, or staged for delete, and
 * then ApplyNginxChangeAsync writes the nginx files, tests the configuration and reloads nginx. If
 * nginx rejects the result, a supplied undo delegate restores the database and the rejection is
 * returned to the client. Only after that step are the sync notification and audit entry sent. The
 * external-ref endpoint changes only the database row and the audit log.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Api.Filters;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Exceptions;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Shared.Validation;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using GARVIRIO.NET.Api.Extensions;

namespace GARVIRIO.NET.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class AccessListsController : ControllerBase
{
    /// <summary>
    /// The main saves and the undo delegates all run on this one context, so a rollback works on
    /// the same tracked entities that the request just changed.
    /// </summary>
    private readonly ApplicationDbContext context;
    private readonly IAuthService authService;
    private readonly IConfigurationSyncService syncService;
    private readonly IAuditLogService auditLog;
    private readonly INginxConfigService nginxConfig;
    private readonly ILogger<AccessListsController> logger;

    public AccessListsController(
        ApplicationDbContext context,
        IAuthService authService,
        IConfigurationSyncService syncService,
        IAuditLogService auditLog,
        INginxConfigService nginxConfig,
        ILogger<AccessListsController> logger)
    {
        this.context = context;
        this.authService = authService;
        this.syncService = syncService;
        this.auditLog = auditLog;
        this.nginxConfig = nginxConfig;
        this.logger = logger;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<AccessListDto>>> GetAccessLists()
    {
        // Both collections are loaded eagerly because MapToDto reads Authorizations and Clients
        // for every list.
        var accessLists = await context.AccessLists
            .Include(a => a.Authorizations)
            .Include(a => a.Clients)
            .ToListAsync();

        return Ok(accessLists.Select(MapToDto));
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<AccessListDto>> GetAccessList(int id)
    {
        var accessList = await context.AccessLists
            .Include(a => a.Authorizations)
            .Include(a => a.Clients)
            .FirstOrDefaultAsync(a => a.Id == id);

        // An unknown id gives 404 and never reaches mapping.
        if (accessList == null) return NotFound();
        return MapToDto(accessList);
    }

    [HttpPost]
    [Authorize(Roles = "admin,user")]
    public async Task<ActionResult<AccessListDto>> CreateAccessList([FromBody] CreateAccessListDto dto)
    {
        // The ExternalRef check runs before any entity is built, so a bad value writes nothing.
        if (!ExternalRefValidator.IsValidOrEmpty(dto.ExternalRef))
        {
            return BadRequest(new { message = "ExternalRef must start with 'sd:' and be at most 64 characters" });
        }

        // A missing NameIdentifier claim falls back to "0", so UserId becomes 0. A claim that is
        // present but not numeric makes int.Parse throw instead.
        var userId = int.Parse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "0");

        var accessList = new AccessList
        {
            Name = dto.Name,
            SatisfyAny = dto.SatisfyAny,
            PassAuth = dto.PassAuth,
            ExternalRef = ExternalRefValidator.NormalizeForCreate(dto.ExternalRef),
            UserId = userId,
            CreatedAt = DateTime.UtcNow
        };

        // A null Authorizations list means the new access list has no users. Each password is
        // hashed here, so only the hash is put on the entity.
        if (dto.Authorizations != null)
        {
            foreach (var auth in dto.Authorizations)
            {
                accessList.Authorizations.Add(new AccessListAuth
                {
                    Username = auth.Username,
                    PasswordHash = authService.HashPassword(auth.Password),
                    CreatedAt = DateTime.UtcNow
                });
            }
        }

        if (dto.Clients != null)
        {
            foreach (var client in dto.Clients)
            {
                accessList.Clients.Add(new AccessListClient
                {
                    Directive = client.Directive,
                    Address = client.Address,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }

        // Saving before the nginx step gives accessList.Id its database value, which the config
        // generator, the notification and CreatedAtAction all use.
        context.AccessLists.Add(accessList);
        await context.SaveChangesAsync();

        // Explicitly loads both collections from the store after the insert, so generation and
        // MapToDto see the saved child rows.
        await context.Entry(accessList).Collection(a => a.Authorizations).LoadAsync();
        await context.Entry(accessList).Collection(a => a.Clients).LoadAsync();

        // The work step generates this list's config, then the shared helper tests and reloads
        // nginx. The undo step deletes the row that was just inserted.
        var rejection = await ApplyNginxChangeAsync(
            () => nginxConfig.GenerateAccessListConfigAsync(accessList),
            async () =>
            {
                // nginx rejected the change: undo the DB change so nginx and the database stay consistent.
                context.AccessLists.Remove(accessList);
                await context.SaveChangesAsync();
            });
        // A non-null value means nginx refused the new config. The response comes from
        // NginxRejection.Result, and no notification or audit entry is written.
        if (rejection != null)
        {
            return NginxRejection.Result(rejection);
        }

        // This line is also reached when the nginx step threw, because ApplyNginxChangeAsync
        // returns null in that case too.
        await syncService.SendNotifyAsync("AccessList", accessList.Id, ChangeOperation.Created);

        await auditLog.LogEntityActionAsync(
            changeType: "AccessListAdded",
            entityType: "AccessList",
            entityId: accessList.Id,
            entityName: accessList.Name,
            action: "Created",
            userId: this.GetCurrentUserId(),
            newValues: JsonSerializer.Serialize(new
            {
                accessList.Name,
                accessList.SatisfyAny,
                accessList.PassAuth,
                AuthorizationCount = accessList.Authorizations.Count,
                ClientCount = accessList.Clients.Count
            }),
            ipAddress: this.GetClientIpAddress());

        // Returns 201 with a Location pointing at GetAccessList for the new id.
        return CreatedAtAction(nameof(GetAccessList), new { id = accessList.Id }, MapToDto(accessList));
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> UpdateAccessList(int id, [FromBody] UpdateAccessListDto dto)
    {
        var accessList = await context.AccessLists
            .Include(a => a.Authorizations)
            .Include(a => a.Clients)
            .FirstOrDefaultAsync(a => a.Id == id);

        if (accessList == null) return NotFound();

        // Capture original state before modification for rollback
        var originalValues = context.Entry(accessList).CurrentValues.Clone();
        // Children are copied into new objects because the tracked originals may be removed below.
        // The copies keep Username, PasswordHash and CreatedAt but no Id, so a rollback inserts
        // them as new rows.
        var originalAuthorizations = accessList.Authorizations.Select(CopyAuthorization).ToList();
        var originalClients = accessList.Clients.Select(CopyClient).ToList();

        // The audit snapshot keeps only scalar fields and child counts, not user names or
        // addresses.
        var previousState = JsonSerializer.Serialize(new
        {
            accessList.Name,
            accessList.SatisfyAny,
            accessList.PassAuth,
            AuthorizationCount = accessList.Authorizations.Count,
            ClientCount = accessList.Clients.Count
        });

        // Partial update: a null Name or an absent flag leaves the stored value unchanged.
        if (dto.Name != null) accessList.Name = dto.Name;
        if (dto.SatisfyAny.HasValue) accessList.SatisfyAny = dto.SatisfyAny.Value;
        if (dto.PassAuth.HasValue) accessList.PassAuth = dto.PassAuth.Value;

        if (dto.Authorizations != null)
        {
            // A non-null list replaces the existing users rather than merging with them. Sending
            // an empty list deletes every user of this access list.
            context.AccessListAuths.RemoveRange(accessList.Authorizations);
            accessList.Authorizations.Clear();

            foreach (var auth in dto.Authorizations)
            {
                // A blank password keeps the user's stored password; a new user without one is left out.
                var passwordHash = string.IsNullOrEmpty(auth.Password)
                    ? originalAuthorizations.FirstOrDefault(a => a.Username == auth.Username)?.PasswordHash
                    : authService.HashPassword(auth.Password);
                // Example: the stored users are alice and carol. The request sends alice with a
                // blank password and bob with a blank password. Alice keeps her old hash, bob is
                // skipped, and carol is removed. Usernames are matched with an exact,
                // case-sensitive ==.
                if (passwordHash == null) continue;

                accessList.Authorizations.Add(new AccessListAuth
                {
                    Username = auth.Username,
                    PasswordHash = passwordHash,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }

        if (dto.Clients != null)
        {
            // As with users, a non-null Clients list replaces all existing rules, and an empty
            // list removes them all.
            context.AccessListClients.RemoveRange(accessList.Clients);
            accessList.Clients.Clear();

            foreach (var client in dto.Clients)
            {
                accessList.Clients.Add(new AccessListClient
                {
                    Directive = client.Directive,
                    Address = client.Address,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }

        // Tri-state ExternalRef: null = field omitted (leave the integration tag untouched),
        // empty string = clear it, any other value = set (validated).
        if (dto.ExternalRef == string.Empty)
        {
            accessList.ExternalRef = null;
        }
        else if (dto.ExternalRef != null)
        {
            // IsValid is used here rather than IsValidOrEmpty because the empty case is already
            // handled above. Returning at this point skips SaveChangesAsync, so this method writes
            // none of the edits made above.
            if (!ExternalRefValidator.IsValid(dto.ExternalRef))
            {
                return BadRequest(new { message = "ExternalRef must start with 'sd:' and be at most 64 characters" });
            }
            accessList.ExternalRef = dto.ExternalRef;
        }

        accessList.ModifiedAt = DateTime.UtcNow;

        // The update is saved before nginx sees it, so the generator reads the new state.
        await context.SaveChangesAsync();

        var rejection = await ApplyNginxChangeAsync(
            () => nginxConfig.GenerateAccessListConfigAsync(accessList),
            async () =>
            {
                // nginx rejected the change: restore the DB so nginx and the database stay consistent.
                context.Entry(accessList).CurrentValues.SetValues(originalValues);
                // The collections are rebuilt only if the request replaced them. Fresh copies are
                // added because the original rows were deleted by the earlier save.
                if (dto.Authorizations != null)
                {
                    context.AccessListAuths.RemoveRange(accessList.Authorizations);
                    accessList.Authorizations.Clear();
                    foreach (var auth in originalAuthorizations)
                    {
                        accessList.Authorizations.Add(CopyAuthorization(auth));
                    }
                }
                if (dto.Clients != null)
                {
                    context.AccessListClients.RemoveRange(accessList.Clients);
                    accessList.Clients.Clear();
                    foreach (var client in originalClients)
                    {
                        accessList.Clients.Add(CopyClient(client));
                    }
                }

                await context.SaveChangesAsync();
            });
        if (rejection != null)
        {
            return NginxRejection.Result(rejection);
        }

        // As in create, notification and audit run only when nginx did not reject the change.
        await syncService.SendNotifyAsync("AccessList", accessList.Id, ChangeOperation.Updated);

        await auditLog.LogEntityActionAsync(
            changeType: "AccessListUpdated",
            entityType: "AccessList",
            entityId: accessList.Id,
            entityName: accessList.Name,
            action: "Updated",
            userId: this.GetCurrentUserId(),
            newValues: JsonSerializer.Serialize(new
            {
                accessList.Name,
                accessList.SatisfyAny,
                accessList.PassAuth,
                AuthorizationCount = accessList.Authorizations.Count,
                ClientCount = accessList.Clients.Count
            }),
            previousState: previousState,
            ipAddress: this.GetClientIpAddress());

        return NoContent();
    }

    /// <summary>
    /// Admin only. This endpoint changes ExternalRef alone and does not regenerate nginx config or
    /// send a sync notification.
    /// </summary>
    [HttpPut("{id}/external-ref")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<AccessListDto>> SetAccessListExternalRef(int id, [FromBody] SetAccessListExternalRefDto dto)
    {
        var accessList = await context.AccessLists
            .Include(a => a.Authorizations)
            .Include(a => a.Clients)
            .FirstOrDefaultAsync(a => a.Id == id);

        if (accessList == null) return NotFound();

        var previousRef = accessList.ExternalRef;

        // ExternalRef: null = rejected, empty string = clear it, any other value = set (validated).
        if (dto.ExternalRef == null)
        {
            // Unlike the update endpoint, a null value is refused here, since changing the ref is
            // this endpoint's only purpose.
            return BadRequest(new { message = "ExternalRef is required (send an empty string to clear it)" });
        }
        else if (dto.ExternalRef == string.Empty)
        {
            accessList.ExternalRef = null;
        }
        else
        {
            if (!ExternalRefValidator.IsValid(dto.ExternalRef))
            {
                return BadRequest(new { message = "ExternalRef must start with 'sd:' and be at most 64 characters" });
            }
            accessList.ExternalRef = dto.ExternalRef;
        }

        accessList.ModifiedAt = DateTime.UtcNow;

        // No nginx step follows, so this save is final.
        await context.SaveChangesAsync();

        await auditLog.LogEntityActionAsync(
            changeType: "set-external-ref",
            entityType: "AccessList",
            entityId: accessList.Id,
            entityName: accessList.Name,
            action: "Updated",
            userId: this.GetCurrentUserId(),
            newValues: JsonSerializer.Serialize(new { accessList.ExternalRef }),
            previousState: JsonSerializer.Serialize(new { ExternalRef = previousRef }),
            ipAddress: this.GetClientIpAddress());

        return Ok(MapToDto(accessList));
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> DeleteAccessList(int id)
    {
        // FindAsync loads no children. The row is removed only after nginx accepts the changed
        // host configs.
        var accessList = await context.AccessLists.FindAsync(id);
        if (accessList == null) return NotFound();

        var accessListName = accessList.Name;

        // Proxy hosts referencing this list must have their nginx config regenerated,
        // otherwise their config still references the deleted access list and reload fails.
        var affectedHosts = await context.ProxyHosts
            .Include(p => p.Certificate)
            .Include(p => p.Locations)
            .Include(p => p.ClientCaCertificate)
            .Where(p => p.AccessListId == id)
            .ToListAsync();

        // Capture original values so they can be restored if nginx rejects the change.
        var originalHostValues = affectedHosts
            .Select(h => (Host: h, Original: context.Entry(h).CurrentValues.Clone()))
            .ToList();

        // Detach before generation so the generator no longer emits the access list for these hosts.
        foreach (var h in affectedHosts)
        {
            // Both the foreign key and the navigation are cleared, so the generator sees no access
            // list on the host whichever of the two it reads. These changes are not saved yet.
            h.AccessListId = null;
            h.AccessList = null;
            h.ModifiedAt = DateTime.UtcNow;
        }

        // The work step deletes this list's config file, then regenerates each affected host
        // without the list. The list row still exists at this point, so the undo only needs to
        // restore the host values.
        var rejection = await ApplyNginxChangeAsync(
            async () =>
            {
                await nginxConfig.DeleteAccessListConfigAsync(id);
                foreach (var h in affectedHosts)
                {
                    await nginxConfig.GenerateProxyHostConfigAsync(h);
                }
            },
            async () =>
            {
                // nginx rejected the change: restore the affected proxy hosts' values
                // so nginx and the database stay consistent.
                foreach (var (host, originalValues) in originalHostValues)
                {
                    context.Entry(host).CurrentValues.SetValues(originalValues);
                }

                // Saving here writes the restored host values. The in-memory detachment was never
                // saved, so the stored hosts keep their access list.
                await context.SaveChangesAsync();
            });
        if (rejection != null)
        {
            return NginxRejection.Result(rejection);
        }

        // A single SaveChangesAsync here persists both the host detachments and the removal of the
        // list.
        context.AccessLists.Remove(accessList);
        await context.SaveChangesAsync();

        await syncService.SendNotifyAsync("AccessList", id, ChangeOperation.Deleted);

        await auditLog.LogEntityActionAsync(
            changeType: "AccessListDeleted",
            entityType: "AccessList",
            entityId: id,
            entityName: accessListName,
            action: "Deleted",
            userId: this.GetCurrentUserId(),
            previousState: JsonSerializer.Serialize(new { accessList.Name }),
            ipAddress: this.GetClientIpAddress());

        return NoContent();
    }

    /// <summary>
    /// Wraps a file step and a database undo step. NginxRejection.ApplyAsync runs the file work,
    /// then the nginx test, then the reload, and is given undoDb to use on rejection. The method
    /// returns the rejection, or null when nginx accepted the change.
    /// </summary>
    private async Task<NginxConfigValidationException?> ApplyNginxChangeAsync(
        Func<Task> fileWork,
        Func<Task> undoDb)
    {
        try
        {
            var rejection = await NginxRejection.ApplyAsync(nginxConfig, async () =>
            {
                await fileWork();
                await nginxConfig.TestNginxConfigAsync();
                await nginxConfig.ReloadNginxAsync();
            }, undoDb);

            if (rejection != null)
            {
                // RolledBack and the nginx output are logged so that a refused change can be
                // traced.
                logger.LogWarning(
                    "nginx rejected an access list change (rolledBack={RolledBack}); DB change undone: {Output}",
                    rejection.RolledBack, rejection.NginxOutput);
            }

            return rejection;
        }
        catch (Exception ex)
        {
            // Any exception from the file, test or reload step is logged and turned into null.
            // Callers therefore go on to notify, audit and, for delete, remove the row, as if
            // nginx had accepted the change.
            logger.LogError(ex,
                "nginx file write/test/reload failed after access list change (row is saved)");
            return null;
        }
    }

    /// <summary>
    /// Neither copy sets Id or a parent key, so EF treats each copy as a new row once it is added
    /// to a tracked collection.
    /// </summary>
    private static AccessListAuth CopyAuthorization(AccessListAuth auth) => new()
    {
        Username = auth.Username,
        PasswordHash = auth.PasswordHash,
        CreatedAt = auth.CreatedAt
    };

    private static AccessListClient CopyClient(AccessListClient client) => new()
    {
        Directive = client.Directive,
        Address = client.Address,
        CreatedAt = client.CreatedAt
    };

    /// <summary>
    /// Users are exposed only by Id and Username. PasswordHash never leaves the controller.
    /// </summary>
    private static AccessListDto MapToDto(AccessList a) => new(
        a.Id,
        a.Name,
        a.SatisfyAny,
        a.PassAuth,
        a.Authorizations.Select(auth => new AccessListAuthDto(auth.Id, auth.Username)).ToList(),
        a.Clients.Select(c => new AccessListClientDto(c.Id, c.Directive, c.Address)).ToList(),
        a.ExternalRef,
        a.CreatedAt,
        a.ModifiedAt);
}
