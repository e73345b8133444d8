/*
 * Exposes SSL certificate management as MCP tools that list, fetch, request, renew and delete
 * certificates. Each tool gets the database context and services as injected parameters, reads or
 * changes Certificate rows, and returns a string built by McpToolDefaults. Exceptions are caught
 * and turned into error strings instead of being thrown. The tools that change data follow one
 * order: save the database change, then handle certificate files or nginx, then send a sync
 * notification and write an audit entry under the user name "mcp-client".
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol.Server;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Api.Mcp.Tools;

/// <summary>
/// Marks the class as a container of MCP tools. Each public static method with McpServerTool
/// becomes one tool, named by its Name property.
/// </summary>
[McpServerToolType]
public static class CertificateTools
{
    /// <summary>
    /// Loads every certificate read-only, together with its provider configuration, and projects
    /// each into a flat summary.
    /// </summary>
    [McpServerTool(Name = "list_certificates")]
    [Description("Lists all SSL certificates stored in SolmeRex. Returns id, name, domainNames, expiresAt, isAutoRenew, and the provider type for each certificate.")]
    public static async Task<string> ListCertificates(
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            var certificates = await db.Certificates
                .AsNoTracking()
                .Include(c => c.CertificateProviderConfig)
                .ToListAsync(cancellationToken);

            // Select is deferred, so this projection runs when Success enumerates it. At that
            // point proxyHostCount sends a separate count query against ProxyHosts for each
            // certificate, which is why the context must still be live inside the try.
            var result = certificates.Select(c => new
            {
                id = c.Id,
                name = c.Name,
                domainNames = c.DomainNames,
                expiresAt = c.ExpiresAt,
                isAutoRenew = c.IsAutoRenew,
                nextRenewalAt = c.NextRenewalAt,
                providerType = c.GetProviderType(),
                acmeEmail = c.AcmeEmail,
                proxyHostCount = db.ProxyHosts.Count(p => p.CertificateId == c.Id),
                createdAt = c.CreatedAt,
                modifiedAt = c.ModifiedAt
            });

            return McpToolDefaults.Success(result);
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("list_certificates", ex);
        }
    }

    /// <summary>
    /// Unlike the list tool, this also loads the linked proxy hosts. That lets the result name each
    /// host's id and domains instead of only counting them.
    /// </summary>
    [McpServerTool(Name = "get_certificate")]
    [Description("Gets the full details of a single SSL certificate by its integer ID.")]
    public static async Task<string> GetCertificate(
        [Description("The numeric ID of the certificate to retrieve")] int id,
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            var cert = await db.Certificates
                .AsNoTracking()
                .Include(c => c.CertificateProviderConfig)
                .Include(c => c.ProxyHosts)
                .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

            // An unknown id gives the NotFound response, not an error, so callers can tell a
            // missing certificate from a failure.
            if (cert == null)
                return McpToolDefaults.NotFound("Certificate", id);

            var result = new
            {
                id = cert.Id,
                name = cert.Name,
                domainNames = cert.DomainNames,
                expiresAt = cert.ExpiresAt,
                isAutoRenew = cert.IsAutoRenew,
                nextRenewalAt = cert.NextRenewalAt,
                providerType = cert.GetProviderType(),
                acmeEmail = cert.AcmeEmail,
                challengeType = cert.ChallengeType,
                requiresRootCaInstall = cert.RequiresRootCaInstall,
                rootCaInstalledAt = cert.RootCaInstalledAt,
                ownerNodeId = cert.OwnerNodeId,
                linkedProxyHosts = cert.ProxyHosts.Select(p => new { id = p.Id, domainNames = p.DomainNames }),
                createdAt = cert.CreatedAt,
                modifiedAt = cert.ModifiedAt
            };

            return McpToolDefaults.Success(result);
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("get_certificate", ex);
        }
    }

    [McpServerTool(Name = "request_certificate")]
    [Description("Requests a new Let's Encrypt SSL certificate using HTTP-01 challenge. The domain(s) must already be resolving to this server's public IP. This operation can take 30-120 seconds while the ACME challenge is completed. name: display name for the certificate. domainNames: array of FQDNs to include (first is primary). acmeEmail: email address for Let's Encrypt account notifications.")]
    public static async Task<string> RequestCertificate(
        [Description("Display name for this certificate")] string name,
        [Description("Array of domain names to include, e.g. [\"app.example.com\"]")] string[] domainNames,
        [Description("Email address for Let's Encrypt account")] string acmeEmail,
        ApplicationDbContext db,
        ICertificateService certificateService,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        ILogger<ApplicationDbContext> logger,
        [Description("Auto-renew when near expiry (default true)")] bool isAutoRenew = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // New certificates always use the http-01 challenge and user id 1. Both timestamps
            // start at the same UTC time.
            var cert = new Certificate
            {
                Name = name,
                DomainNames = domainNames,
                AcmeEmail = acmeEmail,
                IsAutoRenew = isAutoRenew,
                ChallengeType = "http-01",
                UserId = 1,
                CreatedAt = DateTime.UtcNow,
                ModifiedAt = DateTime.UtcNow
            };

            // The row is saved before the ACME step, so the certificate already exists in the
            // database while the service works on it.
            db.Certificates.Add(cert);
            await db.SaveChangesAsync(cancellationToken);

            try
            {
                // The service returns a certificate that replaces the local one. The following
                // save writes whatever changes were made to the tracked entity, after the files
                // are on disk.
                cert = await certificateService.RequestLetsEncryptCertificateAsync(cert);
                await certificateService.SaveCertificateFilesAsync(cert);
                await db.SaveChangesAsync(cancellationToken);
            }
            catch (Exception acmeEx)
            {
                // Any failure in the ACME request, the file write or the second save removes the
                // row added above. This keeps a failed request from leaving a certificate record
                // behind.
                db.Certificates.Remove(cert);
                await db.SaveChangesAsync(cancellationToken);
                logger.LogError(acmeEx, "ACME certificate request failed for {Domains}", string.Join(", ", domainNames));

                // This response is built by hand. Double quotes in the exception message become
                // single quotes so they cannot end the JSON string value early.
                return "{\"error\": \"ACME request failed: " + acmeEx.Message.Replace("\"", "'") + "\"}";
            }

            // The notification and audit entry happen only after success. They sit outside the
            // inner catch, so a failure here reaches the outer handler and the certificate stays
            // saved.
            await syncService.SendNotifyAsync("Certificate", cert.Id, ChangeOperation.Create);
            await auditLog.LogEntityActionAsync("CertificateRequested", "Certificate", cert.Id, name, "Created",
                userName: "mcp-client");

            return McpToolDefaults.Success(new
            {
                success = true,
                id = cert.Id,
                name = cert.Name,
                domainNames = cert.DomainNames,
                expiresAt = cert.ExpiresAt
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "MCP request_certificate failed");
            return McpToolDefaults.Error("request_certificate", ex);
        }
    }

    /// <summary>
    /// Unlike the request tool, a failed renewal does not delete or roll back anything. The
    /// existing row stays and a generic error is returned.
    /// </summary>
    [McpServerTool(Name = "renew_certificate")]
    [Description("Renews an existing SSL certificate. This re-runs the ACME challenge and can take 30-120 seconds. The certificate must already exist in SolmeRex.")]
    public static async Task<string> RenewCertificate(
        [Description("The numeric ID of the certificate to renew")] int id,
        ApplicationDbContext db,
        ICertificateService certificateService,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        ILogger<ApplicationDbContext> logger,
        CancellationToken cancellationToken)
    {
        try
        {
            // This load is tracked, with no AsNoTracking, so the save after renewal can persist
            // what the service changed on this entity.
            var cert = await db.Certificates.FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

            if (cert == null)
                return McpToolDefaults.NotFound("Certificate", id);

            cert = await certificateService.RenewCertificateAsync(cert);
            await certificateService.SaveCertificateFilesAsync(cert);
            await db.SaveChangesAsync(cancellationToken);

            await syncService.SendNotifyAsync("Certificate", cert.Id, ChangeOperation.Update);
            await auditLog.LogEntityActionAsync("CertificateRenewed", "Certificate", cert.Id, cert.Name, "Renewed",
                userName: "mcp-client");

            return McpToolDefaults.Success(new
            {
                success = true,
                id = cert.Id,
                name = cert.Name,
                domainNames = cert.DomainNames,
                expiresAt = cert.ExpiresAt
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "MCP renew_certificate failed for id={Id}", id);
            return McpToolDefaults.Error("renew_certificate", ex);
        }
    }

    /// <summary>
    /// Loads the certificate tracked, with its proxy hosts, so the host changes and the delete go
    /// to the database in one SaveChanges call.
    /// </summary>
    [McpServerTool(Name = "delete_certificate")]
    [Description("Deletes a certificate and removes its files from disk. Any proxy hosts using this certificate will have their SSL certificate association cleared.")]
    public static async Task<string> DeleteCertificate(
        [Description("The numeric ID of the certificate to delete")] int id,
        ApplicationDbContext db,
        ICertificateService certificateService,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        CancellationToken cancellationToken)
    {
        try
        {
            var cert = await db.Certificates
                .Include(c => c.ProxyHosts)
                .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

            if (cert == null)
                return McpToolDefaults.NotFound("Certificate", id);

            // Each linked host loses its certificate reference and forced SSL before the
            // certificate is removed. Leaving SslForced on would ask for SSL on a host that no
            // longer has a certificate.
            foreach (var host in cert.ProxyHosts)
            {
                host.CertificateId = null;
                host.SslForced = false;
                host.ModifiedAt = DateTime.UtcNow;
            }

            // The hosts are copied into a separate list before the remove and save. The
            // regeneration loop and the returned ids then work from a fixed set of hosts.
            var affectedHosts = cert.ProxyHosts.ToList();
            db.Certificates.Remove(cert);
            await db.SaveChangesAsync(cancellationToken);

            // Files are deleted by id only after the database change has been committed.
            await certificateService.DeleteCertificateFilesAsync(id);

            foreach (var host in affectedHosts)
            {
                // Each host is loaded again with its access list and locations before its nginx
                // config is regenerated. A host that can no longer be found is skipped.
                var reloaded = await db.ProxyHosts
                    .Include(p => p.AccessList)
                    .Include(p => p.Locations)
                    .FirstOrDefaultAsync(p => p.Id == host.Id, cancellationToken);

                if (reloaded != null)
                {
                    await nginxConfig.GenerateProxyHostConfigAsync(reloaded);
                }
            }

            // Nginx is tested and reloaded once, after all configs are regenerated. It is left
            // alone when no host used the certificate.
            if (affectedHosts.Count > 0)
            {
                await nginxConfig.TestNginxConfigAsync();
                await nginxConfig.ReloadNginxAsync();
            }

            // The captured id is used here, and cert.Name is still readable because the removed
            // entity remains in memory.
            await syncService.SendNotifyAsync("Certificate", id, ChangeOperation.Delete);
            await auditLog.LogEntityActionAsync("CertificateDeleted", "Certificate", id, cert.Name, "Deleted",
                userName: "mcp-client");

            // The result lists the ids of the hosts that were cleared. The list is empty when none
            // were linked.
            return McpToolDefaults.Success(new
            {
                success = true,
                id,
                affectedProxyHosts = affectedHosts.Select(h => h.Id)
            });
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("delete_certificate", ex);
        }
    }
}
