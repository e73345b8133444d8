/*
 * Keeps DNS records at an external provider in step with proxy hosts, and manages the stored
 * provider configurations that drive those records. Proxy host create, update and delete events,
 * plus manual syncs, resolve the one active and enabled configuration and look up the matching
 * IDnsProvider implementation by its type string. Each domain is then sent to that provider, and a
 * local DnsRecord row per host, config, hostname and record type records what was pushed. Every
 * public and private method opens its own DI scope and ApplicationDbContext, so entities returned
 * from one call are not tracked by any context used in a later call. The provider registry is
 * filled once in the constructor and only read afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Infrastructure.Services.DnsProviders;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Implements IDnsIntegrationService; a long-lived instance can use scoped database access because
/// each call creates and disposes its own scope.
/// </summary>
public class DnsIntegrationService : IDnsIntegrationService
{
    /// <summary>
    /// Used instead of an injected DbContext so each operation gets a fresh, short-lived
    /// ApplicationDbContext that is disposed at the end of the method.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<DnsIntegrationService> logger;
    private readonly IAuditLogService auditLog;
    /// <summary>
    /// Provider implementations keyed by their ProviderType string, compared case-insensitively, so
    /// a stored type of "technitium" or "Technitium" resolves the same entry.
    /// </summary>
    private readonly Dictionary<string, IDnsProvider> providers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each injected IDnsProvider must be added to the providers map here; a config whose
    /// ProviderType has no entry makes event handlers fail with "Unknown provider type".
    /// </summary>
    public DnsIntegrationService(
        IServiceScopeFactory scopeFactory,
        ILogger<DnsIntegrationService> logger,
        IAuditLogService auditLog,
        TechnitiumDnsProvider technitiumProvider)
    {
        this.scopeFactory = scopeFactory;
        this.logger = logger;
        this.auditLog = auditLog;

        // Register available providers
        providers[technitiumProvider.ProviderType] = technitiumProvider;
    }

    #region Integration Status

    /// <summary>
    /// GetActiveProviderAsync already filters on IsEnabled, so this is true exactly when an active,
    /// enabled configuration row exists.
    /// </summary>
    public async Task<bool> IsEnabledAsync()
    {
        var config = await GetActiveProviderAsync();
        return config != null && config.IsEnabled;
    }

    /// <summary>
    /// Returns the first row that is both active and enabled, with no ordering; the activate and
    /// create paths clear IsActive on other rows so normally at most one matches, and an active but
    /// disabled config yields null.
    /// </summary>
    public async Task<DnsProviderConfig?> GetActiveProviderAsync()
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        return await dbContext.DnsProviderConfigs
            .FirstOrDefaultAsync(p => p.IsActive && p.IsEnabled);
    }

    #endregion

    #region Proxy Host Events

    /// <summary>
    /// Pushes one record per listed domain through the active provider; Success stays true even
    /// when some or all domains fail, and the caller must read RecordsFailed and Warnings to see
    /// partial failure.
    /// </summary>
    public async Task<DnsIntegrationResult> OnProxyHostCreatedAsync(ProxyHost proxyHost)
    {
        // Checked before any database access, so hosts that opt out cost no query.
        if (!proxyHost.AutoManageDns)
        {
            return DnsIntegrationResult.Skipped("Auto-manage DNS is disabled for this proxy host");
        }

        // Only the active provider is used; records tracked under other configs are not touched
        // here.
        var activeProvider = await GetActiveProviderAsync();
        if (activeProvider == null)
        {
            logger.LogDebug("No active DNS provider configured, skipping DNS creation for proxy host {Id}", proxyHost.Id);
            return DnsIntegrationResult.Skipped("No active DNS provider configured");
        }

        var provider = GetProvider(activeProvider.ProviderType);
        if (provider == null)
        {
            return DnsIntegrationResult.Fail($"Unknown provider type: {activeProvider.ProviderType}");
        }

        var result = new DnsIntegrationResult { Success = true };

        // Domains are processed one at a time; a failure on one does not stop the rest, and
        // CreateDnsRecordAsync catches its own exceptions so this loop never throws from provider
        // errors.
        foreach (var domain in proxyHost.DomainNames)
        {
            var recordResult = await CreateDnsRecordAsync(proxyHost, activeProvider, provider, domain);
            if (recordResult.Success)
            {
                result.RecordsCreated++;
            }
            else
            {
                result.RecordsFailed++;
                result.Warnings.Add($"Failed to create DNS record for {domain}: {recordResult.Message}");
            }
        }

        result.Message = $"Created {result.RecordsCreated} DNS records, {result.RecordsFailed} failed";

        // The first domain serves as the display name in the audit entry; with an empty
        // DomainNames list it is null and the message reads "Created 0 DNS records, 0 failed".
        await auditLog.LogEntityActionAsync("DnsIntegration", "ProxyHost", proxyHost.Id, 
            proxyHost.DomainNames.FirstOrDefault(), "DnsRecordsCreated", details: result.Message);

        return result;
    }

    /// <summary>
    /// Diffs the new domain list against previousDomains and deletes, creates or refreshes records
    /// so the provider matches the host's current domains.
    /// </summary>
    public async Task<DnsIntegrationResult> OnProxyHostUpdatedAsync(ProxyHost proxyHost, string[] previousDomains)
    {
        // When a host turns off auto-management, any rows still tracked for it are removed at the
        // provider through the delete path, and the delete counts are returned instead of a
        // Skipped result.
        if (!proxyHost.AutoManageDns)
        {
            // If auto-manage was disabled, we should delete existing records
            var existingRecords = await GetManagedRecordsAsync(proxyHost.Id);
            if (existingRecords.Any())
            {
                return await OnProxyHostDeletedAsync(proxyHost.Id);
            }
            return DnsIntegrationResult.Skipped("Auto-manage DNS is disabled for this proxy host");
        }

        var activeProvider = await GetActiveProviderAsync();
        if (activeProvider == null)
        {
            return DnsIntegrationResult.Skipped("No active DNS provider configured");
        }

        var provider = GetProvider(activeProvider.ProviderType);
        if (provider == null)
        {
            return DnsIntegrationResult.Fail($"Unknown provider type: {activeProvider.ProviderType}");
        }

        var result = new DnsIntegrationResult { Success = true };

        // Calculate domain changes
        var currentDomains = proxyHost.DomainNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var oldDomains = previousDomains.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Example: previous {a.com, b.com} and current {B.com, c.com} give add [c.com], remove
        // [a.com], and unchanged [B.com], which is handled later with the current list's spelling.
        var domainsToAdd = currentDomains.Except(oldDomains).ToList();
        var domainsToRemove = oldDomains.Except(currentDomains).ToList();

        // Remove old domains
        foreach (var domain in domainsToRemove)
        {
            // DeleteDnsRecordAsync returns Ok even when a provider delete fails and the row is
            // only marked Failed, so such domains still count toward RecordsDeleted; only a thrown
            // exception lands in the failure branch.
            var deleteResult = await DeleteDnsRecordAsync(proxyHost.Id, domain);
            if (deleteResult.Success)
            {
                result.RecordsDeleted++;
            }
            else
            {
                result.RecordsFailed++;
                result.Warnings.Add($"Failed to delete DNS record for {domain}: {deleteResult.Message}");
            }
        }

        // Add new domains
        foreach (var domain in domainsToAdd)
        {
            var createResult = await CreateDnsRecordAsync(proxyHost, activeProvider, provider, domain);
            if (createResult.Success)
            {
                result.RecordsCreated++;
            }
            else
            {
                result.RecordsFailed++;
                result.Warnings.Add($"Failed to create DNS record for {domain}: {createResult.Message}");
            }
        }

        // Update unchanged domains (in case IP changed)
        var unchangedDomains = currentDomains.Intersect(oldDomains).ToList();
        foreach (var domain in unchangedDomains)
        {
            var updateResult = await UpdateDnsRecordAsync(proxyHost, activeProvider, provider, domain);
            if (updateResult.Success)
            {
                result.RecordsUpdated++;
            }
            else
            {
                result.RecordsFailed++;
                result.Warnings.Add($"Failed to update DNS record for {domain}: {updateResult.Message}");
            }
        }

        result.Message = $"Updated DNS records: {result.RecordsCreated} created, {result.RecordsUpdated} updated, {result.RecordsDeleted} deleted, {result.RecordsFailed} failed";

        await auditLog.LogEntityActionAsync("DnsIntegration", "ProxyHost", proxyHost.Id,
            proxyHost.DomainNames.FirstOrDefault(), "DnsRecordsUpdated", details: result.Message);

        return result;
    }

    /// <summary>
    /// Deletes every tracked record for the host, each through the provider config it was created
    /// with, whether or not that config is currently active.
    /// </summary>
    public async Task<DnsIntegrationResult> OnProxyHostDeletedAsync(int proxyHostId)
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // The Include is required because the loop reads DnsProviderConfig.ProviderType and passes
        // the config to the provider.
        var records = await dbContext.DnsRecords
            .Where(r => r.ProxyHostId == proxyHostId)
            .Include(r => r.DnsProviderConfig)
            .ToListAsync();

        if (!records.Any())
        {
            return DnsIntegrationResult.Skipped("No DNS records to delete");
        }

        var result = new DnsIntegrationResult { Success = true };

        foreach (var record in records)
        {
            // A record whose config type has no registered provider is counted as failed and left
            // in the table untouched.
            var provider = GetProvider(record.DnsProviderConfig.ProviderType);
            if (provider == null)
            {
                result.RecordsFailed++;
                result.Warnings.Add($"Unknown provider for record {record.Hostname}");
                continue;
            }

            var deleteResult = await provider.DeleteRecordAsync(
                record.DnsProviderConfig, 
                record.Hostname, 
                record.RecordType);

            if (deleteResult.Success)
            {
                dbContext.DnsRecords.Remove(record);
                result.RecordsDeleted++;
            }
            else
            {
                record.SyncStatus = "Failed";
                record.LastError = deleteResult.ErrorMessage;
                result.RecordsFailed++;
                result.Warnings.Add($"Failed to delete {record.RecordType} record for {record.Hostname}: {deleteResult.ErrorMessage}");
            }
        }

        // One save commits all removals and status changes together after the provider calls; if
        // it throws, none of the local changes are stored although remote deletes may already have
        // happened.
        await dbContext.SaveChangesAsync();

        result.Message = $"Deleted {result.RecordsDeleted} DNS records, {result.RecordsFailed} failed";

        // No display name is passed, so the audit entry for this action uses the named action and
        // details arguments only.
        await auditLog.LogEntityActionAsync("DnsIntegration", "ProxyHost", proxyHostId,
            action: "DnsRecordsDeleted", details: result.Message);

        return result;
    }

    #endregion

    #region Provider Management

    /// <summary>
    /// Returns every stored configuration, including disabled and inactive ones, sorted by Name.
    /// </summary>
    public async Task<IEnumerable<DnsProviderConfig>> GetProvidersAsync()
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        return await dbContext.DnsProviderConfigs
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public async Task<DnsProviderConfig?> GetProviderByIdAsync(int id)
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        return await dbContext.DnsProviderConfigs.FindAsync(id);
    }

    /// <summary>
    /// Saves a new configuration; when it arrives marked active, every other active row is cleared
    /// in the same SaveChanges, so EF commits the deactivations and the insert together.
    /// </summary>
    public async Task<DnsProviderConfig> CreateProviderAsync(DnsProviderConfig config)
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // If this is the first/active provider, deactivate others
        if (config.IsActive)
        {
            var existingActive = await dbContext.DnsProviderConfigs
                .Where(p => p.IsActive)
                .ToListAsync();
            foreach (var existing in existingActive)
            {
                existing.IsActive = false;
            }
        }

        dbContext.DnsProviderConfigs.Add(config);
        // After this save EF has filled in config.Id, which the audit entry below depends on.
        await dbContext.SaveChangesAsync();

        await auditLog.LogEntityActionAsync("DnsIntegration", "DnsProviderConfig", config.Id, config.Name, "Created");
        logger.LogInformation("Created DNS provider configuration: {Name} ({Type})", config.Name, config.ProviderType);

        return config;
    }

    /// <summary>
    /// Copies the editable fields from a detached config onto the stored row and throws
    /// InvalidOperationException when its Id does not exist.
    /// </summary>
    public async Task<DnsProviderConfig> UpdateProviderAsync(DnsProviderConfig config)
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var existing = await dbContext.DnsProviderConfigs.FindAsync(config.Id);
        if (existing == null)
        {
            throw new InvalidOperationException($"DNS provider configuration {config.Id} not found");
        }

        // If activating this provider, deactivate others
        if (config.IsActive && !existing.IsActive)
        {
            var otherActive = await dbContext.DnsProviderConfigs
                .Where(p => p.IsActive && p.Id != config.Id)
                .ToListAsync();
            foreach (var other in otherActive)
            {
                other.IsActive = false;
            }
        }

        // LastTestedAt, LastTestSuccess and LastTestError are not among the copied fields, so an
        // update keeps the stored test results.
        existing.Name = config.Name;
        existing.ProviderType = config.ProviderType;
        existing.IsEnabled = config.IsEnabled;
        existing.IsActive = config.IsActive;
        existing.ApiBaseUrl = config.ApiBaseUrl;
        existing.ApiToken = config.ApiToken;
        existing.DefaultZone = config.DefaultZone;
        existing.DefaultTtl = config.DefaultTtl;
        existing.TargetIpAddress = config.TargetIpAddress;
        existing.TargetIpv6Address = config.TargetIpv6Address;
        existing.UseCname = config.UseCname;
        existing.DefaultCnameTarget = config.DefaultCnameTarget;
        existing.CreateAaaaRecords = config.CreateAaaaRecords;
        existing.Description = config.Description;

        await dbContext.SaveChangesAsync();

        await auditLog.LogEntityActionAsync("DnsIntegration", "DnsProviderConfig", config.Id, config.Name, "Updated");
        logger.LogInformation("Updated DNS provider configuration: {Name}", config.Name);

        // The returned entity belonged to the scope's context, which is disposed when this method
        // returns, so later changes to it are not saved unless it is passed back through this
        // method.
        return existing;
    }

    /// <summary>
    /// Returns false for an unknown id and throws InvalidOperationException while any DnsRecord
    /// still refers to the config, so records must be deleted first through the proxy host paths.
    /// </summary>
    public async Task<bool> DeleteProviderAsync(int id)
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var provider = await dbContext.DnsProviderConfigs.FindAsync(id);
        if (provider == null)
        {
            return false;
        }

        // Check if provider has records
        var hasRecords = await dbContext.DnsRecords.AnyAsync(r => r.DnsProviderConfigId == id);
        if (hasRecords)
        {
            throw new InvalidOperationException("Cannot delete provider with associated DNS records");
        }

        dbContext.DnsProviderConfigs.Remove(provider);
        await dbContext.SaveChangesAsync();

        await auditLog.LogEntityActionAsync("DnsIntegration", "DnsProviderConfig", id, provider.Name, "Deleted");
        logger.LogInformation("Deleted DNS provider configuration: {Name}", provider.Name);

        return true;
    }

    /// <summary>
    /// Makes the given config the only active one and returns false for an unknown id; IsEnabled is
    /// not checked, so activating a disabled config leaves GetActiveProviderAsync returning null.
    /// </summary>
    public async Task<bool> ActivateProviderAsync(int id)
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var provider = await dbContext.DnsProviderConfigs.FindAsync(id);
        if (provider == null)
        {
            return false;
        }

        // Deactivate all others
        var activeProviders = await dbContext.DnsProviderConfigs
            .Where(p => p.IsActive)
            .ToListAsync();
        foreach (var p in activeProviders)
        {
            p.IsActive = false;
        }

        provider.IsActive = true;
        await dbContext.SaveChangesAsync();

        await auditLog.LogEntityActionAsync("DnsIntegration", "DnsProviderConfig", id, provider.Name, "Activated");
        logger.LogInformation("Activated DNS provider: {Name}", provider.Name);

        return true;
    }

    /// <summary>
    /// Tests the values in the passed config, which may be unsaved edits, and then stores the
    /// outcome on the saved row with the same Id when one exists.
    /// </summary>
    public async Task<DnsOperationResult> TestProviderConnectionAsync(DnsProviderConfig config)
    {
        var provider = GetProvider(config.ProviderType);
        if (provider == null)
        {
            return DnsOperationResult.Fail($"Unknown provider type: {config.ProviderType}");
        }

        // The provider call runs before any scope is opened, and its result is returned unchanged
        // whether or not a stored row is found to update.
        var result = await provider.TestConnectionAsync(config);

        // Update last test result
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var existing = await dbContext.DnsProviderConfigs.FindAsync(config.Id);
        if (existing != null)
        {
            existing.LastTestedAt = DateTime.UtcNow;
            existing.LastTestSuccess = result.Success;
            existing.LastTestError = result.ErrorMessage;
            await dbContext.SaveChangesAsync();
        }

        return result;
    }

    #endregion

    #region Zone Operations

    /// <summary>
    /// A passed config is used as given, without the active or enabled checks, which allows listing
    /// zones for a config that is not active.
    /// </summary>
    public async Task<DnsOperationResult<IEnumerable<string>>> ListZonesAsync(DnsProviderConfig? config = null)
    {
        var activeProvider = config ?? await GetActiveProviderAsync();
        if (activeProvider == null)
        {
            return DnsOperationResult<IEnumerable<string>>.Fail("No active DNS provider configured");
        }

        var provider = GetProvider(activeProvider.ProviderType);
        if (provider == null)
        {
            return DnsOperationResult<IEnumerable<string>>.Fail($"Unknown provider type: {activeProvider.ProviderType}");
        }

        return await provider.ListZonesAsync(activeProvider);
    }

    /// <summary>
    /// A null proxyHostId returns every tracked record across all hosts, with ProxyHost and
    /// DnsProviderConfig loaded, ordered by Hostname.
    /// </summary>
    public async Task<IEnumerable<DnsRecord>> GetManagedRecordsAsync(int? proxyHostId = null)
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var query = dbContext.DnsRecords
            .Include(r => r.ProxyHost)
            .Include(r => r.DnsProviderConfig)
            .AsQueryable();

        if (proxyHostId.HasValue)
        {
            query = query.Where(r => r.ProxyHostId == proxyHostId.Value);
        }

        return await query.OrderBy(r => r.Hostname).ToListAsync();
    }

    /// <summary>
    /// Re-pushes every current domain of a stored host through the create path, which overwrites
    /// existing provider records and replaces their tracking rows.
    /// </summary>
    public async Task<DnsIntegrationResult> SyncProxyHostRecordsAsync(int proxyHostId)
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // The Include of DnsRecords loads the host's tracked rows with it, but the create path
        // below does not read them.
        var proxyHost = await dbContext.ProxyHosts
            .Include(p => p.DnsRecords)
            .FirstOrDefaultAsync(p => p.Id == proxyHostId);

        if (proxyHost == null)
        {
            return DnsIntegrationResult.Fail("Proxy host not found");
        }

        if (!proxyHost.AutoManageDns)
        {
            return DnsIntegrationResult.Skipped("Auto-manage DNS is disabled for this proxy host");
        }

        // Force full sync by recreating all records
        return await OnProxyHostCreatedAsync(proxyHost);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Returns null instead of throwing for an unregistered type, so each caller turns a missing
    /// entry into its own failure result or warning.
    /// </summary>
    private IDnsProvider? GetProvider(string providerType)
    {
        return providers.TryGetValue(providerType, out var provider) ? provider : null;
    }

    /// <summary>
    /// Writes one domain to the provider and replaces its tracking row or rows; returns Fail on a
    /// provider error, missing targets or any exception, and Ok otherwise.
    /// </summary>
    private async Task<DnsIntegrationResult> CreateDnsRecordAsync(
        ProxyHost proxyHost, 
        DnsProviderConfig providerConfig, 
        IDnsProvider provider, 
        string domain)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            DnsOperationResult result;
            string recordType;
            string recordValue;

            // Determine whether to use CNAME or A record
            if (providerConfig.UseCname && !string.IsNullOrEmpty(providerConfig.DefaultCnameTarget))
            {
                recordType = "CNAME";
                recordValue = providerConfig.DefaultCnameTarget;
                result = await provider.CreateOrUpdateCNameRecordAsync(
                    providerConfig,
                    domain,
                    providerConfig.DefaultCnameTarget,
                    providerConfig.DefaultTtl);
            }
            else if (!string.IsNullOrEmpty(providerConfig.TargetIpAddress))
            {
                recordType = "A";
                recordValue = providerConfig.TargetIpAddress;
                result = await provider.CreateOrUpdateARecordAsync(
                    providerConfig,
                    domain,
                    providerConfig.TargetIpAddress,
                    providerConfig.DefaultTtl);

                // Also create AAAA record if configured and IPv6 address available
                if (result.Success && providerConfig.CreateAaaaRecords && !string.IsNullOrEmpty(providerConfig.TargetIpv6Address))
                {
                    var aaaaResult = await provider.CreateOrUpdateAAAARecordAsync(
                        providerConfig,
                        domain,
                        providerConfig.TargetIpv6Address,
                        providerConfig.DefaultTtl);

                    if (aaaaResult.Success)
                    {
                        var aaaaRecord = new DnsRecord
                        {
                            ProxyHostId = proxyHost.Id,
                            DnsProviderConfigId = providerConfig.Id,
                            Hostname = domain,
                            Zone = providerConfig.DefaultZone,
                            RecordType = "AAAA",
                            RecordValue = providerConfig.TargetIpv6Address,
                            Ttl = providerConfig.DefaultTtl,
                            SyncStatus = "Synced",
                            LastSyncedAt = DateTime.UtcNow
                        };
                        // Deleting any earlier AAAA row with the same host, config and hostname
                        // before adding keeps a single tracked row per combination; both changes
                        // wait for the SaveChanges below.
                        dbContext.DnsRecords.RemoveRange(await dbContext.DnsRecords
                            .Where(r => r.ProxyHostId == proxyHost.Id && r.DnsProviderConfigId == providerConfig.Id
                                && r.Hostname == domain && r.RecordType == "AAAA")
                            .ToListAsync());
                        dbContext.DnsRecords.Add(aaaaRecord);
                    }
                }
            }
            else
            {
                return DnsIntegrationResult.Fail("No target IP address or CNAME target configured");
            }

            // When the main record fails nothing is saved, and the earlier rows for this domain
            // stay as they were.
            if (!result.Success)
            {
                return DnsIntegrationResult.Fail(result.ErrorMessage ?? "Unknown error");
            }

            // Track the created record
            var dnsRecord = new DnsRecord
            {
                ProxyHostId = proxyHost.Id,
                DnsProviderConfigId = providerConfig.Id,
                Hostname = domain,
                Zone = providerConfig.DefaultZone,
                RecordType = recordType,
                RecordValue = recordValue,
                Ttl = providerConfig.DefaultTtl,
                SyncStatus = "Synced",
                LastSyncedAt = DateTime.UtcNow
            };
            // The same replace step for the main record type, so repeated syncs refresh
            // LastSyncedAt and values instead of piling up duplicate rows.
            dbContext.DnsRecords.RemoveRange(await dbContext.DnsRecords
                .Where(r => r.ProxyHostId == proxyHost.Id && r.DnsProviderConfigId == providerConfig.Id
                    && r.Hostname == domain && r.RecordType == recordType)
                .ToListAsync());
            dbContext.DnsRecords.Add(dnsRecord);

            // Saves the AAAA and main row changes together in one call.
            await dbContext.SaveChangesAsync();

            logger.LogInformation("Created DNS {Type} record: {Domain} -> {Value}", recordType, domain, recordValue);
            return DnsIntegrationResult.Ok($"Created {recordType} record for {domain}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to create DNS record for {Domain}", domain);
            return DnsIntegrationResult.Fail(ex.Message);
        }
    }

    private async Task<DnsIntegrationResult> UpdateDnsRecordAsync(
        ProxyHost proxyHost, 
        DnsProviderConfig providerConfig, 
        IDnsProvider provider, 
        string domain)
    {
        // Same path as create: the provider calls are create-or-update, so the remote record takes
        // the current config values, and the domain's tracking row for this config is replaced.
        return await CreateDnsRecordAsync(proxyHost, providerConfig, provider, domain);
    }

    /// <summary>
    /// Removes a domain's records at whichever providers created them, using only the tracked rows;
    /// nothing is sent to the provider for records that were never tracked.
    /// </summary>
    private async Task<DnsIntegrationResult> DeleteDnsRecordAsync(
        int proxyHostId,
        string domain)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Find the local record
            var localRecords = await dbContext.DnsRecords
                .Where(r => r.ProxyHostId == proxyHostId && r.Hostname == domain)
                .Include(r => r.DnsProviderConfig)
                .ToListAsync();

            // Every local row for this host and hostname is deleted through the provider config it
            // was created with; with no tracked row for the domain no provider call is made and Ok
            // is still returned.
            foreach (var record in localRecords)
            {
                var recordProvider = GetProvider(record.DnsProviderConfig.ProviderType);
                if (recordProvider == null)
                {
                    record.SyncStatus = "Failed";
                    record.LastError = $"Unknown provider type: {record.DnsProviderConfig.ProviderType}";
                    continue;
                }

                var result = await recordProvider.DeleteRecordAsync(record.DnsProviderConfig, domain, record.RecordType);
                if (result.Success)
                {
                    dbContext.DnsRecords.Remove(record);
                }
                else
                {
                    record.SyncStatus = "Failed";
                    record.LastError = result.ErrorMessage;
                }
            }

            // Commits removals and Failed markings together; the Ok result that follows does not
            // report whether any single delete failed.
            await dbContext.SaveChangesAsync();

            logger.LogInformation("Deleted DNS records for {Domain}", domain);
            return DnsIntegrationResult.Ok($"Deleted DNS records for {domain}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to delete DNS record for {Domain}", domain);
            return DnsIntegrationResult.Fail(ex.Message);
        }
    }

    #endregion
}
