/*
 * Carries certificate provider settings between the web client and its API. The full form adds the
 * test outcome, the success and failure counters and their timestamps. The create form holds only
 * the settings a caller supplies, and unless they are set otherwise it starts active, at priority
 * 1, with root CA auto-install on.
 */
namespace GARVIRIO.NET.Web.Services;

public class CertificateProviderConfigDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ProviderType { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int Priority { get; set; }
    public string? ApiBaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? CaCertificatePem { get; set; }
    public string? CaFingerprint { get; set; }
    public bool AutoInstallRootCa { get; set; }
    public bool UseStaging { get; set; }
    public string? AcmeEmail { get; set; }
    public string? CustomConfig { get; set; }
    public DateTime? LastTestedAt { get; set; }
    public bool? LastTestSuccess { get; set; }
    public string? LastTestError { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public DateTime? LastSuccessAt { get; set; }
    public DateTime? LastFailureAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
}

/// <summary>
/// Has no Id, CA certificate, fingerprint, test or counter fields, so a caller cannot set any of
/// these through this form.
/// </summary>
public class CreateCertificateProviderConfigDto
{
    public string Name { get; set; } = string.Empty;
    public string ProviderType { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public int Priority { get; set; } = 1;
    public string? ApiBaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public bool AutoInstallRootCa { get; set; } = true;
    public bool UseStaging { get; set; }
    public string? AcmeEmail { get; set; }
    public string? CustomConfig { get; set; }
}
