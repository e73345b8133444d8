/*
 * Admin-only HTTP endpoints under api/dns that turn each request into one or more calls on the
 * injected DNS integration service and shape the results into DTOs or anonymous JSON objects.
 * Provider entities are created, partly updated, deleted, activated and connection-tested here.
 * Connection tests and zone listings can also run against an unsaved type, URL and token. A status
 * endpoint tallies managed records by sync state, and further endpoints list those records or
 * start a manual sync for one proxy host. The controller keeps no state between requests beyond
 * the service and logger it is given.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GARVIRIO.NET.Api.Extensions;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// Controller for managing DNS provider integrations
/// </summary>
[Authorize(Roles = "admin")]
[ApiController]
[Route("api/dns")]
public class DnsProvidersController : ControllerBase
{
    /// <summary>
    /// Every endpoint delegates its storage and provider work to this service, so behaviour such as
    /// what counts as "active" or how a sync runs lives there, not in this controller.
    /// </summary>
    private readonly IDnsIntegrationService dnsIntegration;
    private readonly ILogger<DnsProvidersController> logger;

    public DnsProvidersController(
        IDnsIntegrationService dnsIntegration,
        IAuditLogService auditLog,
        ILogger<DnsProvidersController> logger)
    {
        this.dnsIntegration = dnsIntegration;
        this.logger = logger;
    }

    /// <summary>
    /// Get all DNS providers
    /// </summary>
    [HttpGet("providers")]
    public async Task<ActionResult<IEnumerable<DnsProviderDto>>> GetProviders()
    {
        var providers = await this.dnsIntegration.GetProvidersAsync();
        // MapToDto leaves out the API token, so stored tokens are never echoed back in provider
        // listings or single-provider responses.
        return this.Ok(providers.Select(MapToDto));
    }

    /// <summary>
    /// Get a specific DNS provider by ID
    /// </summary>
    [HttpGet("providers/{id}")]
    public async Task<ActionResult<DnsProviderDto>> GetProvider(int id)
    {
        var provider = await this.dnsIntegration.GetProviderByIdAsync(id);
        if (provider == null)
        {
            // A null from the service is the only not-found signal used here, and it becomes HTTP
            // 404.
            return this.NotFound();
        }

        return this.Ok(MapToDto(provider));
    }

    /// <summary>
    /// Create a new DNS provider
    /// </summary>
    [HttpPost("providers")]
    public async Task<ActionResult<DnsProviderDto>> CreateProvider([FromBody] CreateDnsProviderDto dto)
    {
        // The entity is built straight from the request body with CreatedAt stamped in UTC here;
        // its Id is read afterwards from the entity the service returns.
        var provider = new DnsProviderConfig
        {
            Name = dto.Name,
            ProviderType = dto.ProviderType,
            ApiBaseUrl = dto.ApiBaseUrl,
            ApiToken = dto.ApiToken,
            DefaultZone = dto.DefaultZone,
            DefaultTtl = dto.DefaultTtl,
            TargetIpAddress = dto.TargetIpAddress,
            TargetIpv6Address = dto.TargetIpv6Address,
            UseCname = dto.UseCname,
            DefaultCnameTarget = dto.DefaultCnameTarget,
            CreateAaaaRecords = dto.CreateAaaaRecords,
            Description = dto.Description,
            IsEnabled = dto.IsEnabled,
            IsActive = dto.IsActive,
            CreatedAt = DateTime.UtcNow
        };

        var created = await this.dnsIntegration.CreateProviderAsync(provider);

        this.logger.LogInformation("DNS provider {Name} created by user {UserId}", dto.Name, this.GetCurrentUserId());

        // Responds 201 with a Location header built from the GetProvider route and the new id,
        // plus the mapped DTO as body.
        return this.CreatedAtAction(nameof(this.GetProvider), new { id = created.Id }, MapToDto(created));
    }

    /// <summary>
    /// Update an existing DNS provider
    /// </summary>
    [HttpPut("providers/{id}")]
    public async Task<IActionResult> UpdateProvider(int id, [FromBody] UpdateDnsProviderDto dto)
    {
        var provider = await this.dnsIntegration.GetProviderByIdAsync(id);
        if (provider == null)
        {
            return this.NotFound();
        }

        // Patch-style update: a null or missing field keeps the stored value, so a field can't be
        // cleared to null through this endpoint, while an empty string does overwrite. For
        // example, a body of only {"DefaultTtl": 300} changes the TTL and nothing else. IsActive
        // is not among the fields; activation goes through ActivateProvider.
        if (dto.Name != null)
        {
            provider.Name = dto.Name;
        }

        if (dto.ProviderType != null)
        {
            provider.ProviderType = dto.ProviderType;
        }

        if (dto.ApiBaseUrl != null)
        {
            provider.ApiBaseUrl = dto.ApiBaseUrl;
        }

        // Because responses never include the token, a client editing other settings can omit it
        // and the stored token is kept.
        if (dto.ApiToken != null)
        {
            provider.ApiToken = dto.ApiToken;
        }

        if (dto.DefaultZone != null)
        {
            provider.DefaultZone = dto.DefaultZone;
        }

        if (dto.DefaultTtl.HasValue)
        {
            provider.DefaultTtl = dto.DefaultTtl.Value;
        }

        if (dto.TargetIpAddress != null)
        {
            provider.TargetIpAddress = dto.TargetIpAddress;
        }

        if (dto.TargetIpv6Address != null)
        {
            provider.TargetIpv6Address = dto.TargetIpv6Address;
        }

        if (dto.UseCname.HasValue)
        {
            provider.UseCname = dto.UseCname.Value;
        }

        if (dto.DefaultCnameTarget != null)
        {
            provider.DefaultCnameTarget = dto.DefaultCnameTarget;
        }

        if (dto.CreateAaaaRecords.HasValue)
        {
            provider.CreateAaaaRecords = dto.CreateAaaaRecords.Value;
        }

        if (dto.Description != null)
        {
            provider.Description = dto.Description;
        }

        if (dto.IsEnabled.HasValue)
        {
            provider.IsEnabled = dto.IsEnabled.Value;
        }

        // One save after all fields are applied, so a partial change is never persisted halfway.
        await this.dnsIntegration.UpdateProviderAsync(provider);

        this.logger.LogInformation("DNS provider {Id} updated by user {UserId}", id, this.GetCurrentUserId());

        return this.NoContent();
    }

    /// <summary>
    /// Delete a DNS provider
    /// </summary>
    [HttpDelete("providers/{id}")]
    public async Task<IActionResult> DeleteProvider(int id)
    {
        try
        {
            // A false result means no such provider and maps to 404. An InvalidOperationException
            // from the service is turned into 400 with its message, letting the service refuse a
            // delete for its own reasons.
            var deleted = await this.dnsIntegration.DeleteProviderAsync(id);
            if (!deleted)
            {
                return this.NotFound();
            }

            this.logger.LogInformation("DNS provider {Id} deleted by user {UserId}", id, this.GetCurrentUserId());

            return this.NoContent();
        }
        catch (InvalidOperationException ex)
        {
            return this.BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Activate a DNS provider
    /// </summary>
    [HttpPost("providers/{id}/activate")]
    public async Task<IActionResult> ActivateProvider(int id)
    {
        // As with delete, false from the service is reported as 404; any other outcome is 204 with
        // no body.
        var activated = await this.dnsIntegration.ActivateProviderAsync(id);
        if (!activated)
        {
            return this.NotFound();
        }

        this.logger.LogInformation("DNS provider {Id} activated by user {UserId}", id, this.GetCurrentUserId());

        return this.NoContent();
    }

    /// <summary>
    /// Test connection to a DNS provider
    /// </summary>
    [HttpPost("providers/{id}/test")]
    public async Task<ActionResult<object>> TestProviderConnection(int id)
    {
        var provider = await this.dnsIntegration.GetProviderByIdAsync(id);
        if (provider == null)
        {
            return this.NotFound();
        }

        // The endpoint answers 200 whether or not the test succeeded, so callers must read the
        // success flag and error fields rather than the HTTP status.
        var result = await this.dnsIntegration.TestProviderConnectionAsync(provider);

        return this.Ok(new
        {
            success = result.Success,
            message = result.ErrorMessage,
            errorCode = result.ErrorCode
        });
    }

    /// <summary>
    /// Test connection to a DNS provider without saving (for new providers being configured)
    /// </summary>
    [HttpPost("providers/test")]
    public async Task<ActionResult<object>> TestProviderConnectionWithConfig([FromBody] TestDnsProviderConnectionDto dto)
    {
        // Only type, URL and token are filled in; the object is never passed to
        // CreateProviderAsync, so nothing is stored by this test.
        var tempProvider = new DnsProviderConfig
        {
            ProviderType = dto.ProviderType,
            ApiBaseUrl = dto.ApiBaseUrl,
            ApiToken = dto.ApiToken
        };

        var result = await this.dnsIntegration.TestProviderConnectionAsync(tempProvider);

        return this.Ok(new
        {
            success = result.Success,
            message = result.ErrorMessage,
            errorCode = result.ErrorCode
        });
    }

    /// <summary>
    /// List available DNS zones from the active provider
    /// </summary>
    [HttpGet("zones")]
    public async Task<ActionResult<DnsZoneListDto>> ListZones()
    {
        var result = await this.dnsIntegration.ListZonesAsync();
        // Null zone data is replaced by an empty sequence so clients always receive a list, even
        // when Success is false.
        return this.Ok(new DnsZoneListDto(result.Success, result.Data ?? Enumerable.Empty<string>(), result.ErrorMessage));
    }

    /// <summary>
    /// List DNS zones with unsaved provider settings (for new providers being configured)
    /// </summary>
    [HttpPost("zones")]
    public async Task<ActionResult<DnsZoneListDto>> ListZonesWithConfig([FromBody] TestDnsProviderConnectionDto dto)
    {
        // As for the connection test, only the type, URL and token are used and nothing is saved.
        var result = await this.dnsIntegration.ListZonesAsync(new DnsProviderConfig
        {
            ProviderType = dto.ProviderType,
            ApiBaseUrl = dto.ApiBaseUrl,
            ApiToken = dto.ApiToken
        });
        return this.Ok(new DnsZoneListDto(result.Success, result.Data ?? Enumerable.Empty<string>(), result.ErrorMessage));
    }

    /// <summary>
    /// Get DNS integration status
    /// </summary>
    [HttpGet("status")]
    public async Task<ActionResult<DnsIntegrationStatusDto>> GetStatus()
    {
        // The three lookups run one after another. Passing null as the proxy host id asks for
        // every managed record, the same way the records endpoint behaves without its filter.
        var isEnabled = await this.dnsIntegration.IsEnabledAsync();
        var activeProvider = await this.dnsIntegration.GetActiveProviderAsync();
        var allRecords = await this.dnsIntegration.GetManagedRecordsAsync(null);
        // Materialised once so the total and three status counts below don't re-enumerate the
        // service's sequence four times.
        var records = allRecords.ToList();

        // Provider fields are null when there is no active provider. Status strings are matched
        // exactly and case-sensitively, so any other status counts only toward the total. For
        // example, 5 records with 3 "Synced", 1 "Failed" and 1 "Pending" give 5, 3, 1, 1.
        return this.Ok(new DnsIntegrationStatusDto(
            isEnabled,
            activeProvider?.Id,
            activeProvider?.Name,
            activeProvider?.ProviderType,
            records.Count,
            records.Count(r => r.SyncStatus == "Synced"),
            records.Count(r => r.SyncStatus == "Failed"),
            records.Count(r => r.SyncStatus == "Pending")));
    }

    /// <summary>
    /// Get managed DNS records (optionally filtered by proxy host)
    /// </summary>
    [HttpGet("records")]
    public async Task<ActionResult<IEnumerable<DnsRecordDto>>> GetManagedRecords([FromQuery] int? proxyHostId = null)
    {
        var records = await this.dnsIntegration.GetManagedRecordsAsync(proxyHostId);
        // "Unknown" stands in when the proxy host or provider navigation is null or the host has
        // no domain names; only the first domain name is shown.
        return this.Ok(records.Select(r => new DnsRecordDto(
            r.Id,
            r.ProxyHostId,
            r.ProxyHost?.DomainNames.FirstOrDefault() ?? "Unknown",
            r.DnsProviderConfigId,
            r.DnsProviderConfig?.Name ?? "Unknown",
            r.Hostname,
            r.Zone,
            r.RecordType,
            r.RecordValue,
            r.Ttl,
            r.SyncStatus,
            r.LastError,
            r.LastSyncedAt,
            r.RetryCount,
            r.CreatedAt)));
    }

    /// <summary>
    /// Manually sync DNS records for a proxy host
    /// </summary>
    [HttpPost("sync/{proxyHostId}")]
    public async Task<ActionResult<object>> SyncProxyHostRecords(int proxyHostId)
    {
        // Like the connection test, this is always 200; success, per-kind record counts, warnings
        // and errors are passed through from the sync result for the client to inspect.
        var result = await this.dnsIntegration.SyncProxyHostRecordsAsync(proxyHostId);

        return this.Ok(new
        {
            success = result.Success,
            message = result.Message,
            recordsCreated = result.RecordsCreated,
            recordsUpdated = result.RecordsUpdated,
            recordsDeleted = result.RecordsDeleted,
            recordsFailed = result.RecordsFailed,
            warnings = result.Warnings,
            errors = result.Errors
        });
    }

    /// <summary>
    /// Maps every listed provider field except the API token, which has no place in the DTO.
    /// </summary>
    private static DnsProviderDto MapToDto(DnsProviderConfig p)
    {
        return new DnsProviderDto(
            p.Id,
            p.Name,
            p.ProviderType,
            p.IsEnabled,
            p.IsActive,
            p.ApiBaseUrl,
            p.DefaultZone,
            p.DefaultTtl,
            p.TargetIpAddress,
            p.TargetIpv6Address,
            p.UseCname,
            p.DefaultCnameTarget,
            p.CreateAaaaRecords,
            p.Description,
            p.LastTestedAt,
            p.LastTestSuccess,
            p.LastTestError,
            p.CreatedAt,
            p.ModifiedAt);
    }
}
