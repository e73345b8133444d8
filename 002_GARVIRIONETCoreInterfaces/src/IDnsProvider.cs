using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Interface for DNS providers that can manage DNS records programmatically.
/// Providers include: Cloudflare, RFC2136 (BIND/PowerDNS), Route53, etc.
/// </summary>
public interface IDnsProvider
{
    /// <summary>
    /// Provider type identifier (e.g., "cloudflare", "rfc2136", "route53")
    /// </summary>
    string ProviderType { get; }
    
    /// <summary>
    /// Display name for the provider
    /// </summary>
    string DisplayName { get; }
    
    /// <summary>
    /// Test connectivity to the DNS provider
    /// </summary>
    Task<DnsOperationResult> TestConnectionAsync(DnsProviderConfig config);
    
    /// <summary>
    /// List available zones managed by this provider
    /// </summary>
    Task<DnsOperationResult<IEnumerable<string>>> ListZonesAsync(DnsProviderConfig config);
    
    /// <summary>
    /// List records in a specific zone
    /// </summary>
    Task<DnsOperationResult<IEnumerable<DnsRecordInfo>>> ListRecordsAsync(DnsProviderConfig config, string zone);
    
    /// <summary>
    /// Create or update an A record (IPv4)
    /// </summary>
    Task<DnsOperationResult> CreateOrUpdateARecordAsync(
        DnsProviderConfig config,
        string hostname,
        string ipAddress,
        int ttl);
    
    /// <summary>
    /// Create or update an AAAA record (IPv6)
    /// </summary>
    Task<DnsOperationResult> CreateOrUpdateAAAARecordAsync(
        DnsProviderConfig config,
        string hostname,
        string ipv6Address,
        int ttl);
    
    /// <summary>
    /// Create or update a CNAME record
    /// </summary>
    Task<DnsOperationResult> CreateOrUpdateCNameRecordAsync(
        DnsProviderConfig config,
        string hostname,
        string target,
        int ttl);
    
    /// <summary>
    /// Delete a DNS record
    /// </summary>
    Task<DnsOperationResult> DeleteRecordAsync(
        DnsProviderConfig config,
        string hostname,
        string recordType);
}
