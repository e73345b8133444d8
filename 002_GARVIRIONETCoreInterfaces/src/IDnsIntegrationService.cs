using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Main service for DNS integration - handles automatic DNS record management
/// when proxy hosts are created, updated, or deleted.
/// </summary>
public interface IDnsIntegrationService
{
    /// <summary>
    /// Check if DNS integration is enabled
    /// </summary>
    Task<bool> IsEnabledAsync();
    
    /// <summary>
    /// Get the currently active DNS provider configuration
    /// </summary>
    Task<DnsProviderConfig?> GetActiveProviderAsync();
    
    /// <summary>
    /// Handle proxy host creation - create DNS records for all domains
    /// </summary>
    Task<DnsIntegrationResult> OnProxyHostCreatedAsync(ProxyHost proxyHost);
    
    /// <summary>
    /// Handle proxy host update - sync DNS records for added/removed domains
    /// </summary>
    Task<DnsIntegrationResult> OnProxyHostUpdatedAsync(ProxyHost proxyHost, string[] previousDomains);
    
    /// <summary>
    /// Handle proxy host deletion - remove DNS records (if configured)
    /// </summary>
    Task<DnsIntegrationResult> OnProxyHostDeletedAsync(int proxyHostId);
    
    /// <summary>
    /// Get all DNS provider configurations
    /// </summary>
    Task<IEnumerable<DnsProviderConfig>> GetProvidersAsync();
    
    /// <summary>
    /// Get a specific DNS provider configuration
    /// </summary>
    Task<DnsProviderConfig?> GetProviderByIdAsync(int id);
    
    /// <summary>
    /// Create a new DNS provider configuration
    /// </summary>
    Task<DnsProviderConfig> CreateProviderAsync(DnsProviderConfig config);
    
    /// <summary>
    /// Update a DNS provider configuration
    /// </summary>
    Task<DnsProviderConfig> UpdateProviderAsync(DnsProviderConfig config);
    
    /// <summary>
    /// Delete a DNS provider configuration
    /// </summary>
    Task<bool> DeleteProviderAsync(int id);
    
    /// <summary>
    /// Activate a DNS provider (deactivates all others)
    /// </summary>
    Task<bool> ActivateProviderAsync(int id);
    
    /// <summary>
    /// Test connection to a DNS provider
    /// </summary>
    Task<DnsOperationResult> TestProviderConnectionAsync(DnsProviderConfig config);
    
    /// <summary>
    /// List available zones from the given DNS provider settings, or from the active provider
    /// </summary>
    Task<DnsOperationResult<IEnumerable<string>>> ListZonesAsync(DnsProviderConfig? config = null);
    
    /// <summary>
    /// Get DNS records managed by this tool
    /// </summary>
    Task<IEnumerable<DnsRecord>> GetManagedRecordsAsync(int? proxyHostId = null);
    
    /// <summary>
    /// Manually sync DNS records for a proxy host
    /// </summary>
    Task<DnsIntegrationResult> SyncProxyHostRecordsAsync(int proxyHostId);
}
