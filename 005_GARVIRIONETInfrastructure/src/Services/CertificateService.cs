using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Requests and renews certificates through the provider factory, stamps this node as owner and
/// broadcasts the result to peers. The certificate entity itself is only saved by
/// CheckAndRenewCertificatesAsync and SyncCertificateFromPeerAsync; other callers must save it.
/// </summary>
public class CertificateService : ICertificateService
{
    private readonly ApplicationDbContext context;
    private readonly ILogger<CertificateService> logger;
    private readonly SignalRPeerManager peerManager;
    private readonly CertificateProviderFactory providerFactory;
    private readonly INginxConfigService nginxConfig;
    private readonly string certPath;
    private readonly string instanceId;

    public CertificateService(
        ApplicationDbContext context,
        IConfiguration configuration,
        ILogger<CertificateService> logger,
        IConfigurationSyncService syncService,
        SignalRPeerManager peerManager,
        CertificateProviderFactory providerFactory,
        INginxConfigService nginxConfig)
    {
        this.context = context;
        this.logger = logger;
        this.peerManager = peerManager;
        this.providerFactory = providerFactory;
        this.nginxConfig = nginxConfig;
        certPath = configuration["Nginx:CertPath"] ?? "/etc/letsencrypt/live";
        // Falls back from INSTANCE_ID to the machine name. A GUID is used only when both are null,
        // and it differs on every start, so OwnerNodeId would change across restarts.
        instanceId = Environment.GetEnvironmentVariable("INSTANCE_ID") ?? Environment.MachineName ?? Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Request a certificate using the specified provider (or infer from configuration)
    /// </summary>
    public async Task<Core.Entities.Certificate> RequestCertificateAsync(GARVIRIO.NET.Core.Entities.Certificate certificate, string? preferredProvider = null)
    {
        // Every failure, including the result check below, leaves as
        // InvalidOperationException("Failed to request certificate") with the cause as the inner
        // exception.
        try
        {
            logger.LogInformation("Requesting certificate for domains: {Domains}", string.Join(", ", certificate.DomainNames));

            // Get the provider
            var provider = await providerFactory.GetProviderAsync(certificate, preferredProvider);
            logger.LogInformation("Using provider: {ProviderType}", provider.ProviderType);

            // Prepare request data
            var requestData = new CertificateRequestData
            {
                Domains = certificate.DomainNames,
                Config = certificate.CertificateProviderConfig,
                Metadata = certificate.ProviderMetadata,
                AcmeEmail = certificate.AcmeEmail,
                UseStaging = certificate.CertificateProviderConfig?.UseStaging ?? false
            };

            // Capture the ACME account credentials up front. The provider may
            // assign AcmeAccountKey / AcmeAccountUri onto this same
            // CertificateProviderConfig instance, and those changes are persisted
            // explicitly below so later requests reuse the account instead of
            // registering a new one each time (which eventually trips the
            // production rate limit of 10 account registrations per IP per 3 hours).
            var providerConfig = certificate.CertificateProviderConfig;
            // These values are compared after the provider call to detect credentials it assigned
            // in place on this config instance.
            var accountKeyBefore = providerConfig?.AcmeAccountKey;
            var accountUriBefore = providerConfig?.AcmeAccountUri;

            var result = await provider.RequestCertificateAsync(requestData);

            // Persist any ACME account credentials the provider just created so
            // future requests for this config reuse them instead of registering a
            // new account (which trips Let's Encrypt's per-IP account rate limit).
            await PersistAcmeAccountAsync(providerConfig, accountKeyBefore, accountUriBefore);

            // Credentials are persisted before this check, so an account registered during a
            // failed order is still kept for reuse.
            if (!result.Success)
            {
                throw new InvalidOperationException($"Certificate request failed: {result.ErrorMessage}");
            }

            // Update certificate with result
            certificate.CertificatePem = result.CertificatePem;
            certificate.CertificateKeyPem = result.PrivateKeyPem;
            certificate.IntermediatePem = result.IntermediatePem;
            certificate.ExpiresAt = result.ExpiresAt;
            // Renewal falls due 30 days before expiry. A certificate expiring 90 days after issue
            // becomes due on day 60. A null expiry leaves NextRenewalAt null, and
            // CheckAndRenewCertificatesAsync never selects it.
            certificate.NextRenewalAt = result.ExpiresAt?.AddDays(-30);
            certificate.OwnerNodeId = instanceId;
            certificate.LastSyncedAt = DateTime.UtcNow;
            // A null PEM is stored as an empty byte array, not null. SaveCertificateFilesAsync
            // later treats the empty PEM as missing.
            certificate.CertificateBlob = Encoding.UTF8.GetBytes(certificate.CertificatePem ?? string.Empty);
            certificate.PrivateKeyBlob = Encoding.UTF8.GetBytes(certificate.CertificateKeyPem ?? string.Empty);
            certificate.IntermediateChainBlob = Encoding.UTF8.GetBytes(certificate.IntermediatePem ?? string.Empty);

            // Handle ValraVik-specific tracking
            if (provider.ProviderType == "valravik")
            {
                // Only valravik records order and account ids and flags a root CA install.
                // Other provider types keep whatever ChallengeType they already had.
                certificate.ValraVikOrderId = result.ProviderOrderId;
                certificate.ValraVikAccountId = result.ProviderAccountId;
                certificate.ChallengeType = "none";
                certificate.RequiresRootCaInstall = true;
            }
            else if (provider.ProviderType == "letsencrypt")
            {
                certificate.ChallengeType = "http-01";
            }

            // Install root CA if needed
            if (provider.ProviderType == "valravik" && certificate.RequiresRootCaInstall && certificate.RootCaInstalledAt == null
                && certificate.CertificateProviderConfig?.AutoInstallRootCa == true)
            {
                // Runs only when the provider's AutoInstallRootCa is set, and only until
                // RootCaInstalledAt is set. Failures are logged inside and never stop the request,
                // so a later request tries again.
                await HandleRootCaInstallationAsync(certificate);
            }

            logger.LogInformation(
                "Successfully obtained certificate from {ProviderType}. Expires: {ExpiryDate}",
                provider.ProviderType,
                certificate.ExpiresAt);

            // Broadcast to peers for cross-node cert sharing
            await BroadcastCertificateToPeersAsync(certificate);

            return certificate;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to request certificate");
            throw new InvalidOperationException("Failed to request certificate", ex);
        }
    }

    /// <summary>
    /// Request Let's Encrypt certificate (backward compatibility)
    /// </summary>
    public async Task<Core.Entities.Certificate> RequestLetsEncryptCertificateAsync(GARVIRIO.NET.Core.Entities.Certificate certificate)
    {
        // Forces the letsencrypt provider whatever the certificate's configuration would infer.
        return await RequestCertificateAsync(certificate, "letsencrypt");
    }

    /// <summary>
    /// Make sure the certificate has a usable provider configuration to replay
    /// on renewal. When missing, attach the active default config so the renewal
    /// reuses the same stored account credentials instead of registering a new
    /// ACME account.
    /// </summary>
    private async Task EnsureProviderConfigAsync(Certificate certificate)
    {
        // An attached configuration is never replaced, even if a different default is active.
        if (certificate.CertificateProviderConfig != null)
        {
            return;
        }

        var defaultConfig = await CertificateProviderConfigSelector.SelectDefaultAsync(
            context,
            certificate.GetProviderType());

        if (defaultConfig == null)
        {
            logger.LogWarning(
                "Certificate {CertificateId} has no provider configuration and no active default was found for provider {ProviderType}; this renewal will register a new ACME account that cannot be reused",
                certificate.Id,
                certificate.GetProviderType());
            return;
        }

        // Both the navigation and the foreign key are set, so a later save links the certificate
        // to this config.
        certificate.CertificateProviderConfig = defaultConfig;
        certificate.CertificateProviderConfigId = defaultConfig.Id;

        logger.LogInformation(
            "Adopted default provider configuration {ConfigId} for certificate {CertificateId}, which had none",
            defaultConfig.Id,
            certificate.Id);
    }

    /// <summary>
    /// Persist ACME account credentials that a provider just created or
    /// reloaded for a managed provider configuration, so later requests and
    /// renewals reuse the same account instead of registering a new one.
    /// Only writes when the credentials actually changed, and only marks the
    /// account key and URI as modified.
    /// </summary>
    private async Task PersistAcmeAccountAsync(
        CertificateProviderConfig? config,
        string? accountKeyBefore,
        string? accountUriBefore)
    {
        // A config with Id 0 is treated as not yet stored, so there is no row to update.
        if (config == null || config.Id == 0)
        {
            return;
        }

        // Nothing is written when the provider left both values unchanged.
        if (config.AcmeAccountKey == accountKeyBefore && config.AcmeAccountUri == accountUriBefore)
        {
            return;
        }

        try
        {
            var entry = context.Entry(config);
            // Attaching marks the entity Unchanged. Only the two account columns are then flagged,
            // so other columns of a detached config are not overwritten.
            if (entry.State == EntityState.Detached)
            {
                context.CertificateProviderConfigs.Attach(config);
                entry = context.Entry(config);
            }

            entry.Property(c => c.AcmeAccountKey).IsModified = true;
            entry.Property(c => c.AcmeAccountUri).IsModified = true;
            // Saves every pending change tracked by the shared context, not only these two
            // columns.
            await context.SaveChangesAsync();

            logger.LogInformation(
                "Persisted ACME account {AccountUri} on certificate provider config {ConfigId} for reuse",
                config.AcmeAccountUri ?? "(uri unknown)",
                config.Id);
        }
        catch (Exception ex)
        {
            // Swallowed so a persistence failure never fails the certificate request or renewal
            // that triggered it.
            logger.LogError(
                ex,
                "Failed to persist ACME account for certificate provider config {ConfigId}; subsequent requests will register a new Let's Encrypt account and may hit the 10 registrations per IP per 3 hours rate limit",
                config.Id);
        }
    }

    /// <summary>
    /// Handle root CA certificate installation for ValraVik.
    /// </summary>
    private async Task HandleRootCaInstallationAsync(GARVIRIO.NET.Core.Entities.Certificate certificate)
    {
        try
        {
            // Without a config or its CA PEM, RootCaInstalledAt stays null.
            if (certificate.CertificateProviderConfig?.CaCertificatePem == null)
            {
                logger.LogWarning("Root CA certificate not available for installation");
                return;
            }

            // Parse the root CA certificate
            var caCertBytes = System.Text.Encoding.UTF8.GetBytes(certificate.CertificateProviderConfig.CaCertificatePem);
            var rootCert = new X509Certificate2(caCertBytes);

            logger.LogInformation("Installing ValraVik root CA certificate in system trust store");

            var success = await RootCertificateInstaller.InstallAsync(rootCert, false);

            if (success)
            {
                // A null thumbprint is recorded as an empty string.
                certificate.MarkRootCaInstalled(rootCert.Thumbprint ?? string.Empty);
                logger.LogInformation("Root CA certificate installed successfully");
            }
            else
            {
                logger.LogWarning("Failed to install root CA certificate");
            }
        }
        catch (Exception ex)
        {
            // Logged only; the request continues without the root CA installed.
            logger.LogError(ex, "Error installing root CA certificate");
        }
    }

    /// <summary>
    /// Renew an existing certificate
    /// </summary>
    public async Task<Core.Entities.Certificate> RenewCertificateAsync(GARVIRIO.NET.Core.Entities.Certificate certificate)
    {
        logger.LogInformation("Renewing certificate {CertificateId} with provider {ProviderType}", certificate.Id, certificate.GetProviderType());

        var provider = await providerFactory.GetProviderAsync(certificate);

        // Make sure renewal has a provider configuration attached. If the
        // certificate has none, try to attach the active default config for its
        // provider type so the existing ACME account can be reused instead of
        // registering a brand new one.
        await EnsureProviderConfigAsync(certificate);

        // Snapshot the ACME account credentials from the same config instance
        // the provider may update in place.
        var providerConfig = certificate.CertificateProviderConfig;
        var accountKeyBefore = providerConfig?.AcmeAccountKey;
        var accountUriBefore = providerConfig?.AcmeAccountUri;

        // Unlike RequestCertificateAsync, this method has no catch, so provider exceptions and the
        // failure below propagate unwrapped.
        var result = await provider.RenewCertificateAsync(certificate);

        // Persist any newly (re)loaded ACME account credentials so subsequent
        // renewals reuse the same account.
        await PersistAcmeAccountAsync(providerConfig, accountKeyBefore, accountUriBefore);

        if (!result.Success)
        {
            throw new InvalidOperationException($"Certificate renewal failed: {result.ErrorMessage}");
        }

        // Update certificate
        certificate.CertificatePem = result.CertificatePem;
        certificate.CertificateKeyPem = result.PrivateKeyPem;
        certificate.IntermediatePem = result.IntermediatePem;
        certificate.ExpiresAt = result.ExpiresAt;
        // Same 30-day renewal rule as a new request.
        certificate.NextRenewalAt = result.ExpiresAt?.AddDays(-30);
        certificate.OwnerNodeId = instanceId;
        certificate.LastSyncedAt = DateTime.UtcNow;
        certificate.CertificateBlob = Encoding.UTF8.GetBytes(certificate.CertificatePem ?? string.Empty);
        certificate.PrivateKeyBlob = Encoding.UTF8.GetBytes(certificate.CertificateKeyPem ?? string.Empty);
        certificate.IntermediateChainBlob = Encoding.UTF8.GetBytes(certificate.IntermediatePem ?? string.Empty);

        logger.LogInformation("Successfully renewed certificate {CertificateId}", certificate.Id);

        // Broadcast to peers for cross-node cert sharing
        await BroadcastCertificateToPeersAsync(certificate);

        return certificate;
    }

    /// <summary>
    /// Check and renew certificates that are due for renewal
    /// </summary>
    public async Task CheckAndRenewCertificatesAsync()
    {
        // The config is included so EnsureProviderConfigAsync sees an existing one instead of
        // adopting the default.
        var certificates = await context.Certificates
            .Include(c => c.CertificateProviderConfig)
            .Where(c => c.IsAutoRenew && c.NextRenewalAt.HasValue && c.NextRenewalAt.Value <= DateTime.UtcNow)
            .ToListAsync();

        foreach (var certificate in certificates)
        {
            try
            {
                logger.LogInformation("Auto-renewing certificate {CertificateId}", certificate.Id);
                // A failed renewal keeps its old NextRenewalAt, so it is selected again on the
                // next run.
                await RenewCertificateAsync(certificate);
                // Saving per certificate means one failure cannot discard renewals already
                // completed in this loop.
                await context.SaveChangesAsync();
                // As a certificate update does: nginx reads the renewed files only after a reload.
                await SaveCertificateFilesAsync(certificate);
                await nginxConfig.TestNginxConfigAsync();
                await nginxConfig.ReloadNginxAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to auto-renew certificate {CertificateId}", certificate.Id);
            }
        }
    }

    public async Task SaveCertificateFilesAsync(GARVIRIO.NET.Core.Entities.Certificate certificate)
    {
        // Create directory for certificate
        var certDir = Path.Combine(certPath, $"garvirio-{certificate.Id}");
        Directory.CreateDirectory(certDir);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(certDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // PEM fields are restored from the blobs only when empty, so entities loaded with just the
        // blobs still produce files.
        if (string.IsNullOrEmpty(certificate.CertificatePem) && certificate.CertificateBlob != null)
        {
            certificate.CertificatePem = Encoding.UTF8.GetString(certificate.CertificateBlob);
        }

        if (string.IsNullOrEmpty(certificate.CertificateKeyPem) && certificate.PrivateKeyBlob != null)
        {
            certificate.CertificateKeyPem = Encoding.UTF8.GetString(certificate.PrivateKeyBlob);
        }

        // fullchain.pem below is the certificate, a newline, then the intermediate. A null
        // intermediate leaves the certificate followed by a lone newline.
        if (string.IsNullOrEmpty(certificate.IntermediatePem) && certificate.IntermediateChainBlob != null)
        {
            certificate.IntermediatePem = Encoding.UTF8.GetString(certificate.IntermediateChainBlob);
        }

        // Save certificate files
        await File.WriteAllTextAsync(
            Path.Combine(certDir, "fullchain.pem"),
            certificate.CertificatePem + "\n" + certificate.IntermediatePem);

        await File.WriteAllTextAsync(
            Path.Combine(certDir, "privkey.pem"),
            certificate.CertificateKeyPem);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(Path.Combine(certDir, "privkey.pem"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        // Each write replaces any existing file of that name.
        await File.WriteAllTextAsync(
            Path.Combine(certDir, "cert.pem"),
            certificate.CertificatePem);

        await File.WriteAllTextAsync(
            Path.Combine(certDir, "chain.pem"),
            certificate.IntermediatePem);

        logger.LogInformation("Certificate files saved to {CertDir}", certDir);
    }

    public async Task DeleteCertificateFilesAsync(int certificateId)
    {
        var certDir = Path.Combine(certPath, $"garvirio-{certificateId}");

        // A missing directory is a no-op, and a failed delete is logged rather than thrown.
        if (Directory.Exists(certDir))
        {
            try
            {
                Directory.Delete(certDir, recursive: true);
                logger.LogInformation("Certificate files deleted from {CertDir}", certDir);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to delete certificate files from {CertDir}", certDir);
            }
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Serialize a certificate and broadcast it to all connected cluster peers.
    /// </summary>
    private async Task BroadcastCertificateToPeersAsync(Certificate certificate)
    {
        try
        {
            // Null properties are omitted. Navigation properties loaded at this point, such as
            // CertificateProviderConfig, are serialized too. IgnoreCycles writes null where a
            // reference would loop back.
            var json = System.Text.Json.JsonSerializer.Serialize(certificate, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                ReferenceHandler = ReferenceHandler.IgnoreCycles
            });
            var data = Encoding.UTF8.GetBytes(json);

            await peerManager.BroadcastCertificateSyncAsync(certificate.Id, data);
            logger.LogInformation("Broadcast certificate {CertId} to cluster peers ({Size} bytes)", certificate.Id, data.Length);
        }
        catch (Exception ex)
        {
            // Broadcast failure is non-fatal; the caller still gets the certificate.
            logger.LogWarning(ex, "Failed to broadcast certificate {CertId} to peers (non-fatal)", certificate.Id);
        }
    }

    /// <summary>
    /// Called when a certificate is received from a peer node.
    /// Stores the certificate and saves its files locally.
    /// </summary>
    public async Task SyncCertificateFromPeerAsync(Certificate certificate)
    {
        try
        {
            // Below, a non-null blob from the peer overwrites the matching PEM field. A null blob
            // leaves the PEM as received.
            logger.LogInformation("Syncing certificate {CertId} from peer node {Owner}", certificate.Id, certificate.OwnerNodeId);

            // Populate PEM fields from blobs
            if (certificate.CertificateBlob != null)
                certificate.CertificatePem = Encoding.UTF8.GetString(certificate.CertificateBlob);
            if (certificate.PrivateKeyBlob != null)
                certificate.CertificateKeyPem = Encoding.UTF8.GetString(certificate.PrivateKeyBlob);
            if (certificate.IntermediateChainBlob != null)
                certificate.IntermediatePem = Encoding.UTF8.GetString(certificate.IntermediateChainBlob);

            // Check if certificate already exists
            var existing = await context.Certificates.FindAsync(certificate.Id);
            // Matching is by Id alone. An existing row takes only the key material, expiry and
            // owner, and keeps its local renewal schedule and settings.
            if (existing != null)
            {
                // Update existing certificate
                existing.CertificatePem = certificate.CertificatePem;
                existing.CertificateKeyPem = certificate.CertificateKeyPem;
                existing.IntermediatePem = certificate.IntermediatePem;
                existing.CertificateBlob = certificate.CertificateBlob;
                existing.PrivateKeyBlob = certificate.PrivateKeyBlob;
                existing.IntermediateChainBlob = certificate.IntermediateChainBlob;
                existing.ExpiresAt = certificate.ExpiresAt;
                existing.LastSyncedAt = DateTime.UtcNow;
                existing.OwnerNodeId = certificate.OwnerNodeId;
            }
            else
            {
                // Add new certificate
                context.Certificates.Add(certificate);
            }

            // The database is saved before files are written. A file failure then throws although
            // the row is already updated.
            await context.SaveChangesAsync();

            // Save certificate files locally
            await SaveCertificateFilesAsync(certificate);

            logger.LogInformation("Successfully synced certificate {CertId}", certificate.Id);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to sync certificate {CertId} from peer", certificate.Id);
            // Rethrown so the caller learns the sync did not complete.
            throw new InvalidOperationException($"Failed to sync certificate {certificate.Id} from peer", ex);
        }
    }
}
