namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Data Transfer Object for creating a new redirection host.
/// </summary>
/// <param name="DomainNames">An array of domain names that this redirection host handles.</param>
/// <param name="ForwardScheme">The scheme to forward to (e.g., "http" or "https").</param>
/// <param name="ForwardDomainName">The domain name to forward to.</param>
/// <param name="ForwardHttpCode">The HTTP status code to return for redirections.</param>
/// <param name="PreservePath">Whether to preserve the original request path.</param>
/// <param name="BlockExploits">Whether to block known exploit patterns.</param>
/// <param name="AdvancedConfig">Advanced Nginx configuration snippet.</param>
/// <param name="CertificateId">The ID of the SSL certificate to use.</param>
/// <param name="SslForced">Whether to force SSL/HTTPS redirects.</param>
public record CreateRedirectionHostDto(
    string[] DomainNames,
    string ForwardScheme,
    string ForwardDomainName,
    int ForwardHttpCode,
    bool PreservePath,
    bool BlockExploits,
    string? AdvancedConfig,
    int? CertificateId,
    bool SslForced
);
