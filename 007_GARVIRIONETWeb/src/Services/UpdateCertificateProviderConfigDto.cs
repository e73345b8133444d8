/*
 * Update payload for a certificate provider configuration. Name defaults to empty, the flags to
 * false, and ApiKey, ApiBaseUrl, AcmeEmail and CustomConfig may stay null.
 */
namespace GARVIRIO.NET.Web.Services
{
    public class UpdateCertificateProviderConfigDto
    {
        public string Name { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public int Priority { get; set; }
        public string? ApiBaseUrl { get; set; }
        public string? ApiKey { get; set; }
        public bool AutoInstallRootCa { get; set; }
        public bool UseStaging { get; set; }
        public string? AcmeEmail { get; set; }
        public string? CustomConfig { get; set; }
    }
}
