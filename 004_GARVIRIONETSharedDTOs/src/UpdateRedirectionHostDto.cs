/*
 * Holds the fields for updating a redirection host: the domain and scheme members must be given,
 * while every nullable member may be null.
 */
namespace GARVIRIO.NET.Shared.DTOs
{
    public record UpdateRedirectionHostDto(
        string[] DomainNames,
        string ForwardScheme,
        string ForwardDomainName,
        int? ForwardHttpCode,
        bool? PreservePath,
        bool? BlockExploits,
        string? AdvancedConfig,
        bool? Enabled,
        int? CertificateId,
        bool? SslForced);
}
