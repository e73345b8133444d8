/*
 * Contract for getting certificates from an optional preferred provider, checking and renewing
 * them, storing their files, and syncing them from a peer.
 */
using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

public interface ICertificateService
{
    Task<Certificate> RequestCertificateAsync(Certificate certificate, string? preferredProvider = null);
    Task<Certificate> RequestLetsEncryptCertificateAsync(Certificate certificate);
    Task<Certificate> RenewCertificateAsync(Certificate certificate);
    Task CheckAndRenewCertificatesAsync();
    Task SaveCertificateFilesAsync(Certificate certificate);
    /// <summary>
    /// Files are deleted by certificate id, not by the Certificate object.
    /// </summary>
    Task DeleteCertificateFilesAsync(int certificateId);
    Task SyncCertificateFromPeerAsync(Certificate certificate);
}
