/*
 * Picks which registered certificate provider should issue a given certificate. GetProviderAsync
 * tries three sources in order: an explicit preferred type, then the certificate's own provider
 * config, then a match on its domain names. The provider registered as "letsencrypt" is the
 * fallback at each stage. The providers are all injected together and never change, and every
 * lookup matches ProviderType by exact string equality. Further helpers look a provider up by
 * type, list all providers, and rank them by whether they support a domain set.
 */
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;

namespace GARVIRIO.NET.Infrastructure.Services;

public class CertificateProviderFactory
{
    private readonly IEnumerable<ICertificateProvider> providers;
    private readonly ILogger<CertificateProviderFactory> logger;

    public CertificateProviderFactory(
        IEnumerable<ICertificateProvider> providers,
        ILogger<CertificateProviderFactory> logger)
    {
        this.providers = providers;
        this.logger = logger;
    }

    public async Task<ICertificateProvider> GetProviderAsync(Certificate certificate, string? preferredProvider = null)
    {
        if (!string.IsNullOrEmpty(preferredProvider))
        {
            // FirstOrDefault means that when two providers share a type, the first one in
            // registration order wins.
            var provider = providers.FirstOrDefault(p => p.ProviderType == preferredProvider);
            if (provider == null)
            {
                throw new InvalidOperationException($"Provider '{preferredProvider}' not found");
            }
            return provider;
        }

        // An explicit preference is strict and throws when the type is unknown. A configured type
        // that is unknown only logs a warning and falls back.
        if (certificate.CertificateProviderConfig != null)
        {
            var provider = providers.FirstOrDefault(p => p.ProviderType == certificate.CertificateProviderConfig.ProviderType);
            if (provider == null)
            {
                logger.LogWarning("Provider '{ProviderType}' configured for certificate {CertificateId} not found, falling back to Let's Encrypt", 
                    certificate.CertificateProviderConfig.ProviderType, certificate.Id);
                return GetLetsEncryptProvider();
            }
            return provider;
        }

        // A null result here means the domains were mixed or included a private name, so the
        // certificate still gets Let's Encrypt below.
        var suitableProvider = await SelectProviderByDomainAsync(certificate.DomainNames);
        if (suitableProvider != null)
        {
            return suitableProvider;
        }

        logger.LogInformation("No suitable provider found for certificate {CertificateId}, using Let's Encrypt", certificate.Id);
        return GetLetsEncryptProvider();
    }

    public ICertificateProvider GetProviderByType(string providerType)
    {
        var provider = providers.FirstOrDefault(p => p.ProviderType == providerType);
        if (provider == null)
        {
            throw new InvalidOperationException($"Provider '{providerType}' not found");
        }
        return provider;
    }

    public IEnumerable<ICertificateProvider> GetAllProviders()
    {
        return providers;
    }

    private async Task<ICertificateProvider?> SelectProviderByDomainAsync(string[] domains)
    {
        // All() is true for an empty array, so an empty domain list selects valravik when it is
        // registered. Suffix matching is case-sensitive.
        if (domains.All(d => d.EndsWith(".quatadex") || d.EndsWith(".quatadex.local")))
        {
            var quataDexProvider = providers.FirstOrDefault(p => p.ProviderType == "valravik");
            if (quataDexProvider != null)
            {
                logger.LogDebug("Selected ValraVik provider for .quatadex domains: {Domains}", 
                    string.Join(", ", domains));
                return quataDexProvider;
            }
        }

        // Resolving this before the public-domain check means a missing "letsencrypt" registration
        // throws from First even for private domains.
        var letsEncryptProvider = GetLetsEncryptProvider();
        if (domains.All(d => IsPublicDomain(d)))
        {
            logger.LogDebug("Selected Let's Encrypt provider for public domains: {Domains}", 
                string.Join(", ", domains));
            return letsEncryptProvider;
        }

        // For example, ["a.quatadex", "example.com"] fails the first check and also fails this
        // one, because ".quatadex" is not public.
        return null;
    }

    private ICertificateProvider GetLetsEncryptProvider()
    {
        // This is a precondition: First throws InvalidOperationException if no "letsencrypt"
        // provider is registered.
        return providers.First(p => p.ProviderType == "letsencrypt");
    }

    /// <summary>
    /// Matching is a plain, case-sensitive suffix test with no dot boundary. "shop.example.com" is
    /// public, "host.lan" is private, and "myapp.dev" is private.
    /// </summary>
    private static bool IsPublicDomain(string domain)
    {
        var privateTlds = new[] { ".local", ".localhost", ".internal", ".private", ".corp", ".home", ".lan", ".test", ".dev", ".example", ".invalid" };
        return !privateTlds.Any(suffix => domain.EndsWith(suffix));
    }

    public static bool ProviderSupportsDomains(ICertificateProvider provider, string[] domains)
    {
        // An empty domain array counts as supported by every provider.
        return domains.All(domain => provider.IsDomainSupported(domain));
    }

    public List<(ICertificateProvider Provider, bool SupportsDomains)> GetRecommendedProviders(string[] domains)
    {
        // Supporting providers come first, then ties are sorted by DisplayName. Because OrderBy is
        // stable, equal names keep registration order.
        return providers
            .Select(provider => (provider, ProviderSupportsDomains(provider, domains)))
            .OrderByDescending(x => x.Item2)
            .ThenBy(x => x.Item1.DisplayName)
            .ToList();
    }
}
