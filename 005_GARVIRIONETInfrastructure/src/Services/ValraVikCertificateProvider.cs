/*
 * Requests, renews and checks certificates against a certificate authority reached over HTTP. Each
 * operation builds a client from the named factory client, setting the config's base URL, a
 * User-Agent header and, when a key is stored, a decrypted API key header. Issuance checks every
 * domain against fixed name patterns, gets a root CA PEM from the config or downloads it and
 * writes it back onto the passed config object, accepts only one domain, posts it and parses the
 * JSON reply holding certificate and private key PEMs. Renewal rebuilds a request from a stored
 * certificate and reuses issuance; revocation returns false.
 */
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Certificate provider for ValraVik CA integration
/// </summary>
public class ValraVikCertificateProvider : ICertificateProvider
{
    private readonly ILogger<ValraVikCertificateProvider> logger;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IEncryptionService encryptionService;

    public string ProviderType => "valravik";
    public string DisplayName => "ValraVik Certificate Authority";
    /// <summary>
    /// A new array is built on every read; the wildcard entries match subdomains only, which is why
    /// the bare names are listed as well.
    /// </summary>
    public string[] SupportedDomainPatterns => new[]
    {
        "*.quatadex",
        "*.quatadex.local",
        "quatadex",
        "quatadex.local"
    };

    public ValraVikCertificateProvider(
        ILogger<ValraVikCertificateProvider> logger,
        IHttpClientFactory httpClientFactory,
        IEncryptionService encryptionService)
    {
        this.logger = logger;
        this.httpClientFactory = httpClientFactory;
        this.encryptionService = encryptionService;
    }

    /// <summary>
    /// Succeeds only when the root endpoint answers with success, the body parses as a certificate
    /// and that certificate passes the CA check; any exception, including a parse failure, becomes
    /// a failed result carrying its message.
    /// </summary>
    public async Task<TestConnectionResult> TestConnectionAsync(CertificateProviderConfig config)
    {
        try
        {
            logger.LogInformation("Testing connection to ValraVik CA at {BaseUrl}", config.ApiBaseUrl);

            var client = await CreateAuthenticatedClientAsync(config);

            // Test connection by requesting the root CA certificate
            var response = await client.GetAsync("/api/ca/root");

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                return TestConnectionResult.Failed($"Failed to connect: {response.StatusCode} - {errorContent}");
            }

            var rootCertPem = await response.Content.ReadAsStringAsync();

            // Validate that we got a certificate
            var rootCert = new X509Certificate2(Encoding.UTF8.GetBytes(rootCertPem));

            if (!IsCACertificate(rootCert))
            {
                return TestConnectionResult.Failed("Downloaded certificate is not a valid CA certificate");
            }

            logger.LogInformation("Successfully connected to ValraVik CA");
            return TestConnectionResult.Successful("Connection successful - CA certificate validated");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to connect to ValraVik CA");
            return TestConnectionResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Checks run in order: every domain against the patterns, config present, root PEM available,
    /// then exactly one domain. An empty domain list passes the pattern check, since All is true on
    /// no items, and then ends in the catch when indexing the first domain.
    /// </summary>
    public async Task<CertificateRequestResult> RequestCertificateAsync(CertificateRequestData request)
    {
        try
        {
            logger.LogInformation("Requesting certificate from ValraVik CA for domains: {Domains}",
                string.Join(", ", request.Domains));

            // Validate domains
            if (!request.Domains.All(IsDomainSupported))
            {
                return CertificateRequestResult.Failed("ValraVik CA only supports .quatadex domains");
            }

            var config = request.Config;
            if (config is null)
            {
                return CertificateRequestResult.Failed("Provider configuration is required");
            }

            // The client can only be built after the null check, because building it reads the
            // config's URL and key.
            var client = await CreateAuthenticatedClientAsync(config);

            // Ensure we have the root CA certificate
            var rootCertPem = await EnsureRootCertificateAsync(client, config);

            // Request certificate from CA
            if (request.Domains.Skip(1).Any())
            {
                return CertificateRequestResult.Failed("ValraVik CA issues certificates for a single domain only");
            }

            var mainDomain = request.Domains[0];
            // The payload carries a single domain; requests with more names are refused above.
            var requestPayload = new
            {
                domain = mainDomain
            };

            // The body is JSON with one property, "domain".
            var response = await client.PostAsJsonAsync("/api/ca/issue", requestPayload);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                logger.LogError("Certificate request failed: {Error}", errorContent);
                return CertificateRequestResult.Failed($"Certificate request failed: {errorContent}");
            }

            // The JSON helpers use web defaults, so property names match without regard to case; a
            // body of JSON null gives null here.
            var certificateResponse = await response.Content.ReadFromJsonAsync<ValraVikCertificateResponse>();

            if (certificateResponse is null)
            {
                return CertificateRequestResult.Failed("Invalid response from CA");
            }

            // Validate the certificate
            var certificate = new X509Certificate2(Encoding.UTF8.GetBytes(certificateResponse.Certificate));

            // The expiry comes from the parsed certificate, not from the reply; if the PEM does
            // not parse, the catch returns a failure.
            logger.LogInformation("Successfully obtained certificate from ValraVik CA, expires: {ExpiryDate}",
                certificate.NotAfter);

            // The external id is a new GUID made locally on each call, the chain is only the root
            // PEM, and the metadata is a fixed string.
            return CertificateRequestResult.Successful(
                certificatePem: certificateResponse.Certificate,
                privateKeyPem: certificateResponse.PrivateKey,
                caChainPem: rootCertPem,
                expiryDate: certificate.NotAfter,
                externalCertificateId: Guid.NewGuid().ToString(),
                providerMetadata: "valravik"
            );
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to request certificate from ValraVik CA");
            return CertificateRequestResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Issues a fresh certificate for the stored domains and config; the Metadata set here is not
    /// read by the issuance code. Exceptions while building the request are not caught here.
    /// </summary>
    public async Task<CertificateRequestResult> RenewCertificateAsync(Certificate certificate)
    {
        logger.LogInformation("Renewing certificate {CertificateId} with ValraVik CA", certificate.Id);

        // Renewal is the same as requesting a new certificate
        var request = new CertificateRequestData
        {
            Domains = certificate.DomainNames,
            Config = certificate.CertificateProviderConfig,
            Metadata = certificate.ProviderMetadata
        };

        return await RequestCertificateAsync(request);
    }

    /// <summary>
    /// No request is sent; callers always get false.
    /// </summary>
    public async Task<bool> RevokeCertificateAsync(Certificate certificate)
    {
        logger.LogInformation("Certificate revocation not supported by ValraVik CA");

        // ValraVik CA doesn't currently support certificate revocation
        await Task.CompletedTask;
        return false;
    }

    /// <summary>
    /// True when any pattern matches, e.g. "api.quatadex.local" matches "*.quatadex.local", while
    /// "quatadex.local.net" matches none.
    /// </summary>
    public bool IsDomainSupported(string domain)
    {
        return SupportedDomainPatterns.Any(pattern => IsDomainMatch(domain, pattern));
    }

    private async Task<HttpClient> CreateAuthenticatedClientAsync(CertificateProviderConfig config)
    {
        var client = httpClientFactory.CreateClient("valravik-ca");

        // Configure base URL
        client.BaseAddress = new Uri(config.ApiBaseUrl ?? "https://localhost:5000");

        // Add authentication headers
        client.DefaultRequestHeaders.Add("User-Agent", "SolmeRex-GARVIRIO.NET/1.0");

        // Decrypt API key
        if (!string.IsNullOrEmpty(config.ApiKey))
        {
            // The config holds the key encrypted; it is decrypted on every client creation and
            // sent as a default header.
            var decryptedApiKey = await encryptionService.DecryptAsync(config.ApiKey);
            client.DefaultRequestHeaders.Add("X-API-Key", decryptedApiKey);
        }

        return client;
    }

    /// <summary>
    /// A PEM already on the config is returned without a network call. Otherwise the download
    /// mutates the caller's config and bumps ModifiedAt; saving that change is left to whoever owns
    /// the config. Unlike the connection test, the downloaded PEM is not checked to be a
    /// certificate.
    /// </summary>
    private async Task<string> EnsureRootCertificateAsync(HttpClient client, CertificateProviderConfig config)
    {
        if (!string.IsNullOrEmpty(config.CaCertificatePem))
        {
            return config.CaCertificatePem;
        }

        logger.LogInformation("Downloading ValraVik root CA certificate");

        var response = await client.GetAsync("/api/ca/root");
        if (!response.IsSuccessStatusCode)
        {
            // Thrown to the caller, whose catch converts it into a failed result.
            throw new InvalidOperationException($"Failed to download root CA: {response.StatusCode}");
        }

        var rootCertPem = await response.Content.ReadAsStringAsync();

        // Store for future use
        config.CaCertificatePem = rootCertPem;
        config.ModifiedAt = DateTime.UtcNow;

        logger.LogInformation("Successfully downloaded ValraVik root CA certificate");

        return rootCertPem;
    }

    /// <summary>
    /// When Basic Constraints is present its CA flag decides alone: a certificate with CA=false but
    /// KeyCertSign usage returns false. Key usage is read only when Basic Constraints is absent,
    /// and any exception yields false.
    /// </summary>
    private static bool IsCACertificate(X509Certificate2 certificate)
    {
        try
        {
            // Check if certificate has Basic Constraints extension indicating it's a CA
            var basicConstraints = certificate.Extensions["2.5.29.19"] as X509BasicConstraintsExtension;
            if (basicConstraints != null)
            {
                return basicConstraints.CertificateAuthority;
            }

            // Fallback: check key usage
            var keyUsage = certificate.Extensions["2.5.29.15"] as X509KeyUsageExtension;
            if (keyUsage != null)
            {
                return (keyUsage.KeyUsages & X509KeyUsageFlags.KeyCertSign) != 0;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// "*.quatadex" matches by the suffix ".quatadex", dot included. So "a.b.quatadex"
    /// matches, but "xquatadex" and bare "quatadex" do not; the bare name needs its own exact
    /// pattern. Comparisons ignore case.
    /// </summary>
    private static bool IsDomainMatch(string domain, string pattern)
    {
        // A lone "*" accepts every domain; no entry in the current pattern list uses it.
        if (pattern == "*")
        {
            return true;
        }

        if (pattern.StartsWith("*."))
        {
            // Substring(1) drops only the "*", keeping the leading dot in the suffix.
            return domain.EndsWith(pattern.Substring(1), StringComparison.OrdinalIgnoreCase);
        }

        return domain.Equals(pattern, StringComparison.OrdinalIgnoreCase);
    }
}

// Response models for ValraVik CA API
internal class ValraVikCertificateResponse
{
    /// <summary>
    /// A reply without this property leaves it empty, and issuance then fails when parsing it as a
    /// certificate.
    /// </summary>
    public string Certificate { get; set; } = string.Empty;
    public string PrivateKey { get; set; } = string.Empty;
}
