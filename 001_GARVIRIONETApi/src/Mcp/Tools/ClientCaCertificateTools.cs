/*
 * Exposes client CA certificates to MCP clients as list, get, upload and delete tools over the
 * ClientCaCertificates set of the injected ApplicationDbContext. Results are turned into strings
 * mostly through McpToolDefaults. Upload saves the row first, so its generated Id is available for
 * the certificate files, the sync notice and the audit entry. Delete unlinks every proxy host tied
 * to the CA before removing it. It then deletes the files and regenerates, tests and reloads nginx
 * for those hosts. Each tool catches any exception and returns it as that tool's error result
 * instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol.Server;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace GARVIRIO.NET.Api.Mcp.Tools;

/// <summary>
/// MCP tools for managing client CA certificates used for mTLS client verification
/// </summary>
[McpServerToolType]
public static class ClientCaCertificateTools
{
    /// <summary>
    /// Lists all client CA certificates with key metadata
    /// </summary>
    [McpServerTool(Name = "list_client_ca_certificates"), Description("Lists all client CA certificates used for mTLS client verification. Returns id, name, subject, issuer, notAfter, fingerprint, and host usage count.")]
    public static async Task<string> ListClientCaCertificates(
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            // Loads every CA without change tracking, since the rows are only read and projected.
            var cas = await db.ClientCaCertificates.AsNoTracking().ToListAsync(cancellationToken);
            // Select runs over the in-memory list and is deferred, so each CA's hostCount becomes
            // its own count query against ProxyHosts when the result is enumerated; three CAs mean
            // three extra queries.
            var result = cas.Select(ca => new
            {
                id = ca.Id,
                name = ca.Name,
                description = ca.Description,
                subject = ca.Subject,
                issuer = ca.Issuer,
                notAfter = ca.NotAfter,
                fingerprintSha256 = ca.FingerprintSha256,
                hostCount = db.ProxyHosts.Count(p => p.ClientCaCertificateId == ca.Id),
                createdAt = ca.CreatedAt,
                modifiedAt = ca.ModifiedAt
            });
            return McpToolDefaults.Success(result);
        }
        catch (Exception ex) { return McpToolDefaults.Error("list_client_ca_certificates", ex); }
    }

    /// <summary>
    /// Gets a single client CA certificate by ID, including the hosts that use it
    /// </summary>
    [McpServerTool(Name = "get_client_ca_certificate"), Description("Gets a single client CA certificate by integer ID, including the proxy hosts that use it.")]
    public static async Task<string> GetClientCaCertificate(
        [Description("The numeric ID of the client CA certificate")] int id,
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            // Include loads the linked proxy hosts in the same query so the hosts array can be
            // built; unlike the list tool, this one also returns NotBefore and the full PEM.
            var ca = await db.ClientCaCertificates
                .AsNoTracking()
                .Include(c => c.ProxyHosts)
                .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
            // A missing id yields a not-found result rather than an exception.
            if (ca == null) return McpToolDefaults.NotFound("ClientCaCertificate", id);
            return McpToolDefaults.Success(new
            {
                id = ca.Id,
                name = ca.Name,
                description = ca.Description,
                subject = ca.Subject,
                issuer = ca.Issuer,
                notBefore = ca.NotBefore,
                notAfter = ca.NotAfter,
                fingerprintSha256 = ca.FingerprintSha256,
                caCertificatePem = ca.CaCertificatePem,
                hosts = ca.ProxyHosts.Select(p => new
                {
                    id = p.Id,
                    domainNames = p.DomainNames,
                    sslVerifyClient = p.SslVerifyClient
                }),
                createdAt = ca.CreatedAt,
                modifiedAt = ca.ModifiedAt
            });
        }
        catch (Exception ex) { return McpToolDefaults.Error("get_client_ca_certificate", ex); }
    }

    /// <summary>
    /// Uploads a new client CA certificate bundle
    /// </summary>
    [McpServerTool(Name = "upload_client_ca_certificate"), Description("Uploads a new client CA certificate bundle (PEM, one or more concatenated certs) for use with mTLS client verification. Saves it to disk for nginx ssl_client_certificate. name: display name. pem: full PEM content. description: optional notes.")]
    public static async Task<string> UploadClientCaCertificate(
        [Description("Display name for this CA certificate")] string name,
        [Description("PEM content of the CA bundle (root + intermediates)")] string pem,
        ApplicationDbContext db,
        IClientCaCertificateService caService,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        ILogger<ApplicationDbContext> logger,
        [Description("Optional description")] string? description = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Whitespace-only values count as missing; this check returns its JSON error directly
            // rather than through McpToolDefaults.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(pem))
                return "{\"error\": \"name and pem are both required\"}";

            // Name and PEM are stored trimmed, and UserId is fixed at 1 for every upload made
            // through this tool.
            var ca = new ClientCaCertificate
            {
                Name = name.Trim(),
                Description = description,
                CaCertificatePem = pem.Trim(),
                UserId = 1,
                CreatedAt = DateTime.UtcNow,
                ModifiedAt = DateTime.UtcNow
            };

            // Metadata parsing is best-effort: if the loader rejects the PEM, a warning is logged
            // and the certificate is still saved without Subject, Issuer, validity dates or
            // fingerprint being assigned here.
            try
            {
                // LoadCertificate returns a single certificate, so the metadata describes that one
                // certificate even when the PEM holds root and intermediates.
                using var cert = X509CertificateLoader.LoadCertificate(System.Text.Encoding.UTF8.GetBytes(ca.CaCertificatePem));
                ca.Subject = cert.Subject;
                ca.Issuer = cert.Issuer;
                // Validity dates are converted to UTC to match the UTC CreatedAt and ModifiedAt
                // values.
                ca.NotBefore = cert.NotBefore.ToUniversalTime();
                ca.NotAfter = cert.NotAfter.ToUniversalTime();
                // The fingerprint is SHA-256 over the DER bytes in RawData, written as 64
                // lowercase hex characters (32 bytes, two characters each).
                ca.FingerprintSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cert.RawData)).ToLowerInvariant();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "MCP upload_client_ca_certificate: could not parse PEM metadata");
            }

            db.ClientCaCertificates.Add(ca);
            // Saving here assigns ca.Id, which the file write, sync notice, audit entry and
            // response all use; the steps below run only once the row is committed.
            await db.SaveChangesAsync(cancellationToken);

            // The files are written only after the row exists, and the outer catch reports any
            // failure from here on as a tool error.
            await caService.SaveClientCaCertificateFilesAsync(ca);

            await syncService.SendNotifyAsync("ClientCaCertificate", ca.Id, ChangeOperation.Created);
            await auditLog.LogEntityActionAsync("ClientCaCertificateAdded", "ClientCaCertificate", ca.Id, ca.Name, "Created", userName: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id = ca.Id, name = ca.Name, subject = ca.Subject, notAfter = ca.NotAfter });
        }
        catch (Exception ex)
        {
            // Unlike the other tools in this class, failures here are logged before the error
            // result is built.
            logger.LogError(ex, "MCP upload_client_ca_certificate failed");
            return McpToolDefaults.Error("upload_client_ca_certificate", ex);
        }
    }

    /// <summary>
    /// Deletes a client CA certificate and resets any hosts using it to SslVerifyClient=off
    /// </summary>
    [McpServerTool(Name = "delete_client_ca_certificate"), Description("Deletes a client CA certificate. Any proxy hosts using it are reset to SslVerifyClient='off' and their nginx configs regenerated.")]
    public static async Task<string> DeleteClientCaCertificate(
        [Description("The numeric ID of the client CA certificate to delete")] int id,
        ApplicationDbContext db,
        IClientCaCertificateService caService,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        CancellationToken cancellationToken)
    {
        try
        {
            // Loaded with tracking and with its hosts, so the host changes and the removal below
            // are saved together by one SaveChanges call.
            var ca = await db.ClientCaCertificates
                .Include(c => c.ProxyHosts)
                .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
            if (ca == null) return McpToolDefaults.NotFound("ClientCaCertificate", id);

            // Each host is unlinked and has client verification switched off before the CA goes,
            // so no host is left pointing at a removed CA.
            foreach (var host in ca.ProxyHosts)
            {
                host.ClientCaCertificateId = null;
                host.SslVerifyClient = "off";
                host.ModifiedAt = DateTime.UtcNow;
            }

            // Host ids are copied before removal because they drive the config regeneration after
            // the save and appear in the response.
            var usedHostIds = ca.ProxyHosts.Select(p => p.Id).ToList();
            db.ClientCaCertificates.Remove(ca);
            await db.SaveChangesAsync(cancellationToken);

            // Files are removed by the id parameter, since the entity has already been deleted.
            await caService.DeleteClientCaCertificateFilesAsync(id);

            foreach (var hostId in usedHostIds)
            {
                // Each host is read again with AccessList and Locations included, and its nginx
                // config is then generated from the updated settings.
                var host = await db.ProxyHosts
                    .Include(p => p.AccessList)
                    .Include(p => p.Locations)
                    .FirstOrDefaultAsync(p => p.Id == hostId, cancellationToken);
                if (host != null)
                    await nginxConfig.GenerateProxyHostConfigAsync(host);
            }

            // Test and reload run only when at least one host config was regenerated; deleting an
            // unused CA leaves nginx untouched.
            if (usedHostIds.Count > 0)
            {
                await nginxConfig.TestNginxConfigAsync();
                await nginxConfig.ReloadNginxAsync();
            }

            await syncService.SendNotifyAsync("ClientCaCertificate", id, ChangeOperation.Deleted);
            // ca.Name is still readable from the in-memory object after the delete.
            await auditLog.LogEntityActionAsync("ClientCaCertificateDeleted", "ClientCaCertificate", id, ca.Name, "Deleted", userName: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id, hostsReset = usedHostIds });
        }
        catch (Exception ex) { return McpToolDefaults.Error("delete_client_ca_certificate", ex); }
    }
}
