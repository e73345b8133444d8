/*
 * Exposes proxy-host management as MCP server tools that read and change ProxyHost rows through
 * ApplicationDbContext and keep the Nginx configuration in step with them. Read tools project
 * entities into anonymous objects and pass them to McpToolDefaults.Success. Every tool turns a
 * thrown exception into a McpToolDefaults.Error string, and some validation failures return
 * hand-built JSON error strings instead. Create and update save to the database first, then run
 * config generation, an Nginx test and a reload through NginxRejection.ApplyAsync together with a
 * delegate that reverts the saved change, and only afterwards send a sync notification and write
 * an audit entry. Delete runs the other way round: Nginx is changed before the row is removed.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using GARVIRIO.NET.Api.Filters;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Api.Mcp.Tools;

/// <summary>
/// Each public method becomes one MCP tool through its McpServerTool attribute. The context,
/// service and CancellationToken parameters have no Description and are supplied by the server's
/// dependency injection rather than by the client's arguments.
/// </summary>
[McpServerToolType]
public static class ProxyHostTools
{
    /// <summary>
    /// Loads every host with its certificate, access list and client CA certificate so the
    /// projection can read their names. A host with no related row gets null for that name, through
    /// the null-conditional access. Locations are not loaded or returned here.
    /// </summary>
    [McpServerTool(Name = "list_proxy_hosts"), Description("Lists all proxy hosts configured in SolmeRex. Returns id, domainNames, forwardScheme, forwardHost, forwardPort, enabled, sslForced, certificateId, certificateName, accessListId, and accessListName for each host.")]
    public static async Task<string> ListProxyHosts(
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            // AsNoTracking is enough because nothing is written back, and the whole table is read
            // into memory before projecting.
            var hosts = await db.ProxyHosts
                .AsNoTracking()
                .Include(p => p.Certificate)
                .Include(p => p.AccessList)
                .Include(p => p.ClientCaCertificate)
                .ToListAsync(cancellationToken);

            var result = hosts.Select(p => new
            {
                p.Id,
                p.DomainNames,
                p.ForwardScheme,
                p.ForwardHost,
                p.ForwardPort,
                p.Enabled,
                p.SslForced,
                p.Http2Support,
                p.BlockExploits,
                p.AllowWebsocketUpgrade,
                certificateId = p.CertificateId,
                certificateName = p.Certificate?.Name,
                accessListId = p.AccessListId,
                accessListName = p.AccessList?.Name,
                clientCaCertificateId = p.ClientCaCertificateId,
                clientCaCertificateName = p.ClientCaCertificate?.Name,
                sslVerifyClient = p.SslVerifyClient,
                p.CreatedAt,
                p.ModifiedAt
            });

            // The projection is a lazy Select, so it is only enumerated when Success consumes it,
            // after the query has finished.
            return McpToolDefaults.Success(result);
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("list_proxy_hosts", ex);
        }
    }

    /// <summary>
    /// Same projection idea as the list tool but for one row, adding HSTS, caching, AdvancedConfig,
    /// certificate expiry and the host's locations. An unknown id gives a NotFound result rather
    /// than an exception.
    /// </summary>
    [McpServerTool(Name = "get_proxy_host"), Description("Gets the full details of a single proxy host by its integer ID, including locations, certificate, and access list.")]
    public static async Task<string> GetProxyHost(
        [Description("The numeric ID of the proxy host to retrieve")] int id,
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            var host = await db.ProxyHosts
                .AsNoTracking()
                .Include(p => p.Certificate)
                .Include(p => p.AccessList)
                .Include(p => p.ClientCaCertificate)
                .Include(p => p.Locations)
                .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

            if (host is null)
                return McpToolDefaults.NotFound("ProxyHost", id);

            // Each location exposes only its own path and forward target; the host-level forward
            // fields stay separate, so a caller sees both.
            return McpToolDefaults.Success(new
            {
                host.Id,
                host.DomainNames,
                host.ForwardScheme,
                host.ForwardHost,
                host.ForwardPort,
                host.Enabled,
                host.SslForced,
                host.Http2Support,
                host.HstsEnabled,
                host.BlockExploits,
                host.AllowWebsocketUpgrade,
                host.CachingEnabled,
                host.AdvancedConfig,
                certificateId = host.CertificateId,
                certificateName = host.Certificate?.Name,
                certificateExpiresAt = host.Certificate?.ExpiresAt,
                accessListId = host.AccessListId,
                accessListName = host.AccessList?.Name,
                clientCaCertificateId = host.ClientCaCertificateId,
                clientCaCertificateName = host.ClientCaCertificate?.Name,
                sslVerifyClient = host.SslVerifyClient,
                locations = host.Locations.Select(l => new
                {
                    l.Id,
                    l.Path,
                    forwardScheme = l.ForwardScheme,
                    forwardHost = l.ForwardHost,
                    forwardPort = l.ForwardPort
                }),
                host.CreatedAt,
                host.ModifiedAt
            });
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("get_proxy_host", ex);
        }
    }

    /// <summary>
    /// Validates the mTLS settings and domain uniqueness, saves the new row, then asks
    /// NginxRejection.ApplyAsync to write this host's config, rebuild the rate-limit zones, test
    /// and reload. The rollback delegate deletes the saved row. Sync notification and audit only
    /// happen once that step returns no rejection.
    /// </summary>
    [McpServerTool(Name = "create_proxy_host"), Description("Creates a new proxy host (reverse proxy rule) and immediately reloads Nginx. " +
         "domainNames: array of FQDNs to proxy (e.g. [\"app.example.com\"]). " +
         "forwardScheme: 'http' or 'https'. " +
         "forwardHost: backend hostname or IP. " +
         "forwardPort: backend TCP port number. " +
         "sslForced: redirect HTTP→HTTPS (requires a certificate). " +
         "certificateId: assign an existing SSL certificate by ID. " +
         "blockExploits: enable common exploit blocking (default true). " +
         "allowWebsocketUpgrade: allow WebSocket connections (default true). " +
         "sslVerifyClient: mTLS client-verification mode — 'off' | 'on' | 'optional' | 'optional_no_ca' (default 'off'). " +
         "clientCaCertificateId: ID of a Client CA certificate required when sslVerifyClient is not 'off'.")]
    public static async Task<string> CreateProxyHost(
        [Description("Array of domain names, e.g. [\"app.example.com\"]")] string[] domainNames,
        [Description("Backend scheme: 'http' or 'https'")] string forwardScheme,
        [Description("Backend host or IP address")] string forwardHost,
        [Description("Backend TCP port number")] int forwardPort,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        ILogger<ApplicationDbContext> logger,
        [Description("Force HTTPS redirect (requires certificate)")] bool sslForced = false,
        [Description("ID of existing SSL certificate to use")] int? certificateId = null,
        [Description("ID of access list to apply")] int? accessListId = null,
        [Description("Block common exploit patterns")] bool blockExploits = true,
        [Description("Allow WebSocket upgrade")] bool allowWebsocketUpgrade = true,
        [Description("Enable HTTP/2 support")] bool http2Support = false,
        [Description("mTLS mode: off, on, optional, or optional_no_ca")] string sslVerifyClient = "off",
        [Description("Client CA certificate ID (required when sslVerifyClient is not 'off')")] int? clientCaCertificateId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A null mode is treated as "off". Any other value must match one of the four
            // lowercase strings exactly, so "ON" is rejected at the next check.
            var normalizedMode = sslVerifyClient ?? "off";
            if (normalizedMode is not "off" and not "on" and not "optional" and not "optional_no_ca")
                return $"{{\"error\": \"sslVerifyClient '{sslVerifyClient}' is invalid. Use: off, on, optional, optional_no_ca\"}}";

            // For any mTLS mode other than "off", both a client CA ID and a leaf certificate ID
            // are required, for example mode "on" with certificateId 7 and clientCaCertificateId
            // 3. Only the client CA ID is looked up in the database here.
            if (!string.Equals(normalizedMode, "off", StringComparison.OrdinalIgnoreCase))
            {
                if (!clientCaCertificateId.HasValue)
                    return "{\"error\": \"clientCaCertificateId is required when sslVerifyClient is not 'off'\"}";
                if (!certificateId.HasValue)
                    return "{\"error\": \"certificateId is required when sslVerifyClient is not 'off'\"}";

                var clientCaExists = await db.ClientCaCertificates
                    .AnyAsync(c => c.Id == clientCaCertificateId.Value, cancellationToken);
                if (!clientCaExists)
                    return $"{{\"error\": \"Client CA certificate with ID {clientCaCertificateId.Value} does not exist\"}}";
            }

            // Check domain uniqueness
            var existingHosts = await db.ProxyHosts.AsNoTracking().ToListAsync(cancellationToken);
            // The comparison is ordinal and case-insensitive, so "App.Example.com" clashes with an
            // existing "app.example.com". The first clashing domain ends the call before anything
            // is saved.
            foreach (var domain in domainNames)
            {
                if (existingHosts.Any(p => p.DomainNames.Contains(domain, StringComparer.OrdinalIgnoreCase)))
                    return $"{{\"error\": \"Domain '{domain}' is already assigned to another proxy host\"}}";
            }

            // Every new host starts enabled, and both timestamps take the current UTC time. The
            // requested mode is stored in its normalised form.
            var host = new ProxyHost
            {
                DomainNames = domainNames,
                ForwardScheme = forwardScheme,
                ForwardHost = forwardHost,
                ForwardPort = forwardPort,
                SslForced = sslForced,
                CertificateId = certificateId,
                AccessListId = accessListId,
                ClientCaCertificateId = clientCaCertificateId,
                SslVerifyClient = normalizedMode,
                BlockExploits = blockExploits,
                AllowWebsocketUpgrade = allowWebsocketUpgrade,
                Http2Support = http2Support,
                Enabled = true,
                UserId = 1,
                CreatedAt = DateTime.UtcNow,
                ModifiedAt = DateTime.UtcNow
            };

            db.ProxyHosts.Add(host);
            // Saving before touching Nginx gives the host its database-generated Id, which the
            // config generation and later notifications use.
            await db.SaveChangesAsync(cancellationToken);

            // ApplyAsync receives the Nginx work and a delegate that removes the just-saved host.
            // A non-null return value is treated as a failure and ends the call before the sync
            // and audit steps.
            var rejection = await NginxRejection.ApplyAsync(
                nginxConfig,
                async () =>
                {
                    await nginxConfig.GenerateProxyHostConfigAsync(host);

                    // Regenerate all rate-limit zones from current DB state.
                    var allHosts = await db.ProxyHosts.AsNoTracking().ToListAsync(cancellationToken);
                    await nginxConfig.GenerateRateLimitZonesConfigAsync(allHosts);

                    // Testing comes before reloading so that a config Nginx rejects is caught
                    // before the running server picks it up.
                    await nginxConfig.TestNginxConfigAsync();
                    await nginxConfig.ReloadNginxAsync();
                },
                async () => {
                    db.ProxyHosts.Remove(host);
                    // CancellationToken.None keeps the removal save from being skipped when the
                    // request's own token has already been cancelled.
                    await db.SaveChangesAsync(CancellationToken.None);
                });
            if (rejection is not null)
                return McpToolDefaults.Error("create_proxy_host", rejection);

            await syncService.SendNotifyAsync("ProxyHost", host.Id, ChangeOperation.Created);
            // The audit summary joins the domains with ", ", and newValues records only the four
            // forwarding fields, not the SSL or mTLS options.
            await auditLog.LogEntityActionAsync("ProxyHostAdded", "ProxyHost", host.Id,
                string.Join(", ", domainNames), "Created", newValues: System.Text.Json.JsonSerializer.Serialize(new
                {
                    DomainNames = domainNames,
                    ForwardScheme = forwardScheme,
                    ForwardHost = forwardHost,
                    ForwardPort = forwardPort,
                }), source: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id = host.Id, domainNames = host.DomainNames });
        }
        catch (Exception ex)
        {
            // Only this tool logs the exception before converting it, so create failures also
            // appear in the server log.
            logger.LogError(ex, "MCP create_proxy_host failed");
            return McpToolDefaults.Error("create_proxy_host", ex);
        }
    }

    /// <summary>
    /// Applies only the supplied fields to a tracked entity and saves, then regenerates, tests and
    /// reloads through ApplyAsync. The rollback delegate writes back the values captured before any
    /// edit.
    /// </summary>
    [McpServerTool(Name = "update_proxy_host"), Description("Updates an existing proxy host. Only fields you supply are changed. Pass null (omit) any field you do not want to change. Triggers nginx config regeneration and reload on success.")]
    public static async Task<string> UpdateProxyHost(
        [Description("The numeric ID of the proxy host to update")] int id,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        [Description("New domain names (replaces existing list)")] string[]? domainNames = null,
        [Description("New backend scheme: 'http' or 'https'")] string? forwardScheme = null,
        [Description("New backend host or IP")] string? forwardHost = null,
        [Description("New backend port")] int? forwardPort = null,
        [Description("Enable or disable this proxy host")] bool? enabled = null,
        [Description("Force HTTPS redirect")] bool? sslForced = null,
        [Description("ID of SSL certificate to assign (0 = remove)")] int? certificateId = null,
        [Description("ID of access list to assign (0 = remove)")] int? accessListId = null,
        [Description("Enable HTTP/2 support")] bool? http2Support = null,
        [Description("Block common exploit patterns")] bool? blockExploits = null,
        [Description("Allow WebSocket upgrade")] bool? allowWebsocketUpgrade = null,
        [Description("Tri-state: suppress auto-emitted nginx location blocks for this host " +
            "(default `location /` + Blazor /_blazor / /_framework/ / /_content/). " +
            "True = disable; false = force on; omit/-1 = inherit NginxSettings global default. " +
            "Use when AdvancedConfig must be the authoritative source — e.g. mTLS hosts that " +
            "need cert-forwarding headers on every path.")] bool? disableAutoGeneratedLocations = null,
        [Description("mTLS mode: off, on, optional, or optional_no_ca")] string? sslVerifyClient = null,
        [Description("Client CA certificate ID (0 = remove, omit = no change)")] int? clientCaCertificateId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The query is tracked, without AsNoTracking, so the property assignments below are
            // detected and persisted by SaveChangesAsync.
            var host = await db.ProxyHosts
                .Include(p => p.Certificate)
                .Include(p => p.AccessList)
                .Include(p => p.Locations)
                .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

            if (host is null)
                return McpToolDefaults.NotFound("ProxyHost", id);

            // This snapshot is taken before any field is touched. The rollback delegate restores
            // it with SetValues, and it needs wasEnabled alongside it.
            var originalValues = db.Entry(host).CurrentValues.Clone();
            var wasEnabled = host.Enabled;

            if (domainNames is not null)
            {
                // The host being updated is excluded, so resubmitting its own domains does not
                // count as a clash. The comparison matches the create tool's case-insensitive
                // rule.
                var otherHosts = await db.ProxyHosts.AsNoTracking().Where(p => p.Id != id).ToListAsync(cancellationToken);
                foreach (var domain in domainNames)
                {
                    if (otherHosts.Any(p => p.DomainNames.Contains(domain, StringComparer.OrdinalIgnoreCase)))
                        return $"{{\"error\": \"Domain '{domain}' is already assigned to another proxy host\"}}";
                }
                host.DomainNames = domainNames;
            }
            if (forwardScheme is not null) host.ForwardScheme = forwardScheme;
            if (forwardHost is not null) host.ForwardHost = forwardHost;
            if (forwardPort.HasValue) host.ForwardPort = forwardPort.Value;
            if (enabled.HasValue) host.Enabled = enabled.Value;
            if (sslForced.HasValue) host.SslForced = sslForced.Value;
            if (http2Support.HasValue) host.Http2Support = http2Support.Value;
            if (blockExploits.HasValue) host.BlockExploits = blockExploits.Value;
            if (allowWebsocketUpgrade.HasValue) host.AllowWebsocketUpgrade = allowWebsocketUpgrade.Value;
            if (disableAutoGeneratedLocations.HasValue) host.DisableAutoGeneratedLocations = disableAutoGeneratedLocations.Value;
            // For the three ID fields, omitting the value leaves it unchanged, 0 clears it to
            // null, and any other number is assigned. For example, certificateId 0 removes the
            // certificate and certificateId 5 assigns certificate 5.
            if (certificateId.HasValue) host.CertificateId = certificateId.Value == 0 ? null : certificateId.Value;
            if (accessListId.HasValue) host.AccessListId = accessListId.Value == 0 ? null : accessListId.Value;
            if (clientCaCertificateId.HasValue) host.ClientCaCertificateId = clientCaCertificateId.Value == 0 ? null : clientCaCertificateId.Value;

            // The early returns in this block and the branch after it happen before
            // SaveChangesAsync, so a rejected call saves none of its edits.
            if (sslVerifyClient is not null)
            {
                if (sslVerifyClient is not "off" and not "on" and not "optional" and not "optional_no_ca")
                    return $"{{\"error\": \"sslVerifyClient '{sslVerifyClient}' is invalid. Use: off, on, optional, optional_no_ca\"}}";

                // This resolves the CA ID the host will end up with: the supplied value under the
                // same 0-to-null rule, or the current one if omitted. Setting mode "on" with
                // clientCaCertificateId 0 therefore fails the check below.
                var effectiveCaId = clientCaCertificateId.HasValue
                    ? (clientCaCertificateId.Value == 0 ? null : (int?)clientCaCertificateId.Value)
                    : host.ClientCaCertificateId;
                // The leaf ID is read after the assignments above, so a certificateId supplied in
                // this same call is already reflected.
                var effectiveLeafId = host.CertificateId;

                if (!string.Equals(sslVerifyClient, "off", StringComparison.OrdinalIgnoreCase))
                {
                    if (!effectiveCaId.HasValue)
                        return "{\"error\": \"clientCaCertificateId is required when sslVerifyClient is not 'off'\"}";
                    if (!effectiveLeafId.HasValue)
                        return "{\"error\": \"a leaf SSL certificate (certificateId) is required when sslVerifyClient is not 'off'\"}";
                }

                host.SslVerifyClient = sslVerifyClient;
            }
            else if ((certificateId.HasValue || clientCaCertificateId.HasValue)
                && !string.Equals(host.SslVerifyClient ?? "off", "off", StringComparison.OrdinalIgnoreCase)
                && (!host.ClientCaCertificateId.HasValue || !host.CertificateId.HasValue))
            {
                return "{\"error\": \"clientCaCertificateId and a leaf SSL certificate (certificateId) are required when sslVerifyClient is not 'off'\"}";
            }

            // The timestamp is set only after all validation passes, so it is part of the single
            // save below.
            host.ModifiedAt = DateTime.UtcNow;

            await db.SaveChangesAsync(cancellationToken);

            var rejection = await NginxRejection.ApplyAsync(
                nginxConfig,
                async () =>
                {
                    // The quarantine marker is cleared only when a host that was disabled is
                    // explicitly enabled by this call. Leaving enabled out, or passing true for an
                    // already enabled host, skips it.
                    if (!wasEnabled && enabled.HasValue && enabled.Value)
                        await nginxConfig.ClearQuarantineMarkerAsync(host.Id);

                    await nginxConfig.GenerateProxyHostConfigAsync(host);
                    // Unlike create, this path does not rebuild the rate-limit zones.
                    await nginxConfig.TestNginxConfigAsync();
                    await nginxConfig.ReloadNginxAsync();
                },
                async () => {
                    db.Entry(host).CurrentValues.SetValues(originalValues);
                    // The restored snapshot is saved with CancellationToken.None, for the same
                    // reason as the create rollback.
                    await db.SaveChangesAsync(CancellationToken.None);
                });
            if (rejection is not null)
                return McpToolDefaults.Error("update_proxy_host", rejection);

            await syncService.SendNotifyAsync("ProxyHost", host.Id, ChangeOperation.Updated);
            // The audit summary uses the host's domains after the update, and no old or new values
            // are recorded.
            await auditLog.LogEntityActionAsync("ProxyHostUpdated", "ProxyHost", host.Id,
                string.Join(", ", host.DomainNames), "Updated", source: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id = host.Id, domainNames = host.DomainNames });
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("update_proxy_host", ex);
        }
    }

    /// <summary>
    /// Removes the config file, tests and reloads Nginx, and only then deletes the row. If any
    /// Nginx step throws, the catch returns an error and the database row remains.
    /// </summary>
    [McpServerTool(Name = "delete_proxy_host"), Description("Permanently deletes a proxy host and removes its Nginx configuration. This cannot be undone.")]
    public static async Task<string> DeleteProxyHost(
        [Description("The numeric ID of the proxy host to delete")] int id,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        CancellationToken cancellationToken)
    {
        try
        {
            // FindAsync loads the entity without related data, which is enough because only the
            // domain names and the row itself are needed.
            var host = await db.ProxyHosts.FindAsync(new object[] { id }, cancellationToken);
            if (host is null)
                return McpToolDefaults.NotFound("ProxyHost", id);

            // The domain summary is captured before removal because the audit call runs after the
            // entity has been deleted.
            var domains = string.Join(", ", host.DomainNames);

            // The file name is built from the requested id in the form "proxy-host-{id}.conf", for
            // example "proxy-host-12.conf".
            await nginxConfig.DeleteConfigAsync($"proxy-host-{id}.conf");
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();

            db.ProxyHosts.Remove(host);
            await db.SaveChangesAsync(cancellationToken);

            // The notification and audit use the id parameter, since the entity has already been
            // removed from the context.
            await syncService.SendNotifyAsync("ProxyHost", id, ChangeOperation.Deleted);
            await auditLog.LogEntityActionAsync("ProxyHostDeleted", "ProxyHost", id,
                domains, "Deleted", source: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id });
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("delete_proxy_host", ex);
        }
    }

    /// <summary>
    /// Rewrites one host's config from its current row, then tests and reloads. It sends no sync
    /// notification, writes no audit entry and does not rebuild rate-limit zones.
    /// </summary>
    [McpServerTool(Name = "regenerate_proxy_host_config"), Description("Regenerates and reloads the Nginx configuration for a single proxy host. Useful after manual data edits or restoring from backup.")]
    public static async Task<string> RegenerateProxyHostConfig(
        [Description("The numeric ID of the proxy host")] int id,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        CancellationToken cancellationToken)
    {
        try
        {
            // A missing id returns NotFound before any Nginx call, so no file is written for an
            // unknown host.
            var host = await db.ProxyHosts
                .AsNoTracking()
                .Include(p => p.Certificate)
                .Include(p => p.AccessList)
                .Include(p => p.Locations)
                .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

            if (host is null)
                return McpToolDefaults.NotFound("ProxyHost", id);

            await nginxConfig.GenerateProxyHostConfigAsync(host);
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();

            return McpToolDefaults.Success(new { success = true, id });
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("regenerate_proxy_host_config", ex);
        }
    }

    /// <summary>
    /// Writes a config for every host, rebuilds the rate-limit zones once from the same list, and
    /// then tests and reloads a single time. With no hosts, it still runs the zone, test and reload
    /// steps and reports zero.
    /// </summary>
    [McpServerTool(Name = "regenerate_all_configs"), Description("Regenerates Nginx configurations for ALL proxy hosts and reloads Nginx. Use when configs are out of sync or after a deployment.")]
    public static async Task<string> RegenerateAllConfigs(
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IConfigurationSyncService syncService,
        CancellationToken cancellationToken)
    {
        try
        {
            var hosts = await db.ProxyHosts
                .AsNoTracking()
                .Include(p => p.Certificate)
                .Include(p => p.AccessList)
                .Include(p => p.Locations)
                .ToListAsync(cancellationToken);

            // Each file is written before any test runs, so the Nginx test checks the complete new
            // set rather than each host alone.
            foreach (var host in hosts)
                await nginxConfig.GenerateProxyHostConfigAsync(host);

            // Single rate-limit generator emits every zone from current DB state.
            await nginxConfig.GenerateRateLimitZonesConfigAsync(hosts);

            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();

            // The notification uses entity type "System" with id 0 because it concerns the whole
            // configuration rather than one row.
            await syncService.SendNotifyAsync("System", 0, ChangeOperation.ConfigRegenerated);

            return McpToolDefaults.Success(new { success = true, hostsRegenerated = hosts.Count });
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("regenerate_all_configs", ex);
        }
    }

    /// <summary>
    /// Reads the stored config file directly and never queries the database. It reports on whatever
    /// file exists for that id, and returns a hand-built error string when the service returns
    /// null.
    /// </summary>
    [McpServerTool(Name = "get_proxy_host_nginx_config"), Description("Returns the raw Nginx .conf file content for a proxy host. Useful for diagnosing routing or SSL issues.")]
    public static async Task<string> GetProxyHostNginxConfig(
        [Description("The numeric ID of the proxy host")] int id,
        INginxConfigService nginxConfig,
        CancellationToken cancellationToken)
    {
        try
        {
            var content = await nginxConfig.ReadProxyHostConfigAsync(id);
            if (content is null)
                return $"{{\"error\": \"No Nginx config file found for proxy host {id}\"}}";

            return McpToolDefaults.Success(new { id, nginxConfig = content });
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("get_proxy_host_nginx_config", ex);
        }
    }
}
