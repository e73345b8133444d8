namespace GARVIRIO.NET.Core.Entities;

/// <summary>
/// What a certificate provider needs to issue a certificate.
/// </summary>
public class CertificateRequestData
{
    public string[] Domains { get; set; } = Array.Empty<string>();
    public CertificateProviderConfig? Config { get; set; }
    public string? ApiBaseUrl { get; set; }
    public string? ApiKey { get; set; }

    /// <summary>
    /// The certificate's ProviderMetadata.
    /// </summary>
    public string? Metadata { get; set; }
    public string? AcmeEmail { get; set; }
    public bool UseStaging { get; set; }
}

/// <summary>
/// Outcome of a certificate request or renewal.
/// </summary>
public class CertificateRequestResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? CertificatePem { get; set; }
    public string? PrivateKeyPem { get; set; }
    public string? IntermediatePem { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? ProviderOrderId { get; set; }
    public string? ProviderAccountId { get; set; }

    public static CertificateRequestResult Failed(string errorMessage) =>
        new() { Success = false, ErrorMessage = errorMessage };

    /// <summary>
    /// ACME form: the order id is the order location, the account id the account location.
    /// </summary>
    public static CertificateRequestResult Successful(string certPem, string keyPem, string? issuerChainPem, DateTime? expiryDate, string? externalId, string? providerMetadata) =>
        new()
        {
            Success = true,
            CertificatePem = certPem,
            PrivateKeyPem = keyPem,
            IntermediatePem = issuerChainPem,
            ExpiresAt = expiryDate,
            ProviderOrderId = externalId,
            ProviderAccountId = providerMetadata
        };

    /// <summary>
    /// CA form (ValraVik), with a known expiry.
    /// </summary>
    public static CertificateRequestResult Successful(string certificatePem, string privateKeyPem, string? caChainPem, DateTime expiryDate, string? externalCertificateId, string? providerMetadata) =>
        Successful(certificatePem, privateKeyPem, caChainPem, (DateTime?)expiryDate, externalCertificateId, providerMetadata);
}

/// <summary>
/// Outcome of a provider connection test.
/// </summary>
public class TestConnectionResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime TestedAt { get; set; } = DateTime.UtcNow;

    public static TestConnectionResult Successful(string message) => new() { Success = true, Message = message };

    public static TestConnectionResult Failed(string errorMessage) => new() { Success = false, ErrorMessage = errorMessage };
}
