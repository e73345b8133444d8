using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Infrastructure.Services;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// API controller for managing certificate provider configurations
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class CertificateProviderConfigsController : ControllerBase
{
    private readonly ApplicationDbContext _context;
    private readonly CertificateProviderFactory _providerFactory;
    private readonly ILogger<CertificateProviderConfigsController> _logger;
    private readonly IEncryptionService _encryptionService;

    public CertificateProviderConfigsController(
        ApplicationDbContext context,
        CertificateProviderFactory providerFactory,
        ILogger<CertificateProviderConfigsController> logger,
        IEncryptionService encryptionService)
    {
        _context = context;
        _providerFactory = providerFactory;
        _logger = logger;
        _encryptionService = encryptionService;
    }

    /// <summary>
    /// Gets all certificate provider configurations
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<IEnumerable<CertificateProviderConfigDto>>> GetProviders()
    {
        // A lower Priority is listed first, and Name breaks ties so equal priorities keep a stable
        // order.
        var configs = await _context.CertificateProviderConfigs
            .OrderBy(c => c.Priority)
            .ThenBy(c => c.Name)
            .ToListAsync();

        return Ok(configs.Select(MapToDto).ToList());
    }

    /// <summary>
    /// Gets a specific certificate provider configuration by ID
    /// </summary>
    [HttpGet("{id}")]
    public async Task<ActionResult<CertificateProviderConfigDto>> GetProvider(int id)
    {
        var config = await _context.CertificateProviderConfigs.FindAsync(id);
        if (config == null)
        {
            return NotFound();
        }

        return Ok(MapToDto(config));
    }

    /// <summary>
    /// Creates a new certificate provider configuration
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<CertificateProviderConfigDto>> CreateProvider([FromBody] CreateCertificateProviderConfigDto dto)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // Validate provider type
        var providers = _providerFactory.GetAllProviders().ToList();
        // The type must match a registered provider's ProviderType exactly, using case-sensitive
        // string equality, or the request gets a 400 before anything is saved.
        if (!providers.Any(p => p.ProviderType == dto.ProviderType))
        {
            return BadRequest(new { error = $"Invalid provider type: {dto.ProviderType}" });
        }

        var config = new Core.Entities.CertificateProviderConfig
        {
            Name = dto.Name,
            ProviderType = dto.ProviderType,
            IsActive = dto.IsActive,
            Priority = dto.Priority,
            ApiBaseUrl = dto.ApiBaseUrl,
            ApiKey = await EncryptApiKeyAsync(dto.ApiKey),
            AutoInstallRootCa = dto.AutoInstallRootCa,
            UseStaging = dto.UseStaging,
            AcmeEmail = dto.AcmeEmail,
            CustomConfig = dto.CustomConfig,
            CreatedAt = DateTime.UtcNow,
            ModifiedAt = DateTime.UtcNow
        };

        _context.CertificateProviderConfigs.Add(config);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Created certificate provider config: {Name} ({ProviderType})", 
            config.Name, config.ProviderType);

        // config.Id is only filled in by SaveChangesAsync, so the Location header and the reply
        // must be built after the save.
        return CreatedAtAction(nameof(GetProvider), new { id = config.Id }, MapToDto(config));
    }

    /// <summary>
    /// Updates an existing certificate provider configuration
    /// </summary>
    [HttpPut("{id}")]
    public async Task<ActionResult<CertificateProviderConfigDto>> UpdateProvider(int id, [FromBody] UpdateCertificateProviderConfigDto dto)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var config = await _context.CertificateProviderConfigs.FindAsync(id);
        if (config == null)
        {
            return NotFound();
        }

        // ProviderType is not copied because the update DTO has no such field, so a configuration
        // keeps the kind it was created with and needs no new check against the factory.
        config.Name = dto.Name;
        config.IsActive = dto.IsActive;
        config.Priority = dto.Priority;
        config.ApiBaseUrl = dto.ApiBaseUrl;
        // A PUT with no ApiKey keeps the key on record (the providers page leaves the key blank
        // unless it is retyped); a key that is sent replaces it.
        config.ApiKey = await EncryptApiKeyAsync(dto.ApiKey) ?? config.ApiKey;
        config.AutoInstallRootCa = dto.AutoInstallRootCa;
        config.UseStaging = dto.UseStaging;
        config.AcmeEmail = dto.AcmeEmail;
        config.CustomConfig = dto.CustomConfig;
        config.ModifiedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        _logger.LogInformation("Updated certificate provider config: {Name} ({ProviderType})", 
            config.Name, config.ProviderType);

        return Ok(MapToDto(config));
    }

    /// <summary>
    /// Deletes a certificate provider configuration
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<ActionResult> DeleteProvider(int id)
    {
        var config = await _context.CertificateProviderConfigs.FindAsync(id);
        if (config == null)
        {
            return NotFound();
        }

        // Check if any certificates are using this provider
        var certificateCount = await _context.Certificates
            .CountAsync(c => c.CertificateProviderConfigId == id);

        // A configuration that any certificate still points to cannot be deleted, and the reply
        // reports how many certificates use it.
        if (certificateCount > 0)
        {
            return BadRequest(new { 
                error = $"Cannot delete provider configuration. {certificateCount} certificates are using it." 
            });
        }

        _context.CertificateProviderConfigs.Remove(config);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Deleted certificate provider config: {Name} ({ProviderType})", 
            config.Name, config.ProviderType);

        return NoContent();
    }

    /// <summary>
    /// Tests the connection to a provider
    /// </summary>
    [HttpPost("test")]
    public async Task<ActionResult<TestConnectionResultDto>> TestProvider([FromBody] TestProviderDto dto)
    {
        // A failure in the type lookup is caught here as well as a failure in the test, so both
        // become a 400 carrying the exception message.
        try
        {
            var provider = _providerFactory.GetProviderByType(dto.ProviderType);
            // This configuration is only handed to the provider and never added to the context, so
            // a test changes no stored row and none of the LastTest fields.
            var tempConfig = new Core.Entities.CertificateProviderConfig
            {
                Name = "Test Connection",
                ProviderType = dto.ProviderType,
                ApiBaseUrl = dto.ApiBaseUrl,
                // A saved configuration tested without a key (a row's Test on the providers page)
                // is tested with the key on record.
                ApiKey = await EncryptApiKeyAsync(dto.ApiKey)
                    ?? (dto.Id is int id ? (await _context.CertificateProviderConfigs.FindAsync(id))?.ApiKey : null),
                UseStaging = dto.UseStaging,
                AcmeEmail = dto.AcmeEmail
            };

            var result = await provider.TestConnectionAsync(tempConfig);

            return Ok(new TestConnectionResultDto
            {
                Success = result.Success,
                Message = result.Message,
                ErrorMessage = result.ErrorMessage,
                TestedAt = result.TestedAt
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error testing provider {ProviderType}", dto.ProviderType);
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Gets available provider types with their capabilities
    /// </summary>
    [HttpGet("available-types")]
    public ActionResult<IEnumerable<ProviderTypeDto>> GetAvailableProviderTypes()
    {
        var providers = _providerFactory.GetAllProviders();
        var result = providers.Select(p => new ProviderTypeDto
        {
            ProviderType = p.ProviderType,
            DisplayName = p.DisplayName,
            SupportedDomainPatterns = p.SupportedDomainPatterns
        }).ToList();

        return Ok(result);
    }

    /// <summary>
    /// Gets provider recommendations for specific domains
    /// </summary>
    [HttpPost("recommendations")]
    public ActionResult<IEnumerable<ProviderRecommendationDto>> GetRecommendations([FromBody] DomainRecommendationDto dto)
    {
        var recommendations = _providerFactory.GetRecommendedProviders(dto.Domains);
        // Item1 is the provider and Item2 says whether it supports the requested domains. An
        // omitted Domains list arrives as an empty array, not null.
        var result = recommendations.Select(p => new ProviderRecommendationDto
        {
            Provider = new ProviderTypeDto
            {
                ProviderType = p.Item1.ProviderType,
                DisplayName = p.Item1.DisplayName,
                SupportedDomainPatterns = p.Item1.SupportedDomainPatterns
            },
            SupportsDomains = p.Item2
        }).ToList();

        return Ok(result);
    }

    /// <summary>
    /// The providers read ApiKey as IEncryptionService ciphertext, so a key arriving in plain text is
    /// encrypted before it is stored or handed to a provider.
    /// </summary>
    private async Task<string?> EncryptApiKeyAsync(string? apiKey) =>
        apiKey == null ? null : await _encryptionService.EncryptAsync(apiKey);

    /// <summary>
    /// Every reply that carries a stored configuration is built here, so masking the key in this
    /// one place covers list, get, create and update alike.
    /// </summary>
    private static CertificateProviderConfigDto MapToDto(Core.Entities.CertificateProviderConfig config)
    {
        return new CertificateProviderConfigDto
        {
            Id = config.Id,
            Name = config.Name,
            ProviderType = config.ProviderType,
            IsActive = config.IsActive,
            Priority = config.Priority,
            ApiBaseUrl = config.ApiBaseUrl,
            ApiKey = !string.IsNullOrEmpty(config.ApiKey) ? "***ENCRYPTED***" : null, // Don't expose API key
            CaCertificatePem = config.CaCertificatePem,
            CaFingerprint = config.CaFingerprint,
            AutoInstallRootCa = config.AutoInstallRootCa,
            UseStaging = config.UseStaging,
            AcmeEmail = config.AcmeEmail,
            CustomConfig = config.CustomConfig,
            LastTestedAt = config.LastTestedAt,
            LastTestSuccess = config.LastTestSuccess,
            LastTestError = config.LastTestError,
            SuccessCount = config.SuccessCount,
            FailureCount = config.FailureCount,
            LastSuccessAt = config.LastSuccessAt,
            LastFailureAt = config.LastFailureAt,
            CreatedAt = config.CreatedAt,
            ModifiedAt = config.ModifiedAt
        };
    }
}

/// <summary>
/// DTO for certificate provider configuration
/// </summary>
public class CertificateProviderConfigDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ProviderType { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int Priority { get; set; }
    public string? ApiBaseUrl { get; set; }
    /// <summary>
    /// In replies built by MapToDto this holds only the mask placeholder or null.
    /// </summary>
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
/// DTO for creating certificate provider configuration
/// </summary>
public class CreateCertificateProviderConfigDto
{
    public string Name { get; set; } = string.Empty;
    public string ProviderType { get; set; } = string.Empty;
    /// <summary>
    /// When a create request leaves these fields out, the configuration is active, has priority 1
    /// and installs the root CA.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int Priority { get; set; } = 1;
    public string? ApiBaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public bool AutoInstallRootCa { get; set; } = true;
    public bool UseStaging { get; set; }
    public string? AcmeEmail { get; set; }
    public string? CustomConfig { get; set; }
}

/// <summary>
/// DTO for updating certificate provider configuration
/// </summary>
public class UpdateCertificateProviderConfigDto
{
    /// <summary>
    /// These have no create-style defaults, so a PUT that omits a field sets it to false, 0 or null
    /// rather than keeping the stored value; only an omitted ApiKey keeps the stored key.
    /// </summary>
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

/// <summary>
/// DTO for testing provider connection
/// </summary>
public class TestProviderDto
{
    /// <summary>
    /// The saved configuration under test, if any; its stored key is used when ApiKey is null.
    /// </summary>
    public int? Id { get; set; }
    public string ProviderType { get; set; } = string.Empty;
    public string? ApiBaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public bool UseStaging { get; set; }
    public string? AcmeEmail { get; set; }
}

/// <summary>
/// DTO for test connection result
/// </summary>
public class TestConnectionResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// This time comes from the provider's result, not from the controller's clock.
    /// </summary>
    public DateTime TestedAt { get; set; }
}

/// <summary>
/// DTO for provider type information
/// </summary>
public class ProviderTypeDto
{
    public string ProviderType { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string[] SupportedDomainPatterns { get; set; } = Array.Empty<string>();
}

/// <summary>
/// DTO for domain recommendation request
/// </summary>
public class DomainRecommendationDto
{
    public string[] Domains { get; set; } = Array.Empty<string>();
}

/// <summary>
/// DTO for provider recommendation
/// </summary>
public class ProviderRecommendationDto
{
    public ProviderTypeDto Provider { get; set; } = new();
    public bool SupportsDomains { get; set; }
}
