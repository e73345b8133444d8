/*
 * Contract for one certificate source. It names itself, lists its domain patterns, tests a
 * connection against saved settings, and requests, renews or revokes certificates.
 */
using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

public interface ICertificateProvider
{
    string ProviderType { get; }
    string DisplayName { get; }
    string[] SupportedDomainPatterns { get; }
    Task<TestConnectionResult> TestConnectionAsync(CertificateProviderConfig config);
    Task<CertificateRequestResult> RequestCertificateAsync(CertificateRequestData request);
    /// <summary>
    /// Renewal takes an existing Certificate, not new request data.
    /// </summary>
    Task<CertificateRequestResult> RenewCertificateAsync(Certificate certificate);
    Task<bool> RevokeCertificateAsync(Certificate certificate);
    bool IsDomainSupported(string domain);
}
