/*
 * Exposes redirection-host records as MCP tools that list, read, create, update and delete them
 * through the EF Core context. Each call returns a JSON string: McpToolDefaults builds success,
 * not-found and exception results, and validation failures are hand-written JSON error literals.
 * Every thrown exception is caught and turned into an error tagged with the tool name. Each write
 * runs the same sequence: save to the database, write or delete the host's Nginx config, test the
 * config, reload Nginx, send a sync notice, then record an audit entry attributed to "mcp-client".
 * IsConfigValue screens every domain string that create and update accept.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol.Server;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Api.Mcp.Tools;

/// <summary>
/// The MCP server discovers the McpServerTool methods on this static class. It fills the
/// ApplicationDbContext and service parameters from its own services, and the described parameters
/// from the client's arguments.
/// </summary>
[McpServerToolType]
public static class RedirectionTools
{
    /// <summary>
    /// Projects each host to an anonymous object, so the serialized list carries the certificate's
    /// name instead of the whole Certificate entity and leaves out AdvancedConfig and UserId.
    /// AsNoTracking fits because nothing is saved.
    /// </summary>
    [McpServerTool(Name = "list_redirection_hosts"),
     Description("Lists all redirection hosts (domain redirect rules) configured in SolmeRex. " +
                 "Returns id, domainNames, forwardScheme, forwardDomainName, forwardHttpCode, enabled, and preservePath.")]
    public static async Task<string> ListRedirectionHosts(
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            var hosts = await db.RedirectionHosts.AsNoTracking().Include(r => r.Certificate).ToListAsync(cancellationToken);
            return McpToolDefaults.Success(hosts.Select(r => new
            {
                r.Id,
                r.DomainNames,
                r.ForwardScheme,
                r.ForwardDomainName,
                r.ForwardHttpCode,
                r.PreservePath,
                r.Enabled,
                r.SslForced,
                r.BlockExploits,
                r.CertificateId,
                certificateName = r.Certificate?.Name,
                r.CreatedAt,
                r.ModifiedAt
            }));
        }
        catch (Exception ex) { return McpToolDefaults.Error("list_redirection_hosts", ex); }
    }

    /// <summary>
    /// Unlike the list, the single-host view adds AdvancedConfig; an unknown id yields the NotFound
    /// result rather than an exception.
    /// </summary>
    [McpServerTool(Name = "get_redirection_host"),
     Description("Gets the full details of a single redirection host by its integer ID.")]
    public static async Task<string> GetRedirectionHost(
        [Description("The numeric ID of the redirection host to retrieve")] int id,
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            var host = await db.RedirectionHosts.AsNoTracking().Include(r => r.Certificate).FirstOrDefaultAsync(r => r.Id == id, cancellationToken);
            if (host is null) return McpToolDefaults.NotFound("RedirectionHost", id);
            return McpToolDefaults.Success(new
            {
                host.Id,
                host.DomainNames,
                host.ForwardScheme,
                host.ForwardDomainName,
                host.ForwardHttpCode,
                host.PreservePath,
                host.Enabled,
                host.SslForced,
                host.BlockExploits,
                host.AdvancedConfig,
                host.CertificateId,
                certificateName = host.Certificate?.Name,
                host.CreatedAt,
                host.ModifiedAt
            });
        }
        catch (Exception ex) { return McpToolDefaults.Error("get_redirection_host", ex); }
    }

    /// <summary>
    /// Checks the scheme and the domain strings before touching the database. forwardHttpCode is
    /// stored as given, and only the default of 301 applies when it is omitted. New hosts are
    /// always created enabled and owned by user id 1.
    /// </summary>
    [McpServerTool(Name = "create_redirection_host"),
     Description("Creates a new domain redirect rule and reloads Nginx. " +
                 "domainNames: array of source FQDNs to redirect FROM. " +
                 "forwardScheme: target scheme ('http' or 'https'). " +
                 "forwardDomainName: target domain to redirect TO (without scheme). " +
                 "forwardHttpCode: HTTP redirect code — 301 (permanent), 302 (temporary), 307, or 308. " +
                 "preservePath: append the original request path to the redirect target (default true). " +
                 "Example: redirect example.com → https://www.example.com with 301.")]
    public static async Task<string> CreateRedirectionHost(
        [Description("Source domain names to redirect FROM, e.g. [\"old.example.com\"]")] string[] domainNames,
        [Description("Target scheme: 'http' or 'https'")] string forwardScheme,
        [Description("Target domain to redirect TO (no scheme), e.g. 'www.example.com'")] string forwardDomainName,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        [Description("HTTP redirect code: 301, 302, 307, or 308")] int forwardHttpCode = 301,
        [Description("Append original path to redirect target")] bool preservePath = true,
        [Description("Block common exploit patterns")] bool blockExploits = true,
        [Description("Force HTTPS redirect on source domains")] bool sslForced = false,
        [Description("ID of SSL certificate to assign")] int? certificateId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The pattern match is case-sensitive, so "HTTPS" is rejected along with any other
            // scheme.
            if (forwardScheme is not ("http" or "https"))
                return "{\"error\": \"forwardScheme must be 'http' or 'https'\"}";
            // A null array is rejected. An empty array passes All and is saved with no source
            // domains.
            if (domainNames is null || !domainNames.All(IsConfigValue))
                return "{\"error\": \"domainNames contains an invalid domain name\"}";
            if (!IsConfigValue(forwardDomainName))
                return "{\"error\": \"forwardDomainName is not a valid domain name\"}";

            var host = new RedirectionHost
            {
                DomainNames = domainNames,
                ForwardScheme = forwardScheme,
                ForwardDomainName = forwardDomainName,
                ForwardHttpCode = forwardHttpCode,
                PreservePath = preservePath,
                BlockExploits = blockExploits,
                SslForced = sslForced,
                CertificateId = certificateId,
                Enabled = true,
                UserId = 1,
                CreatedAt = DateTime.UtcNow,
                ModifiedAt = DateTime.UtcNow
            };
            db.RedirectionHosts.Add(host);
            // Saving first gives host its Id, which the config generation, the sync notice, the
            // audit entry and the response all read.
            await db.SaveChangesAsync(cancellationToken);

            // The config is tested before the reload. These steps are awaited in turn, so a throw
            // in any of them skips the rest and the catch returns an error, while the saved row
            // stays in the database.
            await nginxConfig.GenerateRedirectionHostConfigAsync(host);
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();
            await syncService.SendNotifyAsync(nameof(RedirectionHost), host.Id, ChangeOperation.Create);
            // The audit detail joins the source domains, e.g. ["a.example.com", "b.example.com"]
            // becomes "a.example.com, b.example.com".
            await auditLog.LogEntityActionAsync("RedirectionHostCreated", nameof(RedirectionHost),
                host.Id, string.Join(", ", domainNames), "Created", performedBy: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id = host.Id, host.DomainNames, host.ForwardScheme, host.ForwardDomainName, host.ForwardHttpCode });
        }
        catch (Exception ex) { return McpToolDefaults.Error("create_redirection_host", ex); }
    }

    /// <summary>
    /// Every optional argument left null keeps the stored value. The host is loaded with tracking,
    /// unlike the read tools, so SaveChangesAsync detects the assigned properties.
    /// </summary>
    [McpServerTool(Name = "update_redirection_host"),
     Description("Updates an existing redirection host. Only fields you supply are changed. " +
                 "Triggers nginx reload on success.")]
    public static async Task<string> UpdateRedirectionHost(
        [Description("The numeric ID of the redirection host to update")] int id,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        [Description("New source domain names")] string[]? domainNames = null,
        [Description("New target scheme: 'http' or 'https'")] string? forwardScheme = null,
        [Description("New target domain")] string? forwardDomainName = null,
        [Description("New HTTP redirect code: 301, 302, 307, or 308")] int? forwardHttpCode = null,
        [Description("Append original path to redirect target")] bool? preservePath = null,
        [Description("Enable or disable this redirect")] bool? enabled = null,
        [Description("Force HTTPS on source domains")] bool? sslForced = null,
        [Description("ID of SSL certificate to assign (0 = remove)")] int? certificateId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var host = await db.RedirectionHosts.FirstOrDefaultAsync(r => r.Id == id, cancellationToken);
            if (host is null) return McpToolDefaults.NotFound("RedirectionHost", id);

            // All three string checks run before any assignment, so a rejected request leaves the
            // loaded entity unchanged and nothing is saved.
            if (forwardScheme is not null && forwardScheme is not ("http" or "https"))
                return "{\"error\": \"forwardScheme must be 'http' or 'https'\"}";
            if (domainNames is not null && !domainNames.All(IsConfigValue))
                return "{\"error\": \"domainNames contains an invalid domain name\"}";
            if (forwardDomainName is not null && !IsConfigValue(forwardDomainName))
                return "{\"error\": \"forwardDomainName is not a valid domain name\"}";

            if (domainNames is not null) host.DomainNames = domainNames;
            if (forwardScheme is not null) host.ForwardScheme = forwardScheme;
            if (forwardDomainName is not null) host.ForwardDomainName = forwardDomainName;
            if (forwardHttpCode.HasValue) host.ForwardHttpCode = forwardHttpCode.Value;
            if (preservePath.HasValue) host.PreservePath = preservePath.Value;
            if (enabled.HasValue) host.Enabled = enabled.Value;
            if (sslForced.HasValue) host.SslForced = sslForced.Value;
            // certificateId 0 clears the assignment: 0 stores null, 5 stores 5, and omitting the
            // argument keeps the current certificate.
            if (certificateId.HasValue) host.CertificateId = certificateId.Value == 0 ? null : certificateId.Value;
            host.ModifiedAt = DateTime.UtcNow;

            await db.SaveChangesAsync(cancellationToken);

            await nginxConfig.GenerateRedirectionHostConfigAsync(host);
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();
            await syncService.SendNotifyAsync(nameof(RedirectionHost), host.Id, ChangeOperation.Update);
            // The audit text uses the host's domains after the update, not the ones it had before.
            await auditLog.LogEntityActionAsync("RedirectionHostUpdated", nameof(RedirectionHost),
                host.Id, string.Join(", ", host.DomainNames), "Updated", performedBy: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id = host.Id, host.DomainNames });
        }
        catch (Exception ex) { return McpToolDefaults.Error("update_redirection_host", ex); }
    }

    [McpServerTool(Name = "delete_redirection_host"),
     Description("Permanently deletes a redirection host and removes its Nginx configuration.")]
    public static async Task<string> DeleteRedirectionHost(
        [Description("The numeric ID of the redirection host to delete")] int id,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        CancellationToken cancellationToken)
    {
        try
        {
            // FindAsync can return an entity the context already tracks without querying the
            // database.
            var host = await db.RedirectionHosts.FindAsync([id], cancellationToken);
            if (host is null) return McpToolDefaults.NotFound("RedirectionHost", id);

            // The domains are captured before Remove so the audit entry can still name them once
            // the row is gone.
            var domains = string.Join(", ", host.DomainNames);
            db.RedirectionHosts.Remove(host);
            await db.SaveChangesAsync(cancellationToken);

            // The config file name is built from the id, e.g. id 7 removes
            // "redirection-host-7.conf".
            await nginxConfig.DeleteConfigAsync($"redirection-host-{id}.conf");
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();
            await syncService.SendNotifyAsync(nameof(RedirectionHost), id, ChangeOperation.Delete);
            await auditLog.LogEntityActionAsync("RedirectionHostDeleted", nameof(RedirectionHost),
                id, domains, "Deleted", performedBy: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id });
        }
        catch (Exception ex) { return McpToolDefaults.Error("delete_redirection_host", ex); }
    }

    /// <summary>
    /// Accepts a value only if it is non-empty and holds no whitespace, control characters, or any
    /// of ; { } " ' # \, which could end or extend an Nginx directive or start a comment. Domain
    /// syntax is not checked: "old.example.com" and "localhost:8080" pass, while "a.com;" and "a
    /// .com" fail.
    /// </summary>
    private static bool IsConfigValue(string? value) =>
        !string.IsNullOrEmpty(value) &&
        !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is ';' or '{' or '}' or '"' or '\'' or '#' or '\\');
}
