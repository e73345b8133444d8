namespace GARVIRIO.NET.Core.Entities;

/// <summary>
/// A TLS certificate: issued by a provider (Let's Encrypt, ValraVik) or imported ("custom").
/// </summary>
public class Certificate : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string[] DomainNames { get; set; } = Array.Empty<string>();
    public string? AcmeEmail { get; set; }
    public bool IsAutoRenew { get; set; }
    public string? ExternalRef { get; set; }
    public int UserId { get; set; }

    public int? CertificateProviderConfigId { get; set; }
    public CertificateProviderConfig? CertificateProviderConfig { get; set; }
    public string? ProviderMetadata { get; set; } = "{}";

    public string? CertificatePem { get; set; }
    public string? CertificateKeyPem { get; set; }
    public string? IntermediatePem { get; set; }
    public byte[]? CertificateBlob { get; set; }
    public byte[]? PrivateKeyBlob { get; set; }
    public byte[]? IntermediateChainBlob { get; set; }

    public DateTime? ExpiresAt { get; set; }
    public DateTime? NextRenewalAt { get; set; }
    public string? ChallengeType { get; set; }

    public string? OwnerNodeId { get; set; }
    public DateTime? LastSyncedAt { get; set; }

    public string? ValraVikOrderId { get; set; }
    public string? ValraVikAccountId { get; set; }
    public bool RequiresRootCaInstall { get; set; }
    public string? RootCaFingerprint { get; set; }
    public DateTime? RootCaInstalledAt { get; set; }

    public string? AcmeAccountKey { get; set; }
    public string? AcmeAccountUri { get; set; }

    public ICollection<ProxyHost> ProxyHosts { get; set; } = new List<ProxyHost>();

    /// <summary>
    /// The provider type ("letsencrypt", "valravik" or "custom"). Taken from the provider config when
    /// it is loaded; otherwise imported certificates are known by their metadata, ValraVik ones by
    /// their order or root CA tracking, and anything else is Let's Encrypt.
    /// </summary>
    public string GetProviderType()
    {
        if (!string.IsNullOrEmpty(this.CertificateProviderConfig?.ProviderType))
        {
            return this.CertificateProviderConfig.ProviderType;
        }

        if (this.ProviderMetadata?.Replace(" ", string.Empty).Contains("\"provider\":\"custom\"") == true)
        {
            return "custom";
        }

        if (!string.IsNullOrEmpty(this.ValraVikOrderId) || this.RequiresRootCaInstall)
        {
            return "valravik";
        }

        return "letsencrypt";
    }

    /// <summary>
    /// Records that the issuing root CA (with this thumbprint) is now in the system trust store.
    /// </summary>
    public void MarkRootCaInstalled(string thumbprint)
    {
        this.RootCaFingerprint = thumbprint;
        this.RootCaInstalledAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Settings of one certificate provider ("letsencrypt", "valravik" or "custom").
/// </summary>
public class CertificateProviderConfig : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string ProviderType { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public int Priority { get; set; } = 1;
    public string? ApiBaseUrl { get; set; }

    /// <summary>
    /// Stored encrypted with IEncryptionService.
    /// </summary>
    public string? ApiKey { get; set; }
    public string? CaCertificatePem { get; set; }
    public string? CaFingerprint { get; set; }
    public bool AutoInstallRootCa { get; set; } = true;
    public bool UseStaging { get; set; }
    public string? AcmeEmail { get; set; }
    public string? AcmeAccountKey { get; set; }
    public string? AcmeAccountUri { get; set; }
    public string? CustomConfig { get; set; }
    public DateTime? LastTestedAt { get; set; }
    public bool? LastTestSuccess { get; set; }
    public string? LastTestError { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public DateTime? LastSuccessAt { get; set; }
    public DateTime? LastFailureAt { get; set; }
}

/// <summary>
/// A CA whose client certificates proxy hosts can require (nginx ssl_client_certificate).
/// </summary>
public class ClientCaCertificate : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string CaCertificatePem { get; set; } = string.Empty;
    public string? Subject { get; set; }
    public string? Issuer { get; set; }
    public DateTime? NotBefore { get; set; }
    public DateTime? NotAfter { get; set; }
    public string? FingerprintSha256 { get; set; }
    public int UserId { get; set; }

    public ICollection<ProxyHost> ProxyHosts { get; set; } = new List<ProxyHost>();
}
