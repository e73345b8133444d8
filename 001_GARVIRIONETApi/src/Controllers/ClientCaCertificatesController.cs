/*
 * ASP.NET Core API controller that lists, fetches, creates and deletes client CA certificates
 * through the EF Core context. List and fetch return DTOs that carry a count of proxy hosts
 * referencing each certificate. Creation validates input, reads X.509 metadata where it can, saves
 * the row, then writes certificate files, sends a sync notification and writes an audit entry, in
 * that order. Deletion detaches referencing hosts with client verification off and regenerates,
 * tests and reloads nginx. Only if nginx accepts does it remove the row and files and notify; on
 * rejection, host values are restored and the rejection result is returned.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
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

/// <summary>
/// Manages client CA certificates for mutual TLS.
/// Any authenticated user can view; admin and regular user can create.
/// Only admin can delete (which cascades to unassign from hosts).
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class ClientCaCertificatesController : ControllerBase
{
    private readonly ApplicationDbContext context;
    private readonly IClientCaCertificateService caService;
    private readonly IConfigurationSyncService syncService;
    private readonly IAuditLogService auditLog;
    private readonly INginxConfigService nginxConfig;
    private readonly ILogger<ClientCaCertificatesController> logger;

    public ClientCaCertificatesController(
        ApplicationDbContext context,
        IClientCaCertificateService caService,
        IConfigurationSyncService syncService,
        IAuditLogService auditLog,
        INginxConfigService nginxConfig,
        ILogger<ClientCaCertificatesController> logger)
    {
        this.context = context;
        this.caService = caService;
        this.syncService = syncService;
        this.auditLog = auditLog;
        this.nginxConfig = nginxConfig;
        this.logger = logger;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<ClientCaCertificateDto>>> GetClientCaCertificates()
    {
        // The host count inside the projection is a separate database query per certificate, run
        // when the returned sequence is enumerated during serialization.
        var cas = await context.ClientCaCertificates.AsNoTracking().ToListAsync();
        return Ok(cas.Select(ca => MapToDto(
            ca,
            context.ProxyHosts.Count(p => p.ClientCaCertificateId == ca.Id))));
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<ClientCaCertificateDto>> GetClientCaCertificate(int id)
    {
        // FindAsync looks in the change tracker first and only then queries by primary key.
        var ca = await context.ClientCaCertificates.FindAsync(id);
        if (ca == null)
        {
            return NotFound();
        }

        return MapToDto(ca, context.ProxyHosts.Count(p => p.ClientCaCertificateId == ca.Id));
    }

    [HttpPost]
    [Authorize(Roles = "admin,user")]
    public async Task<ActionResult<ClientCaCertificateDto>> CreateClientCaCertificate(
        [FromBody] CreateClientCaCertificateDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
        {
            return BadRequest(new { error = "Name is required" });
        }

        if (string.IsNullOrWhiteSpace(dto.CaCertificatePem))
        {
            return BadRequest(new { error = "CaCertificatePem is required" });
        }

        // The user id comes from the NameIdentifier claim and falls back to 0 when the claim is
        // absent; int.Parse throws if the claim holds non-numeric text.
        var ca = new ClientCaCertificate
        {
            Name = dto.Name.Trim(),
            Description = dto.Description,
            CaCertificatePem = dto.CaCertificatePem.Trim(),
            UserId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0"),
            CreatedAt = DateTime.UtcNow
        };

        // Parse certificate metadata (any problem just leaves the metadata fields empty)
        try
        {
            // The trimmed PEM text is passed as UTF-8 bytes. If parsing throws, Subject, Issuer,
            // validity dates and fingerprint keep their defaults and the certificate is still
            // stored.
            using var cert = new X509Certificate2(Encoding.UTF8.GetBytes(ca.CaCertificatePem));
            ca.Subject = cert.Subject;
            ca.Issuer = cert.Issuer;
            // Validity dates are converted to UTC to match CreatedAt and ModifiedAt, which are set
            // from DateTime.UtcNow.
            ca.NotBefore = cert.NotBefore.ToUniversalTime();
            ca.NotAfter = cert.NotAfter.ToUniversalTime();
            // The fingerprint is SHA-256 over the DER bytes as lowercase hex, so 32 hash bytes
            // become a 64-character string.
            ca.FingerprintSha256 = Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to parse client CA certificate metadata; continuing with empty metadata");
        }

        context.ClientCaCertificates.Add(ca);
        // Saving first assigns ca.Id, which the file write, the sync notification, the audit entry
        // and the CreatedAtAction route all depend on.
        await context.SaveChangesAsync();

        await caService.SaveClientCaCertificateFilesAsync(ca);
        await syncService.SendNotifyAsync("ClientCaCertificate", ca.Id, ChangeOperation.Create);

        await auditLog.LogEntityActionAsync(
            "ClientCaCertificateAdded",
            "ClientCaCertificate",
            ca.Id,
            ca.Name,
            "Created",
            this.GetCurrentUserId(),
            JsonSerializer.Serialize(new { ca.Name, ca.Subject, ca.NotAfter }));

        // A certificate that has just been created has no referencing hosts, so the count is
        // passed as 0 instead of being queried.
        return CreatedAtAction(nameof(GetClientCaCertificate), new { id = ca.Id }, MapToDto(ca, 0));
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> DeleteClientCaCertificate(int id)
    {
        var ca = await context.ClientCaCertificates.FirstOrDefaultAsync(c => c.Id == id);
        if (ca == null)
        {
            return NotFound();
        }

        // Access list and locations are loaded with each host because the host entity is later
        // handed to proxy config generation.
        var affectedHosts = await context.ProxyHosts
            .Include(p => p.AccessList)
            .Include(p => p.Locations)
            .Where(p => p.ClientCaCertificateId == id)
            .ToListAsync();

        // Snapshot original property values so a failed nginx apply can restore the
        // in-memory entities (the SSL-off + detach change is only persisted on success).
        var originalHostValues = affectedHosts
            .Select(h => (Host: h, Values: context.Entry(h).CurrentValues.Clone()))
            .ToList();

        // Detach from hosts first so the FK constraint allows deletion (the rejection
        // path restores these property values below). Each affected host also falls
        // back to ssl_verify_client off — a dangling mutual-TLS requirement would lock
        // users out of every fronted service.
        foreach (var host in affectedHosts)
        {
            host.ClientCaCertificateId = null;
            host.SslVerifyClient = "off";
            host.ModifiedAt = DateTime.UtcNow;
        }

        // With no referencing hosts, nginx is left untouched and deletion proceeds directly.
        if (affectedHosts.Count > 0)
        {
            // Render the detached (client-auth-off) configs, test, and reload nginx.
            // If nginx rejects, restore the hosts and report rather than claiming success.
            var rejection = await NginxRejection.ApplyAsync(
                nginxConfig,
                async () =>
                {
                    foreach (var host in affectedHosts)
                    {
                        await nginxConfig.GenerateProxyHostConfigAsync(host);
                    }

                    // Testing comes before reloading, so a config that fails the test is never
                    // reloaded into the running server.
                    await nginxConfig.TestNginxConfigAsync();
                    await nginxConfig.ReloadNginxAsync();
                },
                async () =>
                {
                    foreach (var (host, values) in originalHostValues)
                    {
                        // Each host's snapshotted values overwrite its current tracked values,
                        // undoing the null CA id, "off" verification and new ModifiedAt. The save
                        // then writes the restored state.
                        context.Entry(host).CurrentValues.SetValues(values);
                    }

                    await context.SaveChangesAsync();
                });

            if (rejection is not null)
            {
                logger.LogWarning(
                    "nginx rejected deleting client CA {Id} (rolledBack={RolledBack}); nothing deleted: {Output}",
                    id, rejection.RolledBack, rejection.NginxOutput);
                return NginxRejection.Result(rejection);
            }
        }

        // This single save persists both the host detach changes still pending in the tracker and
        // the certificate removal. Nulling the foreign keys first is what lets the delete pass the
        // constraint.
        context.ClientCaCertificates.Remove(ca);
        await context.SaveChangesAsync();

        // Files are removed only after the database delete has succeeded, and the notification
        // carries the id captured before removal.
        await caService.DeleteClientCaCertificateFilesAsync(id);
        await syncService.SendNotifyAsync("ClientCaCertificate", id, ChangeOperation.Delete);

        await auditLog.LogEntityActionAsync(
            "ClientCaCertificateDeleted",
            "ClientCaCertificate",
            id,
            ca.Name,
            "Deleted",
            this.GetCurrentUserId());

        return NoContent();
    }

    /// <summary>
    /// Arguments are positional, so their order must match the ClientCaCertificateDto constructor.
    /// </summary>
    private static ClientCaCertificateDto MapToDto(ClientCaCertificate ca, int usedByHosts) => new(
        ca.Id,
        ca.Name,
        ca.Description,
        ca.Subject,
        ca.Issuer,
        ca.NotBefore,
        ca.NotAfter,
        ca.FingerprintSha256,
        usedByHosts,
        ca.CreatedAt,
        ca.ModifiedAt);
}
