/*
 * Exposes dead hosts, which are parked domains served a connection-refused page, to MCP clients as
 * list, get, create, update and delete tools over the DeadHosts set. The read tools load rows
 * without tracking and include the linked certificate, so its name can be returned, or null when
 * none is set. Each write tool follows one order: it changes and saves the row, generates or
 * deletes the host's nginx config, tests and reloads nginx, then sends a sync notice and writes an
 * audit entry under the user name mcp-client. Any exception in a tool is caught and returned as
 * that tool's error result.
 */
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol.Server;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using System.ComponentModel;

namespace GARVIRIO.NET.Api.Mcp.Tools;

/// <summary>
/// MCP tools for managing dead hosts (parked domains serving a connection-refused page)
/// </summary>
[McpServerToolType]
public static class DeadHostTools
{
    /// <summary>
    /// Lists all dead hosts configured in SolmeRex
    /// </summary>
    [McpServerTool(Name = "list_dead_hosts"), Description("Lists all dead hosts (parked/'dead' domains served a connection refused page) configured in SolmeRex. Returns id, domainNames, enabled, certificateId, and certificateName.")]
    public static async Task<string> ListDeadHosts(
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            // Certificate is included so certificateName can be filled; the null-conditional gives
            // null for hosts without a certificate.
            var deadHosts = await db.DeadHosts
                .AsNoTracking()
                .Include(d => d.Certificate)
                .ToListAsync(cancellationToken);
            var result = deadHosts.Select(d => new
            {
                id = d.Id,
                domainNames = d.DomainNames,
                enabled = d.Enabled,
                certificateId = d.CertificateId,
                certificateName = d.Certificate?.Name,
                createdAt = d.CreatedAt,
                modifiedAt = d.ModifiedAt
            });
            return McpToolDefaults.Success(result);
        }
        catch (Exception ex) { return McpToolDefaults.Error("list_dead_hosts", ex); }
    }

    /// <summary>
    /// Gets a single dead host by its ID
    /// </summary>
    [McpServerTool(Name = "get_dead_host"), Description("Gets the full details of a single dead host by its integer ID.")]
    public static async Task<string> GetDeadHost(
        [Description("The numeric ID of the dead host to retrieve")] int id,
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            // Gives the same shape as a list entry, filtered to one id; a missing id gives a
            // not-found result.
            var deadHost = await db.DeadHosts
                .AsNoTracking()
                .Include(d => d.Certificate)
                .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
            if (deadHost == null) return McpToolDefaults.NotFound("DeadHost", id);
            return McpToolDefaults.Success(new
            {
                id = deadHost.Id,
                domainNames = deadHost.DomainNames,
                enabled = deadHost.Enabled,
                certificateId = deadHost.CertificateId,
                certificateName = deadHost.Certificate?.Name,
                createdAt = deadHost.CreatedAt,
                modifiedAt = deadHost.ModifiedAt
            });
        }
        catch (Exception ex) { return McpToolDefaults.Error("get_dead_host", ex); }
    }

    /// <returns>JSON with success flag and new dead host ID</returns>
    [McpServerTool(Name = "create_dead_host"), Description("Creates a new dead host (parked domain that serves a connection-refused page instead of a proxy) and reloads Nginx. domainNames: array of FQDNs to park.")]
    public static async Task<string> CreateDeadHost(
        [Description("Array of domain names to park, e.g. [\"dead.example.com\"]")] string[] domainNames,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        [Description("Enable this dead host immediately")] bool enabled = true,
        [Description("ID of SSL certificate to assign")] int? certificateId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // All existing dead hosts are loaded into memory so that each stored domain array can
            // be searched in the loop below.
            var existingDead = await db.DeadHosts.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var domain in domainNames)
            {
                // Matching ignores case, so an existing host with ["Dead.Example.com"] rejects a
                // request for "dead.example.com". The first clashing domain stops the tool with an
                // error naming it before anything is saved. An empty array passes the check.
                if (existingDead.Any(d => d.DomainNames.Contains(domain, StringComparer.OrdinalIgnoreCase)))
                    return $"{{\"error\": \"Domain '{domain}' is already assigned to another dead host\"}}";
            }

            // UserId is fixed at 1, and the domain array is stored as given, without trimming or
            // lower-casing.
            var host = new DeadHost
            {
                DomainNames = domainNames,
                Enabled = enabled,
                CertificateId = certificateId,
                UserId = 1,
                CreatedAt = DateTime.UtcNow,
                ModifiedAt = DateTime.UtcNow
            };
            db.DeadHosts.Add(host);
            // Saving first assigns host.Id before the host is handed to config generation and used
            // in the sync notice, audit entry and response.
            await db.SaveChangesAsync(cancellationToken);

            // The new config is generated first, and nginx is then tested before it is reloaded.
            await nginxConfig.GenerateDeadHostConfigAsync(host);
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();

            await syncService.SendNotifyAsync("DeadHost", host.Id, ChangeOperation.Created);
            // The audit label joins the domains, so ["a.example", "b.example"] becomes "a.example,
            // b.example".
            await auditLog.LogEntityActionAsync("DeadHostCreated", "DeadHost", host.Id, string.Join(", ", domainNames), "Created", userName: "mcp-client");

            return McpToolDefaults.Success(new
            {
                success = true,
                id = host.Id,
                domainNames = host.DomainNames,
                enabled = host.Enabled
            });
        }
        catch (Exception ex) { return McpToolDefaults.Error("create_dead_host", ex); }
    }

    /// <returns>JSON with success flag</returns>
    [McpServerTool(Name = "update_dead_host"), Description("Updates an existing dead host. Only fields you supply are changed. Triggers nginx reload on success.")]
    public static async Task<string> UpdateDeadHost(
        [Description("The numeric ID of the dead host to update")] int id,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        [Description("New domain names (replaces existing list)")] string[]? domainNames = null,
        [Description("Enable or disable this dead host")] bool? enabled = null,
        [Description("ID of SSL certificate to assign (0 = remove)")] int? certificateId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The host is loaded with tracking so the changes below are picked up by SaveChanges.
            var host = await db.DeadHosts.FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
            if (host == null) return McpToolDefaults.NotFound("DeadHost", id);

            // A null parameter leaves the stored value alone, while a supplied array replaces the
            // whole list.
            if (domainNames != null) host.DomainNames = domainNames;
            if (enabled.HasValue) host.Enabled = enabled.Value;
            // A certificateId of 0 clears the certificate and any other value assigns it: 0 sets
            // null, 7 sets 7, and omitting it keeps the current one.
            if (certificateId.HasValue)
                host.CertificateId = certificateId.Value == 0 ? null : certificateId.Value;
            // ModifiedAt is bumped even when no field was supplied, so a call with only an id
            // still saves, regenerates and reloads.
            host.ModifiedAt = DateTime.UtcNow;

            await db.SaveChangesAsync(cancellationToken);
            await nginxConfig.GenerateDeadHostConfigAsync(host);
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();

            await syncService.SendNotifyAsync("DeadHost", host.Id, ChangeOperation.Updated);
            // The label uses the host's domains after the update, so it reflects any new list.
            await auditLog.LogEntityActionAsync("DeadHostUpdated", "DeadHost", host.Id, string.Join(", ", host.DomainNames), "Updated", userName: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id = host.Id, domainNames = host.DomainNames });
        }
        catch (Exception ex) { return McpToolDefaults.Error("update_dead_host", ex); }
    }

    /// <returns>JSON with success flag</returns>
    [McpServerTool(Name = "delete_dead_host"), Description("Permanently deletes a dead host and removes its Nginx configuration.")]
    public static async Task<string> DeleteDeadHost(
        [Description("The numeric ID of the dead host to delete")] int id,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        CancellationToken cancellationToken)
    {
        try
        {
            // FindAsync looks up by primary key and returns a tracked entity, which Remove needs.
            var host = await db.DeadHosts.FindAsync(new object[] { id }, cancellationToken);
            if (host == null) return McpToolDefaults.NotFound("DeadHost", id);
            // The domain label is built before removal so the audit entry can still name the
            // domains.
            var domains = string.Join(", ", host.DomainNames);
            db.DeadHosts.Remove(host);
            await db.SaveChangesAsync(cancellationToken);

            // The config file to remove is named from the id, so id 12 removes dead-host-12.conf.
            await nginxConfig.DeleteConfigAsync($"dead-host-{id}.conf");
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();

            // Sync and audit use the id parameter because the entity has already been removed from
            // the database.
            await syncService.SendNotifyAsync("DeadHost", id, ChangeOperation.Deleted);
            await auditLog.LogEntityActionAsync("DeadHostDeleted", "DeadHost", id, domains, "Deleted", userName: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id });
        }
        catch (Exception ex) { return McpToolDefaults.Error("delete_dead_host", ex); }
    }
}
