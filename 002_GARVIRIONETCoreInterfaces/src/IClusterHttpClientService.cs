using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// HTTP client service for cluster-wide API requests
/// </summary>
public interface IClusterHttpClientService
{
    /// <summary>
    /// Forward certificate request to the cluster primary node
    /// </summary>
    /// <param name="targetNodeId">Target node identifier (e.g., "garvirio-alpha")</param>
    /// <param name="certificateName">Friendly name for the certificate</param>
    /// <param name="domainNames">List of domain names for the certificate</param>
    /// <param name="acmeEmail">Email for ACME certificate registration</param>
    /// <param name="isAutoRenew">Whether certificate auto-renewal is enabled</param>
    /// <param name="userId">User ID making the request</param>
    /// <param name="externalRef">External reference for LetsEncrypt.DnsUpdater integration</param>
    /// <returns>The requested certificate</returns>
    Task<Certificate> ForwardCertificateRequestAsync(string targetNodeId, string certificateName, string[] domainNames, string acmeEmail, bool isAutoRenew, int userId, string? externalRef = null);
}
