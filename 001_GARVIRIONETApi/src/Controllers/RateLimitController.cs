/*
 * Admin endpoints read and change the single rate-limit settings record, and read effective
 * limits, whitelist checks and status through IRateLimitService. A settings update is validated,
 * written through the service and then pushed to NGINX by regenerating the rate-limit zones and
 * each enabled proxy host's config, testing and reloading. If NGINX rejects the change, a restore
 * step writes back the earlier values and the rejection is returned to the caller.
 * Before-and-after values go to the audit log only when the update completes. When no settings row
 * exists, the read endpoints fall back to the same defaults of 100 requests per 60-second fixed
 * window.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Api.Extensions;
using GARVIRIO.NET.Api.Filters;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// Rate limit management endpoints
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class RateLimitController : ControllerBase
{
    /// <summary>
    /// The settings data goes through rateLimitService. The context is used directly only to load
    /// proxy hosts and, when restoring, to delete a settings row that this update created.
    /// </summary>
    private readonly IRateLimitService rateLimitService;
    private readonly INginxConfigService nginxConfigService;
    private readonly ApplicationDbContext context;
    private readonly IAuditLogService auditLog;
    private readonly ILogger<RateLimitController> logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RateLimitController"/> class.
    /// </summary>
    /// <param name="rateLimitService">The rate limit service.</param>
    /// <param name="nginxConfigService">The NGINX configuration service.</param>
    /// <param name="context">The database context.</param>
    /// <param name="auditLog">The audit log service.</param>
    /// <param name="logger">The logger.</param>
    public RateLimitController(
        IRateLimitService rateLimitService,
        INginxConfigService nginxConfigService,
        ApplicationDbContext context,
        IAuditLogService auditLog,
        ILogger<RateLimitController> logger)
    {
        this.rateLimitService = rateLimitService;
        this.nginxConfigService = nginxConfigService;
        this.context = context;
        this.auditLog = auditLog;
        this.logger = logger;
    }

    /// <summary>
    /// Get rate limit settings
    /// </summary>
    [HttpGet("settings")]
    public async Task<ActionResult<RateLimitSettingsDto>> GetSettings()
    {
        var settings = await rateLimitService.GetSettingsAsync();
        // No row is created here. The defaults are built for the response only, so Id is 0 and
        // CreatedAt is the time of the request.
        if (settings == null)
        {
            // Return default settings if none exist
            return Ok(new RateLimitSettingsDto
            {
                Id = 0,
                IsEnabled = false,
                DefaultRequestsPerMinute = 100,
                DefaultWindowSizeSeconds = 60,
                PolicyType = RateLimitPolicyTypeDto.FixedWindow,
                WhitelistIps = string.Empty,
                RateLimitExceededMessage = null,
                CreatedAt = DateTime.UtcNow,
                ModifiedAt = null
            });
        }

        return Ok(MapToDto(settings));
    }

    /// <summary>
    /// Update rate limit settings
    /// </summary>
    [HttpPut("settings")]
    public async Task<ActionResult<RateLimitSettingsDto>> UpdateSettings([FromBody] RateLimitSettingsDto dto)
    {
        // Validate input
        if (dto.DefaultRequestsPerMinute < 1)
            return BadRequest(new { error = "Requests per minute must be at least 1" });

        // Both checks run before anything is read or written. For example, 0 requests per minute
        // returns 400 and leaves the settings unchanged.
        if (dto.DefaultWindowSizeSeconds < 1)
            return BadRequest(new { error = "Window size must be at least 1 second" });

        try
        {
            // Get current state for audit log
            var existing = await rateLimitService.GetSettingsAsync();
            // Only four fields are recorded as the audit "before" state. It is null when no
            // settings row existed yet.
            var previousState = existing != null
                ? System.Text.Json.JsonSerializer.Serialize(new
                {
                    existing.IsEnabled,
                    existing.DefaultRequestsPerMinute,
                    existing.DefaultWindowSizeSeconds,
                    existing.PolicyType
                })
                : null;

            // Snapshot taken before the write, which changes the tracked row in place.
            var previousValues = existing != null ? MapToDto(existing) : null;

            // The Id comes from the request body as given. The service's UpdateSettingsAsync
            // decides how it maps to the stored row.
            var entity = MapToEntity(dto);
            var updated = await rateLimitService.UpdateSettingsAsync(entity);

            // Regenerate NGINX config: the zones and the host configs that use them, tested
            // together. A rejection restores the previous settings (or removes the new row).
            try
            {
                // Only enabled hosts are loaded. Their access lists and locations are loaded
                // eagerly, so each host object is complete when it reaches the config generators
                // inside the delegate.
                var hosts = await context.ProxyHosts
                    .Include(p => p.AccessList)
                    .Include(p => p.Locations)
                    .Where(p => p.Enabled)
                    .ToListAsync();

                var rejection = await NginxRejection.ApplyAsync(
                    nginxConfigService,
                    async () =>
                    {
                        // Zones are written first and host configs after them, so the test checks
                        // the new zones and the hosts that use them together.
                        await nginxConfigService.GenerateRateLimitZonesConfigAsync(hosts);
                        foreach (var host in hosts)
                        {
                            await nginxConfigService.GenerateProxyHostConfigAsync(host);
                        }

                        await nginxConfigService.TestNginxConfigAsync();
                        // The reload comes after the test in the same delegate, so it runs only if
                        // the test call returns without throwing.
                        await nginxConfigService.ReloadNginxAsync();
                    },
                    async () =>
                    {
                        // With a snapshot, the old values are written back through the service.
                        // Without one, the row this update created is deleted, so the store
                        // returns to having no settings.
                        if (previousValues != null)
                        {
                            await rateLimitService.UpdateSettingsAsync(MapToEntity(previousValues));
                        }
                        else
                        {
                            context.RateLimitSettings.Remove(updated);
                            await context.SaveChangesAsync();
                        }
                    });

                if (rejection != null)
                {
                    // This returns early and skips both the info log and the audit entry, so a
                    // rejected change leaves no audit record.
                    return NginxRejection.Result(rejection);
                }
            }
            catch (Exception configEx)
            {
                // A failure here is only logged. The settings write stands, and the request still
                // goes on to the audit entry and a 200 response.
                logger.LogError(configEx, "Failed to update nginx configuration after rate limit settings change");
            }

            logger.LogInformation("Rate limit settings updated by user");

            // Audit log
            await auditLog.LogConfigurationChangeAsync(
                "RateLimitSettingsUpdated",
                "RateLimitSettings",
                this.GetCurrentUserId(),
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    updated.IsEnabled,
                    updated.DefaultRequestsPerMinute,
                    updated.DefaultWindowSizeSeconds,
                    updated.PolicyType
                }),
                previousState,
                this.GetClientIpAddress());

            // The response shows the values as stored by the service, not the request body.
            return Ok(MapToDto(updated));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating rate limit settings");
            return StatusCode(500, new { error = "Failed to update rate limit settings" });
        }
    }

    /// <summary>
    /// This copies every field into a new DTO. A snapshot taken with it does not change when the
    /// tracked entity is later changed in place.
    /// </summary>
    private static RateLimitSettingsDto MapToDto(Core.Entities.RateLimitSettings entity)
    {
        return new RateLimitSettingsDto
        {
            Id = entity.Id,
            IsEnabled = entity.IsEnabled,
            DefaultRequestsPerMinute = entity.DefaultRequestsPerMinute,
            DefaultWindowSizeSeconds = entity.DefaultWindowSizeSeconds,
            PolicyType = entity.PolicyType,
            WhitelistIps = entity.WhitelistIps,
            RateLimitExceededMessage = entity.RateLimitExceededMessage,
            CreatedAt = entity.CreatedAt,
            ModifiedAt = entity.ModifiedAt
        };
    }

    /// <summary>
    /// This maps the DTO back to a new, untracked entity. It is used both for the incoming update
    /// and for the restore from the snapshot.
    /// </summary>
    private static Core.Entities.RateLimitSettings MapToEntity(RateLimitSettingsDto dto)
    {
        return new Core.Entities.RateLimitSettings
        {
            Id = dto.Id,
            IsEnabled = dto.IsEnabled,
            DefaultRequestsPerMinute = dto.DefaultRequestsPerMinute,
            DefaultWindowSizeSeconds = dto.DefaultWindowSizeSeconds,
            PolicyType = dto.PolicyType,
            WhitelistIps = dto.WhitelistIps,
            RateLimitExceededMessage = dto.RateLimitExceededMessage,
            CreatedAt = dto.CreatedAt,
            ModifiedAt = dto.ModifiedAt
        };
    }

    /// <summary>
    /// Get effective rate limit for a specific domain (considering host overrides)
    /// </summary>
    /// <param name="domain">The domain name</param>
    [HttpGet("effective/{domain}")]
    public async Task<ActionResult> GetEffectiveRateLimit(string domain)
    {
        try
        {
            // The service returns a tuple of limit, window and whitelist, which is passed back
            // as-is together with the requested domain.
            var (effectiveLimit, effectiveWindow, whitelistIps) = await rateLimitService.GetEffectiveRateLimitAsync(domain);

            return Ok(new
            {
                domain = domain,
                effectiveLimit = effectiveLimit,
                effectiveWindow = effectiveWindow,
                whitelistIps = whitelistIps
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting effective rate limit for domain {Domain}", domain);
            return StatusCode(500, new { error = "Failed to get effective rate limit" });
        }
    }

    /// <summary>
    /// Check if an IP address is whitelisted
    /// </summary>
    /// <param name="ipAddress">The IP address to check</param>
    /// <param name="domain">Optional domain to check host-specific whitelist</param>
    [HttpGet("whitelist/check")]
    public async Task<ActionResult> CheckWhitelist([FromQuery] string ipAddress, [FromQuery] string? domain = null)
    {
        // Empty or whitespace-only input gets a 400 before the service is called. A missing domain
        // stays null and is passed through.
        if (string.IsNullOrWhiteSpace(ipAddress))
            return BadRequest(new { error = "IP address is required" });

        try
        {
            var isWhitelisted = await rateLimitService.IsIpWhitelistedAsync(ipAddress, domain);
            return Ok(new { ipAddress, domain, isWhitelisted });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error checking whitelist for IP {IpAddress}", ipAddress);
            return StatusCode(500, new { error = "Failed to check whitelist" });
        }
    }

    /// <summary>
    /// Get rate limit status (enabled/disabled, policy, current limits)
    /// </summary>
    [HttpGet("status")]
    public async Task<ActionResult> GetStatus()
    {
        try
        {
            // The enabled flag comes from its own service call and not from the settings read
            // below. The result can therefore be reported even when no settings row exists.
            var isEnabled = await rateLimitService.IsRateLimitingEnabledAsync();
            var settings = await rateLimitService.GetSettingsAsync();

            // The policy is returned as a string name. The fallbacks match the defaults in
            // GetSettings: FixedWindow, 100 requests and 60 seconds.
            return Ok(new
            {
                isEnabled = isEnabled,
                policyType = settings?.PolicyType.ToString() ?? "FixedWindow",
                defaultLimit = settings?.DefaultRequestsPerMinute ?? 100,
                defaultWindow = settings?.DefaultWindowSizeSeconds ?? 60
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting rate limit status");
            return StatusCode(500, new { error = "Failed to get rate limit status" });
        }
    }
}
