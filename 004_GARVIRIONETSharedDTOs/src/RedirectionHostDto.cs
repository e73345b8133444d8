namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Represents a redirection host.
/// </summary>
/// <param name="Id">The unique identifier for the redirection host.</param>
/// <param name="DomainNames">An array of domain names that this redirection host handles.</param>
/// <param name="ForwardScheme">The scheme to forward to (e.g., "http" or "https").</param>
/// <param name="ForwardDomainName">The domain name to forward to.</param>
/// <param name="ForwardHttpCode">The HTTP status code to return for redirections.</param>
/// <param name="PreservePath">Whether to preserve the original request path.</param>
/// <param name="BlockExploits">Whether to block known exploit patterns.</param>
/// <param name="AdvancedConfig">Advanced Nginx configuration snippet.</param>
/// <param name="Enabled">Whether the redirection host is enabled.</param>
/// <param name="CertificateId">The ID of the SSL certificate to use.</param>
/// <param name="CertificateName">The name of the SSL certificate.</param>
/// <param name="SslForced">Whether to force SSL/HTTPS redirects.</param>
/// <param name="CreatedAt">The date and time when the redirection host was created.</param>
/// <param name="ModifiedAt">The date and time when the redirection host was last modified. Null if never modified.</param>
public record RedirectionHostDto(
    int Id,
    string[] DomainNames,
    string ForwardScheme,
    string ForwardDomainName,
    int ForwardHttpCode,
    bool PreservePath,
    bool BlockExploits,
    string AdvancedConfig,
    bool Enabled,
    int? CertificateId,
    string? CertificateName,
    bool SslForced,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);
