/*
 * Serves authorized REST endpoints under api/Certificates. They list, read, create, renew, update,
 * delete, export and import TLS certificates, with entities stored through the EF Core context.
 * Creation branches on provider. Let's Encrypt requests go through a routing helper: it issues on
 * this node when ClusterPrimaryHelper says it is primary, and otherwise forwards the request to
 * the primary node. ValraVik and custom certificates are handled locally. Most write paths follow
 * one order: save the database changes, write certificate files through the certificate service,
 * test and reload nginx, send a sync notification, then write an audit entry. Delete and import
 * undo their database changes by hand when nginx rejects the new configuration.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Exceptions;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Shared;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Shared.Validation;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Infrastructure.Services;
using GARVIRIO.NET.Api.Extensions;
using GARVIRIO.NET.Api.Filters;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// Every action needs an authenticated user. The write actions narrow this further with role lists;
/// export, import and the external-ref change are limited to admin.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class CertificatesController : ControllerBase
{
    /// <summary>
    /// Shared EF Core context. Each action saves its tracked changes through it. Files on disk and
    /// the nginx state sit outside it, which is why delete and import restore rows themselves when
    /// nginx fails.
    /// </summary>
    private readonly ApplicationDbContext context;
    private readonly ICertificateService certificateService;
    private readonly IConfigurationSyncService syncService;
    private readonly IAuditLogService auditLog;
    private readonly IConflictResolutionService conflictResolution;
    private readonly IClusterHttpClientService clusterHttpClient;
    private readonly INginxConfigService nginxConfig;
    private readonly ILogger<CertificatesController> logger;
    private readonly IConfiguration configuration;
    /// <summary>
    /// Identity of this node, passed to the primary-node check. It is fixed once per controller
    /// instance.
    /// </summary>
    private readonly string instanceId;

    public CertificatesController(
        ApplicationDbContext context,
        ICertificateService certificateService,
        IConfigurationSyncService syncService,
        IAuditLogService auditLog,
        IConflictResolutionService conflictResolution,
        IClusterHttpClientService clusterHttpClient,
        INginxConfigService nginxConfig,
        ILogger<CertificatesController> logger,
        IConfiguration configuration)
    {
        this.context = context;
        this.certificateService = certificateService;
        this.syncService = syncService;
        this.auditLog = auditLog;
        this.conflictResolution = conflictResolution;
        this.clusterHttpClient = clusterHttpClient;
        this.nginxConfig = nginxConfig;
        this.logger = logger;
        this.configuration = configuration;
        // Prefers the INSTANCE_ID environment variable. Without it, the machine name is used, and
        // a fresh Guid only when that is null as well.
        this.instanceId = Environment.GetEnvironmentVariable("INSTANCE_ID") ?? Environment.MachineName ?? Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Asks ClusterPrimaryHelper on every call, using the configuration, the conflict-resolution
    /// service and this node's id. Nothing is cached, so RenewCertificate's second call can see a
    /// different answer than the routing helper saw.
    /// </summary>
    private Task<bool> IsCurrentNodePrimaryAsync() =>
        ClusterPrimaryHelper.IsCurrentNodePrimaryAsync(configuration, conflictResolution, instanceId);

    /// <summary>
    /// Issues a Let's Encrypt certificate on the primary node, or forwards the request to the
    /// primary. Failures never throw: they come back as (false, null, message), and the innermost exception's
    /// message becomes the error text. With persist=false the certificate is neither added to the
    /// context nor written to disk on this node.
    /// </summary>
    private async Task<(bool success, Certificate? certificate, string? error)> RequestLetsEncryptCertificateWithRoutingAsync(
        string certificateName,
        string[] domainNames,
        string acmeEmail,
        bool isAutoRenew,
        int userId,
        string? externalRef = null,
        bool persist = true)
    {
        // The try covers provider lookup, the primary check and forwarding as well as issuance, so
        // a failed cluster call also becomes an error tuple.
        try
        {
            // A null, empty or whitespace-only email fails here, before any database or cluster
            // access. CreateCertificate passes an empty string when the DTO has no email, so a
            // missing email ends in this error.
            if (string.IsNullOrWhiteSpace(acmeEmail))
            {
                return (false, null, "ACME email is required for Let's Encrypt certificates");
            }

            // Picks the default active Let's Encrypt provider configuration. A null result does
            // not stop the request; the certificate is then built with no provider config and a
            // null config id.
            var leConfig = await CertificateProviderConfigSelector.SelectDefaultAsync(context, "letsencrypt");

            if (leConfig == null)
            {
                logger.LogWarning("No active Let's Encrypt provider configuration found; the ACME account for this request cannot be stored or reused");
            }

            // Decides whether this node issues the certificate itself or hands the request to the
            // primary.
            var isPrimary = await IsCurrentNodePrimaryAsync();
            
            if (isPrimary)
            {
                logger.LogInformation(
                    "Processing Let's Encrypt certificate request locally for {Domains} using provider config {ConfigId}",
                    string.Join(", ", domainNames),
                    leConfig?.Id.ToString() ?? "(none)");

                // The entity is built with its provider link already set, before the service call.
                // The service works on this object and returns the one the rest of the method
                // uses.
                var certificate = new Certificate
                {
                    Name = certificateName,
                    DomainNames = domainNames,
                    AcmeEmail = acmeEmail,
                    IsAutoRenew = isAutoRenew,
                    CertificateProviderConfig = leConfig,
                    CertificateProviderConfigId = leConfig?.Id
                };
                certificate.ExternalRef = externalRef;
                certificate.UserId = userId;
                certificate.CreatedAt = DateTime.UtcNow;

                // The variable is replaced by the service's result. ExternalRef is set again right
                // after, so the caller's value holds whatever the returned object carries.
                certificate = await certificateService.RequestLetsEncryptCertificateAsync(certificate);
                certificate.ExternalRef = externalRef;

                // Renewal calls this with persist=false so the caller updates the
                // existing certificate instead of adding a new one.
                if (persist)
                {
                    // Saving before writing files gives the certificate its database Id, and the
                    // file calls on this controller are keyed by that Id;
                    // DeleteCertificateFilesAsync takes only the id. With persist false, nothing
                    // here is added, saved or written.
                    context.Certificates.Add(certificate);
                    await context.SaveChangesAsync();
                    await certificateService.SaveCertificateFilesAsync(certificate);
                }

                logger.LogInformation(
                    "Certificate {CertId} created successfully for {Domains}",
                    certificate.Id,
                    string.Join(", ", domainNames));

                return (true, certificate, null);
            }
            else
            {
                // The target node comes from the conflict-resolution service, not from
                // configuration.
                var primaryNodeId = await conflictResolution.GetPrimaryNodeIdAsync();
                logger.LogInformation(
                    "Forwarding Let's Encrypt certificate request to primary node {PrimaryNode} for {Domains}",
                    primaryNodeId,
                    string.Join(", ", domainNames));

                // The primary issues and stores the certificate. The object it returns is never
                // added to this node's context, so only the primary holds the new row at this
                // point.
                var certificate = await clusterHttpClient.ForwardCertificateRequestAsync(
                    primaryNodeId,
                    certificateName,
                    domainNames,
                    acmeEmail,
                    isAutoRenew,
                    userId,
                    externalRef);

                // A null reply is the only failure signal from forwarding here; exceptions fall to
                // the catch below.
                if (certificate == null)
                {
                    return (false, null, "Failed to forward certificate request to primary node");
                }

                certificate.ExternalRef = externalRef;
                logger.LogInformation(
                    "Certificate request forwarded successfully to primary node, certificate ID: {CertId}",
                    certificate.Id);

                return (true, certificate, null);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Let's Encrypt certificate request failed for {Domains}",
                string.Join(", ", domainNames));
            return (false, null, ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Provider names CreateCertificate accepts, compared without regard to case, so "LetsEncrypt"
    /// and "letsencrypt" both pass. The 400 reply echoes this set so the client can see the valid
    /// values.
    /// </summary>
    private static readonly HashSet<string> SupportedProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        "letsencrypt",
        "valravik",
        "custom",
    };

    /// <summary>
    /// Returns every certificate row with no filter or paging. The provider config is loaded
    /// alongside each row, and the DTO carries no PEM or key material.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<IEnumerable<CertificateDto>>> GetCertificates()
    {
        var certificates = await context.Certificates.Include(c => c.CertificateProviderConfig).ToListAsync();
        return Ok(certificates.Select(MapToDto));
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<CertificateDto>> GetCertificate(int id)
    {
        // Same shape as the list, for one id. A missing id gives 404.
        var certificate = await context.Certificates.Include(c => c.CertificateProviderConfig).FirstOrDefaultAsync(c => c.Id == id);

        if (certificate == null)
        {
            return NotFound();
        }

        return MapToDto(certificate);
    }

    [HttpPost]
    [Authorize(Roles = "admin,user")]
    public async Task<ActionResult<CertificateDto>> CreateCertificate([FromBody] CreateCertificateDto dto)
    {
        // The caller's id comes from the NameIdentifier claim. When the claim is absent, the
        // string "0" is parsed, so the certificate is recorded under user 0.
        var userIdClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        var userId = int.Parse(userIdClaim ?? "0");

        // Runs before any other check, so an unknown provider is rejected even if the other fields
        // are valid.
        if (!SupportedProviders.Contains(dto.Provider))
        {
            return BadRequest(new { error = $"Unknown certificate provider '{dto.Provider}'", supportedProviders = SupportedProviders.ToArray() });
        }

        // Null or empty ExternalRef is allowed here. Anything else must pass the validator's
        // format check.
        if (!ExternalRefValidator.IsValidOrEmpty(dto.ExternalRef))
        {
            return BadRequest(new { error = "ExternalRef must start with 'sd:' and be at most 64 characters" });
        }

        // Base entity used directly by the ValraVik and custom branches. The Let's Encrypt branch
        // takes only some of its values and then replaces it with the helper's result.
        var certificate = new Certificate
        {
            Name = dto.Name,
            DomainNames = dto.DomainNames,
            AcmeEmail = dto.AcmeEmail,
            IsAutoRenew = dto.IsAutoRenew,
            ExternalRef = ExternalRefValidator.NormalizeForCreate(dto.ExternalRef),
            UserId = userId,
            CreatedAt = DateTime.UtcNow
        };

        // The set check above has already rejected unknown names. So any provider that is neither
        // letsencrypt nor valravik in these case-insensitive tests takes the custom branch below.
        if (string.Equals(dto.Provider, "letsencrypt", StringComparison.OrdinalIgnoreCase))
        {
            // Passes the normalized ExternalRef from the base entity, not the raw DTO value. A
            // null AcmeEmail turns into an empty string and fails in the helper.
            var (success, cert, error) = await RequestLetsEncryptCertificateWithRoutingAsync(
                certificate.Name,
                dto.DomainNames,
                dto.AcmeEmail ?? string.Empty,
                dto.IsAutoRenew,
                userId,
                certificate.ExternalRef);

            if (!success || cert == null)
            {
                logger.LogError(
                    "Failed to request Let's Encrypt certificate for {Domains}: {Error}",
                    string.Join(", ", dto.DomainNames),
                    error);
                return BadRequest(new { error = "Failed to request Let's Encrypt certificate", details = error, domains = dto.DomainNames });
            }

            // On a secondary node, this is the primary's copy. Its Id drives the sync
            // notification, the audit entry and the Location header below.
            certificate = cert;
        }
        else if (string.Equals(dto.Provider, "valravik", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Takes the active ValraVik configuration with the lowest Priority. With active
                // configs at priorities 10 and 5, the one at 5 is used. Inactive configs are
                // ignored even if none is active.
                var providerConfig = await context.CertificateProviderConfigs
                    .Where(c => c.ProviderType == "valravik" && c.IsActive)
                    .OrderBy(c => c.Priority)
                    .FirstOrDefaultAsync();

                if (providerConfig == null)
                {
                    return BadRequest(new { error = "No active ValraVik certificate provider configured. Please configure one in Certificate Providers settings." });
                }

                // The certificate service asks the provider, records the ValraVik order on the
                // certificate and, when the provider's AutoInstallRootCa is set, installs the CA's root
                // (RootCertificateInstaller); it throws on failure.
                certificate.CertificateProviderConfig = providerConfig;
                // Both the navigation and the foreign key are set, so the service sees the
                // configuration and the saved row links to it.
                certificate.CertificateProviderConfigId = providerConfig.Id;
                certificate = await certificateService.RequestCertificateAsync(certificate, "valravik");

                // Add, save and file write run only after the service has returned. A throwing
                // provider therefore leaves no row behind.
                context.Certificates.Add(certificate);
                await context.SaveChangesAsync();
                await certificateService.SaveCertificateFilesAsync(certificate);

                logger.LogInformation(
                    "ValraVik certificate {CertId} created for {Domains}",
                    certificate.Id,
                    string.Join(", ", dto.DomainNames));
            }
            catch (Exception ex)
            {
                logger.LogError(
                    ex,
                    "ValraVik certificate request failed for {Domains}",
                    string.Join(", ", dto.DomainNames));
                // The client gets the innermost exception's message as details.
                return BadRequest(new { error = "Failed to request ValraVik certificate", details = ex.GetBaseException().Message });
            }
        }
        else
        {
            // custom: store the PEM provided inline
            certificate.CertificateProviderConfig = await GetOrCreateCustomProviderConfigAsync();
            // The custom configuration is found or created, and saved, before its Id is read, so
            // the Id is already assigned here.
            certificate.CertificateProviderConfigId = certificate.CertificateProviderConfig.Id;
            // This marker is set on every custom certificate. Import writes the same value.
            certificate.ProviderMetadata = "{\"provider\":\"custom\"}";
            certificate.CertificatePem = dto.CertificatePem;
            certificate.CertificateKeyPem = dto.CertificateKeyPem;
            certificate.IntermediatePem = dto.IntermediatePem;

            if (!string.IsNullOrEmpty(certificate.CertificatePem))
            {
                try
                {
                    // The PEM text is handed to X509Certificate2 as UTF-8 bytes. Any parse failure
                    // is swallowed in the catch below, and the certificate is still stored without
                    // an expiry.
                    var parsedCert = new X509Certificate2(Encoding.UTF8.GetBytes(certificate.CertificatePem));
                    // NotAfter is converted to UTC to match the other UTC timestamps on the
                    // entity.
                    certificate.ExpiresAt = parsedCert.NotAfter.ToUniversalTime();
                }
                catch
                {
                    // ignore parse issues; ExpiresAt stays unset
                }
            }

            // The custom branch saves the row first and writes files afterward, the same order the
            // other branches use.
            context.Certificates.Add(certificate);
            await context.SaveChangesAsync();
            await certificateService.SaveCertificateFilesAsync(certificate);
        }

        // Runs for all three providers once a certificate exists. For a forwarded Let's Encrypt
        // request, this node notifies using the Id the primary returned.
        await syncService.SendNotifyAsync("Certificate", certificate.Id, GARVIRIO.NET.Core.Interfaces.ChangeOperation.Create);
        // The audit entry holds name, provider type and domain names only. No key material is
        // recorded.
        await auditLog.LogEntityActionAsync("CertificateAdded", "Certificate", certificate.Id, certificate.Name, "Created", this.GetCurrentUserId(), JsonSerializer.Serialize(new { certificate.Name, Type = certificate.GetProviderType(), certificate.DomainNames }), ipAddress: this.GetClientIpAddress());

        // Replies 201 with a Location that points at GetCertificate for the new Id.
        return CreatedAtAction(nameof(GetCertificate), new { id = certificate.Id }, MapToDto(certificate));
    }

    [HttpPost("{id}/renew")]
    [Authorize(Roles = "admin,user")]
    public async Task<ActionResult<CertificateDto>> RenewCertificate(int id)
    {
        // FindAsync loads the row without Include. This is why the ValraVik path below fetches its
        // provider configuration separately.
        var certificate = await context.Certificates.FindAsync(id);
        if (certificate == null)
        {
            return NotFound();
        }

        // Custom certificates have nothing to renew from, so any provider type other than these
        // two gets 400.
        var providerType = certificate.GetProviderType();
        if (!string.Equals(providerType, "letsencrypt", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(providerType, "valravik", StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new { error = "Only Let's Encrypt and ValraVik certificates can be renewed automatically" });
        }

        if (string.Equals(providerType, "valravik", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Load the stored provider configuration so the provider can renew with it.
                if (certificate.CertificateProviderConfigId.HasValue)
                {
                    // Loads the stored configuration through its foreign key. With no id stored,
                    // the navigation stays as it was loaded.
                    certificate.CertificateProviderConfig = await context.CertificateProviderConfigs.FindAsync(certificate.CertificateProviderConfigId.Value);
                }
                // The certificate service sets the new PEMs, their stored copies, the expiry and the
                // next renewal date; it throws when the CA refuses.
                await certificateService.RenewCertificateAsync(certificate);
                // Stamped after the service returns, so a refused renewal, which throws, leaves
                // ModifiedAt untouched.
                certificate.ModifiedAt = DateTime.UtcNow;

                // Database first, then files, then nginx test and reload. Any exception along this
                // chain goes to the catch and becomes a 400.
                await context.SaveChangesAsync();
                await certificateService.SaveCertificateFilesAsync(certificate);
                await nginxConfig.TestNginxConfigAsync();
                await nginxConfig.ReloadNginxAsync();
                await syncService.SendNotifyAsync("Certificate", certificate.Id, GARVIRIO.NET.Core.Interfaces.ChangeOperation.Update);
                await auditLog.LogEntityActionAsync("CertificateRenewed", "Certificate", certificate.Id, certificate.Name, "Renewed", this.GetCurrentUserId(), JsonSerializer.Serialize(new { certificate.Name, certificate.ExpiresAt, Type = "valravik" }), ipAddress: this.GetClientIpAddress());

                return MapToDto(certificate);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to renew ValraVik certificate {CertId}", certificate.Id);
                // Unlike the create paths, details here is the outer exception's message, not the
                // innermost one.
                return BadRequest(new { error = "Failed to renew ValraVik certificate", details = ex.Message });
            }
        }

        // providerType == Let's Encrypt
        var (success, cert, error) = await RequestLetsEncryptCertificateWithRoutingAsync(
            certificate.Name,
            certificate.DomainNames,
            certificate.AcmeEmail ?? string.Empty,
            certificate.IsAutoRenew,
            certificate.UserId,
            certificate.ExternalRef,
            persist: false);

        // persist is false, so the helper only obtains new material; it neither adds a row nor
        // writes files. The material is then copied onto the existing tracked row, which keeps its
        // Id, Name, DomainNames and CreatedAt.
        if (!success || cert == null)
        {
            logger.LogError(
                "Failed to renew Let's Encrypt certificate {CertId} for {Domains}: {Error}",
                certificate.Id,
                string.Join(", ", certificate.DomainNames),
                error);
            return BadRequest(new { error = "Failed to renew Let's Encrypt certificate", details = error, certificateId = certificate.Id, domains = certificate.DomainNames });
        }

        // Copies every field the new issuance sets, including the ACME account values and the
        // owner node, onto the row that proxy hosts already reference.
        certificate.CertificatePem = cert.CertificatePem;
        certificate.CertificateKeyPem = cert.CertificateKeyPem;
        certificate.IntermediatePem = cert.IntermediatePem;
        certificate.CertificateBlob = cert.CertificateBlob;
        certificate.PrivateKeyBlob = cert.PrivateKeyBlob;
        certificate.IntermediateChainBlob = cert.IntermediateChainBlob;
        certificate.ExpiresAt = cert.ExpiresAt;
        certificate.NextRenewalAt = cert.NextRenewalAt;
        certificate.AcmeAccountKey = cert.AcmeAccountKey;
        certificate.AcmeAccountUri = cert.AcmeAccountUri;
        certificate.ModifiedAt = DateTime.UtcNow;
        certificate.OwnerNodeId = cert.OwnerNodeId;
        certificate.LastSyncedAt = cert.LastSyncedAt;

        // One save stores all copied fields.
        await context.SaveChangesAsync();

        // Only the primary writes the renewed files and reloads nginx. A secondary stops at the
        // database update and the sync notification.
        var isPrimaryForRenew = await IsCurrentNodePrimaryAsync();
        if (isPrimaryForRenew)
        {
            await certificateService.SaveCertificateFilesAsync(certificate);
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();
        }
        
        await syncService.SendNotifyAsync("Certificate", certificate.Id, GARVIRIO.NET.Core.Interfaces.ChangeOperation.Update);
        await auditLog.LogEntityActionAsync("CertificateRenewed", "Certificate", certificate.Id, certificate.Name, "Renewed", this.GetCurrentUserId(), JsonSerializer.Serialize(new { certificate.Name, certificate.ExpiresAt, certificate.NextRenewalAt }), ipAddress: this.GetClientIpAddress());

        return MapToDto(certificate);
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> DeleteCertificate(int id)
    {
        var certificate = await context.Certificates.FindAsync(id);
        if (certificate == null)
        {
            return NotFound();
        }

        // The name is kept before the entity is removed, for the audit entry at the end. The hosts
        // below are loaded with their access list, locations and client CA so config generation
        // has them.
        var certificateName = certificate.Name;
        // A dangling CertificateId would break nginx (SSL directive pointing at missing cert)
        var affectedHosts = await context.ProxyHosts
            .Include(p => p.AccessList)
            .Include(p => p.Locations)
            .Include(p => p.ClientCaCertificate)
            .Where(p => p.CertificateId == id)
            .ToListAsync();

        // Snapshot each affected host's original tracked values BEFORE mutation, so a
        // nginx-rejected deletion can fully undo it instead of leaving the proxy hosts detached.
        var originalHostValues = affectedHosts.Select(h => (h, originalValues: context.Entry(h).CurrentValues.Clone())).ToList();

        // Detach all affected hosts first, then run nginx validation BEFORE deleting the
        // certificate. nginx is an external side effect outside EF Core's change tracking, so the
        // shared NginxRejection.ApplyAsync helper gets a compensating rollback that restores every affected host.
        foreach (var host in affectedHosts)
        {
            // Both the foreign key and the navigation are cleared, so generated configs drop TLS
            // for these hosts. These changes are saved later, together with the removal.
            host.CertificateId = null;
            host.Certificate = null;
        }

        // When no host uses the certificate, nginx is not touched at all and the removal goes
        // straight ahead.
        if (affectedHosts.Count > 0)
        {
            // A non-null result from ApplyAsync means nginx rejected the change. The pattern match
            // binds it, and the action returns its response without deleting anything.
            if (await NginxRejection.ApplyAsync(
                    nginxConfig,
                    async () =>
                    {
                        foreach (var host in affectedHosts)
                        {
                            // Regenerates each host's config while its certificate link is already
                            // null.
                            await nginxConfig.GenerateProxyHostConfigAsync(host);
                        }
                        await nginxConfig.TestNginxConfigAsync();
                        await nginxConfig.ReloadNginxAsync();
                    },
                    undoDb: async () =>
                    {
                        // Puts back each host's snapshot values, including CertificateId, then
                        // saves them, so the rollback also overwrites anything saved while
                        // detached.
                        foreach (var (host, originalValues) in originalHostValues)
                        {
                            context.Entry(host).CurrentValues.SetValues(originalValues);
                        }
                        await context.SaveChangesAsync();
                    }) is { } nginxRejection)
            {
                // Logs whether the undo succeeded, together with nginx's output.
                logger.LogWarning("nginx rejected deleting certificate {Id} (rolledBack={RolledBack}); nothing deleted: {Output}", id, nginxRejection.RolledBack, nginxRejection.NginxOutput);
                return NginxRejection.Result(nginxRejection);
            }
        }

        // nginx accepted (or no proxy hosts referenced this certificate) - now remove the certificate itself.
        context.Certificates.Remove(certificate);
        // One save removes the certificate and stores the cleared host links together.
        await context.SaveChangesAsync();

        // Files are deleted only after the row is gone. Only the id is needed, which is why it was
        // kept rather than read from the removed entity.
        await certificateService.DeleteCertificateFilesAsync(id);
        await syncService.SendNotifyAsync("Certificate", id, GARVIRIO.NET.Core.Interfaces.ChangeOperation.Delete);
        // The deleted certificate's details go into the argument after the null, not the first
        // JSON slot that create and update use.
        await auditLog.LogEntityActionAsync("CertificateDeleted", "Certificate", id, certificateName, "Deleted", this.GetCurrentUserId(), null, JsonSerializer.Serialize(new { certificate.Name, Type = certificate.GetProviderType(), certificate.DomainNames }), ipAddress: this.GetClientIpAddress());

        return NoContent();
    }

    /// <summary>
    /// Manually associate, replace, or clear a certificate's external provider reference.
    /// Admin-only operation; an empty string clears the reference.
    /// </summary>
    [HttpPut("{id}/external-ref")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<CertificateDto>> SetCertificateExternalRef(int id, [FromBody] SetCertificateExternalRefDto dto)
    {
        var certificate = await context.Certificates.FindAsync(id);
        if (certificate == null)
        {
            return NotFound();
        }

        // Kept so the audit entry can record the value before the change.
        var previousRef = certificate.ExternalRef;

        // Null and empty mean different things here. A missing value is rejected, while an empty
        // string is the explicit way to clear.
        if (dto.ExternalRef == null)
        {
            return BadRequest(new { error = "ExternalRef is required (send an empty string to clear it)" });
        }

        if (dto.ExternalRef == string.Empty)
        {
            // Explicit clear
            certificate.ExternalRef = null;
        }
        else
        {
            // Must start with 'sd:' and be at most 64 characters.
            if (!ExternalRefValidator.IsValid(dto.ExternalRef))
            {
                // Non-empty values must pass the strict check; the empty case has already been
                // handled above.
                return BadRequest(new { error = "ExternalRef must start with 'sd:' and be at most 64 characters" });
            }

            certificate.ExternalRef = dto.ExternalRef;
        }

        certificate.ModifiedAt = DateTime.UtcNow;

        // Only the audit log records this change. No sync notification, file write or nginx reload
        // follows.
        await context.SaveChangesAsync();

        await auditLog.LogEntityActionAsync(
            "set-external-ref",
            "Certificate",
            certificate.Id,
            certificate.Name,
            "Updated",
            this.GetCurrentUserId(),
            newValues: JsonSerializer.Serialize(new { certificate.ExternalRef }),
            oldValues: JsonSerializer.Serialize(new { ExternalRef = previousRef }),
            ipAddress: this.GetClientIpAddress());

        return Ok(MapToDto(certificate));
    }

    /// <summary>
    /// Update a certificate's name, auto-renew flag, PEM material or external reference. Fields
    /// left null keep their value; new PEM material is written to disk and nginx reloaded.
    /// </summary>
    [HttpPut("{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> UpdateCertificate(int id, [FromBody] UpdateCertificateDto dto)
    {
        // Updates one row in place. Fields left null keep their stored values, and a missing id
        // gives 404.
        var certificate = await context.Certificates.FindAsync(id);
        if (certificate == null)
        {
            return NotFound();
        }

        // Null and empty pass, as on create. The empty string then clears the reference below.
        if (!ExternalRefValidator.IsValidOrEmpty(dto.ExternalRef))
        {
            return BadRequest(new { error = "ExternalRef must start with 'sd:' and be at most 64 characters" });
        }

        // Computed before any assignment, from the mere presence of a PEM field. Sending the same
        // PEM again still counts as a change and triggers the file write and reload.
        var pemChanged = dto.CertificatePem != null || dto.CertificateKeyPem != null || dto.IntermediatePem != null;
        if (dto.Name != null) certificate.Name = dto.Name;
        if (dto.IsAutoRenew.HasValue) certificate.IsAutoRenew = dto.IsAutoRenew.Value;
        // An empty string clears the reference; null leaves it unchanged.
        if (dto.ExternalRef != null) certificate.ExternalRef = dto.ExternalRef == string.Empty ? null : dto.ExternalRef;
        if (dto.CertificatePem != null) certificate.CertificatePem = dto.CertificatePem;
        if (dto.CertificateKeyPem != null) certificate.CertificateKeyPem = dto.CertificateKeyPem;
        if (dto.IntermediatePem != null) certificate.IntermediatePem = dto.IntermediatePem;
        if (pemChanged)
        {
            // As in import: the blobs mirror the PEM text, and the expiry is read from the certificate.
            certificate.CertificateBlob = Encoding.UTF8.GetBytes(certificate.CertificatePem ?? string.Empty);
            // All three blobs are rebuilt from the current PEM text, not just the fields that were
            // sent. A PEM that is null becomes an empty byte array.
            certificate.PrivateKeyBlob = Encoding.UTF8.GetBytes(certificate.CertificateKeyPem ?? string.Empty);
            certificate.IntermediateChainBlob = Encoding.UTF8.GetBytes(certificate.IntermediatePem ?? string.Empty);
            try
            {
                // Only the certificate PEM is parsed, without the key. On failure, for example a
                // null PEM giving an empty span, ExpiresAt keeps its previous value.
                using var parsedCert = X509Certificate2.CreateFromPem(certificate.CertificatePem.AsSpan());
                certificate.ExpiresAt = parsedCert.NotAfter.ToUniversalTime();
            }
            catch
            {
            }
        }

        certificate.ModifiedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();

        // Files and nginx are touched only when PEM material changed. A name or flag change is
        // just saved and notified.
        if (pemChanged)
        {
            await certificateService.SaveCertificateFilesAsync(certificate);
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();
        }

        await syncService.SendNotifyAsync("Certificate", id, GARVIRIO.NET.Core.Interfaces.ChangeOperation.Update);
        await auditLog.LogEntityActionAsync("CertificateUpdated", "Certificate", id, certificate.Name, "Updated", this.GetCurrentUserId(), JsonSerializer.Serialize(new { certificate.Name, certificate.IsAutoRenew, certificate.ExternalRef, PemChanged = pemChanged }), null, this.GetClientIpAddress());

        return NoContent();
    }

    /// <summary>
    /// Export a certificate including PEM and private key for automated clients.
    /// Requires admin role. Returns 404 when the certificate or key material is missing.
    /// </summary>
    [HttpGet("{id}/export")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<CertificateExportDto>> ExportCertificate(int id)
    {
        // Missing certificate and missing key material both return 404, so a client cannot tell
        // which happened.
        var certificate = await context.Certificates.FindAsync(id);
        if (certificate == null)
            return NotFound();

        // The PEM text columns are preferred. Each blob is decoded as UTF-8 only when its PEM
        // column is null or empty.
        string? certPem = certificate.CertificatePem;
        string? keyPem = certificate.CertificateKeyPem;
        string? chainPem = certificate.IntermediatePem;

        if (string.IsNullOrEmpty(certPem) && certificate.CertificateBlob != null)
            certPem = Encoding.UTF8.GetString(certificate.CertificateBlob);
        if (string.IsNullOrEmpty(keyPem) && certificate.PrivateKeyBlob != null)
            keyPem = Encoding.UTF8.GetString(certificate.PrivateKeyBlob);
        if (string.IsNullOrEmpty(chainPem) && certificate.IntermediateChainBlob != null)
            chainPem = Encoding.UTF8.GetString(certificate.IntermediateChainBlob);

        // The certificate and the key are both required. The chain may be empty.
        if (string.IsNullOrEmpty(certPem) || string.IsNullOrEmpty(keyPem))
            return NotFound();

        // The export is audited before the reply is sent. The entry names the certificate but
        // holds no key material.
        await auditLog.LogEntityActionAsync(
            "export", "Certificate", certificate.Id, certificate.Name ?? string.Empty, "Exported",
            this.GetCurrentUserId(), JsonSerializer.Serialize(new { certificate.Name, certificate.DomainNames, certificate.ExternalRef }), ipAddress: this.GetClientIpAddress());

        // The null-forgiving operators rely on the non-empty check just above.
        return Ok(new CertificateExportDto(
            certificate.Id,
            certificate.ExternalRef,
            certificate.DomainNames,
            certPem!,
            chainPem,
            keyPem!,
            certificate.ExpiresAt));
    }

    /// <summary>
    /// Import or replace a manually provided custom certificate.
    /// Requires admin role. Creates a new certificate or replaces an existing one identified by ExternalRef.
    /// </summary>
    [HttpPost("import")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<CertificateDto>> ImportCertificate([FromBody] ImportCertificateDto dto)
    {
        // Stricter than the general validator: the reference must be a certificate reference, as
        // the error text describes.
        if (!ExternalRefValidator.IsValidCertRef(dto.ExternalRef))
        {
            return BadRequest(new { error = "ExternalRef must be a valid 'sd:cert:' reference (lowercase 'sd:' prefix, at most 64 characters)" });
        }

        // Validate the certificate and private key PEM
        try
        {
            // The certificate and the private key are parsed together. Failure to parse either
            // returns 400 before any lookup or write.
            var parsedCert = X509Certificate2.CreateFromPem(dto.CertificatePem.AsSpan(), dto.PrivateKeyPem.AsSpan());
            parsedCert.Dispose();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Invalid PEM format for import");
            return BadRequest(new { error = "Invalid PEM format", details = ex.Message });
        }

        // Validate chain PEM if provided
        if (!string.IsNullOrWhiteSpace(dto.ChainPem))
        {
            try
            {
                // The chain is checked only when given. A chain that parses but contains zero
                // certificates is rejected.
                var chainCollection = new X509Certificate2Collection();
                chainCollection.ImportFromPem(dto.ChainPem.AsSpan());
                if (chainCollection.Count == 0)
                {
                    return BadRequest(new { error = "ChainPem did not contain any valid certificates" });
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Invalid chain PEM format for import");
                return BadRequest(new { error = "Invalid chain PEM format", details = ex.Message });
            }
        }

        // Unlike CreateCertificate, the user id comes from the GetCurrentUserId extension, with 0
        // when it yields null.
        var userId = this.GetCurrentUserId() ?? 0;

        // Check if certificate with same external_ref exists
        var existing = await context.Certificates
            .Include(c => c.CertificateProviderConfig)
            .FirstOrDefaultAsync(c => c.ExternalRef == dto.ExternalRef);

        // An ExternalRef that belongs to a Let's Encrypt or ValraVik certificate returns 409
        // before anything is modified.
        if (existing != null && existing.GetProviderType() != "custom")
        {
            // The provider type is compared case-sensitively with "custom". A Let's Encrypt or
            // ValraVik certificate with this reference gets 409, before anything changes.
            return Conflict(new { error = "Certificate with this ExternalRef is not a custom certificate and cannot be replaced by import" });
        }

        // An existing custom certificate with the same ExternalRef is replaced in place; otherwise
        // a new one is created.
        var isUpdate = existing != null;

        // Snapshot original state of the existing certificate BEFORE in-place replacement,
        // so a failed nginx validation can restore it.
        string? previousCertPem = null;
        // These locals hold the prior values of every field the replace path changes, for the
        // rollback in the nginx catch.
        string? previousKeyPem = null;
        string? previousChainPem = null;
        string? previousName = null;
        string[]? previousDomainNames = null;
        byte[]? previousCertBlob = null;
        byte[]? previousKeyBlob = null;
        byte[]? previousChainBlob = null;
        DateTime? previousExpiresAt = null;
        DateTime? previousModifiedAt = null;

        Certificate certificate;

        if (isUpdate)
        {
            // Replace: update PEM fields and re-write files
            certificate = existing!;
            // The snapshot is taken before any assignment. Reordering these lines would make the
            // rollback restore the new values.
            previousCertPem = certificate.CertificatePem;
            previousKeyPem = certificate.CertificateKeyPem;
            previousChainPem = certificate.IntermediatePem;
            previousName = certificate.Name;
            previousDomainNames = certificate.DomainNames;
            previousCertBlob = certificate.CertificateBlob;
            previousKeyBlob = certificate.PrivateKeyBlob;
            previousChainBlob = certificate.IntermediateChainBlob;
            previousExpiresAt = certificate.ExpiresAt;
            previousModifiedAt = certificate.ModifiedAt;

            // Replace overwrites all PEMs, domain names and name. ExternalRef, provider link,
            // CreatedAt and UserId stay as they were.
            certificate.CertificatePem = dto.CertificatePem;
            certificate.CertificateKeyPem = dto.PrivateKeyPem;
            certificate.IntermediatePem = dto.ChainPem;
            certificate.DomainNames = dto.DomainNames;
            certificate.Name = dto.Name;
            certificate.ModifiedAt = DateTime.UtcNow;
            certificate.CertificateBlob = Encoding.UTF8.GetBytes(certificate.CertificatePem ?? string.Empty);
            certificate.PrivateKeyBlob = Encoding.UTF8.GetBytes(certificate.CertificateKeyPem ?? string.Empty);
            certificate.IntermediateChainBlob = Encoding.UTF8.GetBytes(certificate.IntermediatePem ?? string.Empty);

            try
            {
                // Expiry is read from the new certificate. A parse failure keeps the old
                // ExpiresAt, even though the PEM was replaced.
                var parsedCert = X509Certificate2.CreateFromPem(dto.CertificatePem!.AsSpan());
                certificate.ExpiresAt = parsedCert.NotAfter.ToUniversalTime();
                parsedCert.Dispose();
            }
            catch
            {
            }
        }
        else
        {
            // Create new certificate with Custom provider
            certificate = new Certificate
            {
                Name = dto.Name,
                DomainNames = dto.DomainNames,
                ExternalRef = dto.ExternalRef,
                UserId = userId,
                CreatedAt = DateTime.UtcNow,
                CertificatePem = dto.CertificatePem,
                CertificateKeyPem = dto.PrivateKeyPem,
                IntermediatePem = dto.ChainPem,
                CertificateBlob = Encoding.UTF8.GetBytes(dto.CertificatePem ?? string.Empty),
                PrivateKeyBlob = Encoding.UTF8.GetBytes(dto.PrivateKeyPem ?? string.Empty),
                IntermediateChainBlob = Encoding.UTF8.GetBytes(dto.ChainPem ?? string.Empty),
                ProviderMetadata = "{\"provider\":\"custom\"}",
                IsAutoRenew = false
            };

            // Only the foreign key is set here. The configuration is already saved, so its Id is
            // valid.
            var customConfig = await GetOrCreateCustomProviderConfigAsync();
            certificate.CertificateProviderConfigId = customConfig.Id;

            try
            {
                var parsedCert = X509Certificate2.CreateFromPem(dto.CertificatePem!.AsSpan());
                certificate.ExpiresAt = parsedCert.NotAfter.ToUniversalTime();
                parsedCert.Dispose();
            }
            catch
            {
            }

            context.Certificates.Add(certificate);
        }

        // One save covers both paths; the new row gets its Id here. Files are then written with
        // the new material.
        await context.SaveChangesAsync();

        await certificateService.SaveCertificateFilesAsync(certificate);

        // Regenerate the config of every host that references this certificate. If nginx
        // rejects the result, the certificate is rolled back below.
        var affectedHosts = await context.ProxyHosts
            .Include(p => p.Certificate)
            .Include(p => p.AccessList)
            .Include(p => p.Locations)
            .Include(p => p.ClientCaCertificate)
            .Where(p => p.CertificateId == certificate.Id)
            .ToListAsync();

        // Hosts are loaded with their certificate and other navigations. A failed regeneration is
        // only logged and the loop goes on; the nginx test below decides the outcome.
        foreach (var host in affectedHosts)
        {
            try
            {
                await nginxConfig.GenerateProxyHostConfigAsync(host);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to regenerate config for proxy host {Id}", host.Id);
            }
        }

        // Validate and apply the certificate change; on failure roll back
        // (compensating rollback) and return an actionable error.
        try
        {
            // Test and then reload. Any exception from either one starts the rollback.
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to apply imported certificate {CertId}; rolling back", certificate.Id);

            if (isUpdate)
            {
                // Restore the certificate to its original state and put the re-written
                // certificate material back on disk.
                certificate.CertificatePem = previousCertPem;
                // Every snapshot field goes back, including ModifiedAt, so a failed import leaves
                // no trace on the row.
                certificate.CertificateKeyPem = previousKeyPem;
                certificate.IntermediatePem = previousChainPem;
                certificate.Name = previousName;
                certificate.DomainNames = previousDomainNames;
                certificate.CertificateBlob = previousCertBlob;
                certificate.PrivateKeyBlob = previousKeyBlob;
                certificate.IntermediateChainBlob = previousChainBlob;
                certificate.ExpiresAt = previousExpiresAt;
                certificate.ModifiedAt = previousModifiedAt;
                await context.SaveChangesAsync();

                // The old material is written back to disk, because the earlier call overwrote the
                // files.
                await certificateService.SaveCertificateFilesAsync(certificate);

                // Regenerate each affected host's config against the restored certificate,
                // then re-test and reload nginx.
                try
                {
                    // Hosts are regenerated against the restored certificate. A failure here is
                    // only logged, and the 422 below is still returned.
                    foreach (var host in affectedHosts)
                    {
                        await nginxConfig.GenerateProxyHostConfigAsync(host);
                    }
                    await nginxConfig.TestNginxConfigAsync();
                    await nginxConfig.ReloadNginxAsync();
                }
                catch (Exception restoreEx)
                {
                    logger.LogError(restoreEx, "Failed to restore nginx config after rolling back certificate {CertId}", certificate.Id);
                }
            }
            else
            {
                // A brand-new certificate that never got a valid nginx config: remove it and its
                // on-disk files so nothing references the invalid cert.
                context.Certificates.Remove(certificate);
                // A new certificate is removed from the database and its files are deleted by Id,
                // so no stored row or file is left for the rejected import.
                await context.SaveChangesAsync();
                await certificateService.DeleteCertificateFilesAsync(certificate.Id);
            }

            // Replies 422 in both cases, with the nginx exception message. The wording tells the
            // client whether a previous certificate was restored.
            return StatusCode(422, new
            {
                error = isUpdate
                    ? "Certificate import failed nginx validation; the previous certificate was restored"
                    : "Certificate import failed nginx validation",
                details = ex.Message
            });
        }

        // A replace is announced as an update and a new import as a create.
        var operation = isUpdate ? GARVIRIO.NET.Core.Interfaces.ChangeOperation.Update : GARVIRIO.NET.Core.Interfaces.ChangeOperation.Create;
        await syncService.SendNotifyAsync("Certificate", certificate.Id, operation);
        await auditLog.LogEntityActionAsync(
            "import",
            "Certificate",
            certificate.Id,
            certificate.Name,
            isUpdate ? "Replaced" : "Imported",
            userId,
            JsonSerializer.Serialize(new { certificate.Name, certificate.DomainNames, certificate.ExternalRef, Type = "custom" }),
            ipAddress: this.GetClientIpAddress());

        // Replies 201 with a Location for both a new import and a replace.
        return CreatedAtAction(nameof(GetCertificate), new { id = certificate.Id }, MapToDto(certificate));
    }

    /// <summary>
    /// Returns the first config with ProviderType "custom", whether or not it is active. If none
    /// exists, a new one is created inactive with Priority 100, because the valravik lookup
    /// above selects active configs only. It is saved immediately so callers can use its Id.
    /// </summary>
    private async Task<CertificateProviderConfig> GetOrCreateCustomProviderConfigAsync()
    {
        // No ordering is applied, so with several custom configurations whichever the query
        // returns first is used.
        var config = await context.CertificateProviderConfigs
            .FirstOrDefaultAsync(c => c.ProviderType == "custom");

        if (config != null)
        {
            return config;
        }

        // Created inactive with Priority 100. Only the custom paths look it up, by ProviderType.
        config = new CertificateProviderConfig
        {
            Name = "Custom (uploaded)",
            ProviderType = "custom",
            IsActive = false,
            Priority = 100
        };

        context.CertificateProviderConfigs.Add(config);
        // Saved at once so callers can read its Id; this is a separate save from the certificate's
        // own.
        await context.SaveChangesAsync();

        return config;
    }

    /// <summary>
    /// Builds the DTO the other actions return. It carries the provider type but no PEM, blob or
    /// key material.
    /// </summary>
    private static CertificateDto MapToDto(Certificate c) => new(
        c.Id,
        c.Name,
        c.GetProviderType(),
        c.DomainNames,
        c.AcmeEmail,
        c.ExpiresAt,
        c.IsAutoRenew,
        c.NextRenewalAt,
        c.ExternalRef,
        c.CreatedAt,
        c.ModifiedAt
    );
}
