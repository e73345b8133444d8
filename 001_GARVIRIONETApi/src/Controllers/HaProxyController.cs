/*
 * Exposes authenticated HTTP endpoints that read and change the stored HAProxy settings, report
 * process status and live statistics, test, regenerate and control the running process, and
 * create, read, update and delete SNI routes. Changes are persisted through the settings service
 * first. When the stored settings have Enabled set, the config service then regenerates the
 * configuration and reloads the process. Route changes are also announced to the sync service, and
 * most mutations end with an audit entry that holds JSON snapshots of the state after the change
 * and, where taken, before it. Private mapping helpers turn entities into the response DTOs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GARVIRIO.NET.Api.Extensions;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Shared.DTOs;
using System.Text.Json;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// The class-level attribute makes every endpoint require an authenticated user; actions with no
/// Roles of their own, such as the GETs, are open to any signed-in role.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class HaProxyController : ControllerBase
{
    /// <summary>
    /// Holds the persisted settings and SNI routes, and answers port validation.
    /// </summary>
    private readonly IHaProxySettingsService _settingsService;
    /// <summary>
    /// Drives the generated configuration and the process: regenerate, test, reload, start, stop,
    /// status and live stats.
    /// </summary>
    private readonly IHaProxyConfigService _configService;
    private readonly IConfigurationSyncService _syncService;
    private readonly IAuditLogService _auditLog;

    public HaProxyController(
        IHaProxySettingsService settingsService,
        IHaProxyConfigService configService,
        IConfigurationSyncService syncService,
        IAuditLogService auditLog)
    {
        _settingsService = settingsService;
        _configService = configService;
        _syncService = syncService;
        _auditLog = auditLog;
    }

    // ---------------------------------------------------------------
    // Settings
    // ---------------------------------------------------------------

    [HttpGet("settings")]
    public async Task<ActionResult<HaProxySettingsDto>> GetSettings()
    {
        var settings = await _settingsService.GetSettingsAsync();
        return Ok(MapSettingsToDto(settings));
    }

    /// <summary>
    /// Only admins may change settings; the body is a partial update.
    /// </summary>
    [HttpPut("settings")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<HaProxySettingsDto>> UpdateSettings([FromBody] UpdateHaProxySettingsDto dto)
    {
        var settings = await _settingsService.GetSettingsAsync();

        // The snapshot is taken before the assignments below because they modify the same settings
        // object in place. It records only these six fields, so changes to paths, timeouts or the
        // stats port do not appear in it.
        var previousState = JsonSerializer.Serialize(new
        {
            settings.Enabled,
            settings.GlobalMaxConnections,
            settings.StatsEnabled,
            settings.LogConnectionMetadata,
            settings.RejectUnmatchedSni,
            settings.ProcessMode
        });

        // Apply changes
        if (dto.Enabled.HasValue) settings.Enabled = dto.Enabled.Value;
        // A field is copied only when the body supplies it (non-null string or a nullable with a
        // value). For example, a body of just {"StatsPort": 8404} changes StatsPort and leaves
        // everything else as stored, and a string field cannot be set back to null this way.
        if (dto.ConfigPath != null) settings.ConfigPath = dto.ConfigPath;
        if (dto.GlobalMaxConnections.HasValue) settings.GlobalMaxConnections = dto.GlobalMaxConnections.Value;
        if (dto.DefaultConnectTimeoutMs.HasValue) settings.DefaultConnectTimeoutMs = dto.DefaultConnectTimeoutMs.Value;
        if (dto.DefaultClientTimeoutMs.HasValue) settings.DefaultClientTimeoutMs = dto.DefaultClientTimeoutMs.Value;
        if (dto.DefaultServerTimeoutMs.HasValue) settings.DefaultServerTimeoutMs = dto.DefaultServerTimeoutMs.Value;
        if (dto.StatsEnabled.HasValue) settings.StatsEnabled = dto.StatsEnabled.Value;
        if (dto.StatsPort.HasValue) settings.StatsPort = dto.StatsPort.Value;
        if (dto.StatsBindAddress != null) settings.StatsBindAddress = dto.StatsBindAddress;
        if (dto.LogConnectionMetadata.HasValue) settings.LogConnectionMetadata = dto.LogConnectionMetadata.Value;
        if (dto.LogRetentionDays.HasValue) settings.LogRetentionDays = dto.LogRetentionDays.Value;
        if (dto.RejectUnmatchedSni.HasValue) settings.RejectUnmatchedSni = dto.RejectUnmatchedSni.Value;
        if (dto.DefaultHealthCheckIntervalSeconds.HasValue) settings.DefaultHealthCheckIntervalSeconds = dto.DefaultHealthCheckIntervalSeconds.Value;
        if (dto.ProcessMode != null) settings.ProcessMode = dto.ProcessMode;

        // The check below reads Enabled from the returned object, so a request that disables
        // HAProxy saves without regenerating or reloading.
        var updated = await _settingsService.UpdateSettingsAsync(settings);

        // Regenerate and reload if enabled
        if (updated.Enabled)
        {
            // Regeneration runs before reload so that the reload picks up the newly written
            // configuration.
            try
            {
                await _configService.RegenerateConfigAsync();
                await _configService.ReloadAsync();
            }
            catch (Exception ex)
            {
                // The settings are already saved at this point, so the client gets a 200 carrying
                // the settings plus a Warning. This returns early, so no audit entry is written
                // for this request.
                return Ok(new { Settings = MapSettingsToDto(updated), Warning = $"Settings saved but config reload failed: {ex.Message}" });
            }
        }

        // Audit log
        await _auditLog.LogEntityActionAsync(
            "HaProxySettingsUpdated",
            "HaProxySettings",
            updated.Id,
            "HAProxy Settings",
            "Updated",
            this.GetCurrentUserId(),
            JsonSerializer.Serialize(new
            {
                updated.Enabled,
                updated.GlobalMaxConnections,
                updated.RejectUnmatchedSni
            }),
            previousState,
            this.GetClientIpAddress());

        // The audit entry above records only Enabled, GlobalMaxConnections and RejectUnmatchedSni
        // as the new state, fewer fields than the previous-state snapshot.
        return Ok(MapSettingsToDto(updated));
    }

    // ---------------------------------------------------------------
    // Status
    // ---------------------------------------------------------------

    [HttpGet("status")]
    public async Task<ActionResult<HaProxyStatusDto>> GetStatus()
    {
        // The three reads run one after another, and the result combines the persisted Enabled
        // flag with live process data. For example, IsRunning true together with Enabled false is
        // a possible response.
        var settings = await _settingsService.GetSettingsAsync();
        var isInstalled = await _configService.IsInstalledAsync();
        var status = await _configService.GetStatusAsync();

        var dto = new HaProxyStatusDto(
            status.IsRunning,
            status.Version,
            status.Uptime,
            status.ProcessId,
            status.ActiveConnections,
            status.ErrorMessage,
            status.LastConfigTestSuccess,
            status.LastConfigTestError,
            isInstalled,
            settings.Enabled);

        return Ok(dto);
    }

    // ---------------------------------------------------------------
    // Stats
    // ---------------------------------------------------------------

    [HttpGet("stats")]
    public async Task<ActionResult<HaProxyStatsDto?>> GetStats()
    {
        // When the service has no stats, the action passes null to Ok instead of returning
        // NotFound.
        var stats = await _configService.GetLiveStatsAsync();
        if (stats == null)
            return Ok((HaProxyStatsDto?)null);

        var dto = new HaProxyStatsDto(
            stats.CurrentSessions,
            stats.TotalSessions,
            stats.BytesIn,
            stats.BytesOut,
            stats.Frontends.Select(f => new HaProxyFrontendStatsDto(
                f.Name,
                f.CurrentSessions,
                f.TotalSessions,
                f.BytesIn,
                f.BytesOut,
                f.Status)).ToList(),
            stats.Backends.Select(b => new HaProxyBackendStatsDto(
                b.Name,
                b.CurrentSessions,
                b.TotalSessions,
                b.BytesIn,
                b.BytesOut,
                b.Status,
                b.IsHealthy)).ToList());

        return Ok(dto);
    }

    // ---------------------------------------------------------------
    // Configuration test
    // ---------------------------------------------------------------

    [HttpPost("test-config")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<HaProxyConfigTestDto>> TestConfig()
    {
        // A failed test is still reported with a 200 and isValid false, unlike Reload, which
        // answers 400 on the same failure.
        var (isValid, message) = await _configService.TestConfigAsync();
        return Ok(new HaProxyConfigTestDto(isValid, message));
    }

    // ---------------------------------------------------------------
    // Config generation
    // ---------------------------------------------------------------

    [HttpPost("regenerate")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> RegenerateConfig()
    {
        // Only writes the configuration; no ReloadAsync follows, so the running process keeps its
        // old configuration until a reload.
        await _configService.RegenerateConfigAsync();
        return Ok(new { Message = "Configuration regenerated successfully" });
    }

    // ---------------------------------------------------------------
    // Reload / Start / Stop / Restart
    // ---------------------------------------------------------------

    [HttpPost("reload")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> Reload()
    {
        // The order is regenerate, test, then reload, so the process is reloaded only with a
        // configuration that passed TestConfigAsync. On failure the action returns 400 with the
        // test error and writes no audit entry.
        await _configService.RegenerateConfigAsync();

        var (isValid, error) = await _configService.TestConfigAsync();
        if (!isValid)
            return BadRequest(new { Message = "Configuration test failed", Error = error });

        await _configService.ReloadAsync();

        // There is no entity row for the service itself, so 0 is passed as the entity id.
        await _auditLog.LogEntityActionAsync(
            "HaProxyReloaded",
            "HaProxy",
            0,
            "HAProxy Service",
            "Reloaded",
            this.GetCurrentUserId(),
            ipAddress: this.GetClientIpAddress());

        return Ok(new { Message = "HAProxy reloaded successfully" });
    }

    /// <summary>
    /// Start, Stop and Restart are direct pass-throughs to the config service. They write no audit
    /// entry, and any exception the service throws propagates to the caller.
    /// </summary>
    [HttpPost("start")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> Start()
    {
        await _configService.StartAsync();
        return Ok(new { Message = "HAProxy started" });
    }

    [HttpPost("stop")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> Stop()
    {
        await _configService.StopAsync();
        return Ok(new { Message = "HAProxy stopped" });
    }

    [HttpPost("restart")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> Restart()
    {
        await _configService.RestartAsync();
        return Ok(new { Message = "HAProxy restarted" });
    }

    // ---------------------------------------------------------------
    // SNI Routes CRUD
    // ---------------------------------------------------------------

    [HttpGet("routes")]
    public async Task<ActionResult<IEnumerable<SniRouteDto>>> GetRoutes()
    {
        var routes = await _settingsService.GetAllRoutesAsync();
        // MapRouteToDto also fills in the certificate name from Certificate?.Name, which is null
        // whenever the route's Certificate navigation is null.
        return Ok(routes.Select(MapRouteToDto));
    }

    [HttpGet("routes/{id}")]
    public async Task<ActionResult<SniRouteDto>> GetRoute(int id)
    {
        var route = await _settingsService.GetRouteByIdAsync(id);
        if (route == null)
            return NotFound();
        return Ok(MapRouteToDto(route));
    }

    /// <summary>
    /// Attribute routing ranks the literal "by-port" segment above the {id} parameter, so this path
    /// reaches this action and not GetRoute. The result is keyed by listen port, with each port's
    /// routes mapped to DTOs.
    /// </summary>
    [HttpGet("routes/by-port")]
    public async Task<ActionResult<Dictionary<int, List<SniRouteDto>>>> GetRoutesByPort()
    {
        var grouped = await _settingsService.GetRoutesByPortAsync();
        var result = grouped.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.Select(MapRouteToDto).ToList());
        return Ok(result);
    }

    [HttpGet("routes/validate-port/{port}")]
    public async Task<ActionResult> ValidatePort(int port)
    {
        // Both valid and invalid ports return 200; callers must read IsValid and Message.
        var (isValid, message) = await _settingsService.ValidatePortAsync(port);
        return Ok(new { IsValid = isValid, Message = message });
    }

    [HttpPost("routes")]
    [Authorize(Roles = "admin,user")]
    public async Task<ActionResult<SniRouteDto>> CreateRoute([FromBody] CreateSniRouteDto dto)
    {
        // The owner id comes from the NameIdentifier claim, and 0 is used when that claim is
        // missing.
        var userId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0");

        // Id and the timestamps are not set here; the created entity returned by CreateRouteAsync
        // supplies them for the response.
        var route = new SniRoute
        {
            ListenPort = dto.ListenPort,
            SniHostname = dto.SniHostname,
            BackendHost = dto.BackendHost,
            BackendPort = dto.BackendPort,
            BackendProtocol = dto.BackendProtocol,
            TerminateTls = dto.TerminateTls,
            CertificateId = dto.CertificateId,
            IsDefault = dto.IsDefault,
            MaxConnections = dto.MaxConnections,
            ConnectTimeoutSeconds = dto.ConnectTimeoutSeconds,
            TimeoutSeconds = dto.TimeoutSeconds,
            HealthCheckIntervalSeconds = dto.HealthCheckIntervalSeconds,
            HealthCheckType = dto.HealthCheckType,
            Label = dto.Label,
            Enabled = dto.Enabled,
            UserId = userId
        };

        // Only InvalidOperationException becomes a 400 with its message; any other exception
        // propagates. The route is saved by CreateRouteAsync before regeneration, reload and
        // notification run, so an exception in those later steps reaches the client after the
        // insert.
        try
        {
            var created = await _settingsService.CreateRouteAsync(route);

            // Regenerate and reload if HAProxy is enabled
            var settings = await _settingsService.GetSettingsAsync();
            // Settings are re-read after the save, and regeneration and reload happen only when
            // HAProxy is enabled. The sync notification and audit entry below are sent either way.
            if (settings.Enabled)
            {
                await _configService.RegenerateConfigAsync();
                await _configService.ReloadAsync();
            }

            // The notification carries the entity type name, the new id and the Create operation.
            await _syncService.SendNotifyAsync("SniRoute", created.Id, GARVIRIO.NET.Core.Interfaces.ChangeOperation.Create);

            await _auditLog.LogEntityActionAsync(
                "SniRouteCreated",
                "SniRoute",
                created.Id,
                $"{created.SniHostname}:{created.ListenPort}",
                "Created",
                this.GetCurrentUserId(),
                JsonSerializer.Serialize(new
                {
                    created.SniHostname,
                    created.ListenPort,
                    created.BackendHost,
                    created.BackendPort
                }),
                ipAddress: this.GetClientIpAddress());

            // Returns 201 with a location that points at GetRoute for the new id.
            return CreatedAtAction(nameof(GetRoute), new { id = created.Id }, MapRouteToDto(created));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { Message = ex.Message });
        }
    }

    [HttpPut("routes/{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> UpdateRoute(int id, [FromBody] UpdateSniRouteDto dto)
    {
        var existing = await _settingsService.GetRouteByIdAsync(id);
        if (existing == null)
            return NotFound();

        // Admins may edit any route; other callers may edit only routes whose UserId matches their
        // own claim. For example, user 7 updating a route owned by user 5 gets Forbid.
        var currentUserId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0");
        if (!User.IsInRole("admin") && existing.UserId != currentUserId)
            return Forbid();

        // The snapshot is taken before the partial update below mutates the same entity.
        var previousState = JsonSerializer.Serialize(new
        {
            existing.SniHostname,
            existing.ListenPort,
            existing.BackendHost,
            existing.BackendPort,
            existing.Enabled
        });

        // Apply updates
        if (dto.ListenPort.HasValue) existing.ListenPort = dto.ListenPort.Value;
        // As with the settings update, each field changes only when the body supplies it. Because
        // a null CertificateId leaves the current value, this endpoint cannot clear a route's
        // certificate.
        if (dto.SniHostname != null) existing.SniHostname = dto.SniHostname;
        if (dto.BackendHost != null) existing.BackendHost = dto.BackendHost;
        if (dto.BackendPort.HasValue) existing.BackendPort = dto.BackendPort.Value;
        if (dto.BackendProtocol != null) existing.BackendProtocol = dto.BackendProtocol;
        if (dto.TerminateTls.HasValue) existing.TerminateTls = dto.TerminateTls.Value;
        if (dto.CertificateId.HasValue) existing.CertificateId = dto.CertificateId.Value;
        if (dto.IsDefault.HasValue) existing.IsDefault = dto.IsDefault.Value;
        if (dto.MaxConnections.HasValue) existing.MaxConnections = dto.MaxConnections.Value;
        if (dto.ConnectTimeoutSeconds.HasValue) existing.ConnectTimeoutSeconds = dto.ConnectTimeoutSeconds.Value;
        if (dto.TimeoutSeconds.HasValue) existing.TimeoutSeconds = dto.TimeoutSeconds.Value;
        if (dto.HealthCheckIntervalSeconds.HasValue) existing.HealthCheckIntervalSeconds = dto.HealthCheckIntervalSeconds.Value;
        if (dto.HealthCheckType != null) existing.HealthCheckType = dto.HealthCheckType;
        if (dto.Label != null) existing.Label = dto.Label;
        if (dto.Enabled.HasValue) existing.Enabled = dto.Enabled.Value;

        try
        {
            // The follow-up steps mirror CreateRoute: re-read settings, regenerate and reload when
            // enabled, notify with Update, and audit with before and after snapshots.
            await _settingsService.UpdateRouteAsync(existing);

            // Regenerate and reload if HAProxy is enabled
            var settings = await _settingsService.GetSettingsAsync();
            if (settings.Enabled)
            {
                await _configService.RegenerateConfigAsync();
                await _configService.ReloadAsync();
            }

            await _syncService.SendNotifyAsync("SniRoute", id, GARVIRIO.NET.Core.Interfaces.ChangeOperation.Update);

            await _auditLog.LogEntityActionAsync(
                "SniRouteUpdated",
                "SniRoute",
                id,
                $"{existing.SniHostname}:{existing.ListenPort}",
                "Updated",
                this.GetCurrentUserId(),
                JsonSerializer.Serialize(new
                {
                    existing.SniHostname,
                    existing.ListenPort,
                    existing.BackendHost,
                    existing.BackendPort,
                    existing.Enabled
                }),
                previousState,
                this.GetClientIpAddress());

            // A successful update returns 204 with no body, unlike create, which returns the
            // mapped route.
            return NoContent();
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { Message = ex.Message });
        }
    }

    [HttpDelete("routes/{id}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> DeleteRoute(int id)
    {
        var route = await _settingsService.GetRouteByIdAsync(id);
        if (route == null)
            return NotFound();

        var currentUserId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0");
        // Deletion uses the same ownership rule as UpdateRoute.
        if (!User.IsInRole("admin") && route.UserId != currentUserId)
            return Forbid();

        // The display name is built before deletion so that the audit entry can still name the
        // route afterwards.
        var routeName = $"{route.SniHostname}:{route.ListenPort}";

        try
        {
            // This call runs whatever the Enabled setting is; only the ReloadAsync below depends
            // on Enabled.
            await _configService.DeleteRouteAndRegenerateAsync(id);

            var settings = await _settingsService.GetSettingsAsync();
            if (settings.Enabled)
            {
                await _configService.ReloadAsync();
            }

            await _syncService.SendNotifyAsync("SniRoute", id, GARVIRIO.NET.Core.Interfaces.ChangeOperation.Delete);

            // Only a previous-state snapshot is recorded, since no state remains after the delete.
            await _auditLog.LogEntityActionAsync(
                "SniRouteDeleted",
                "SniRoute",
                id,
                routeName,
                "Deleted",
                this.GetCurrentUserId(),
                previousState: JsonSerializer.Serialize(new
                {
                    route.SniHostname,
                    route.ListenPort,
                    route.BackendHost,
                    route.BackendPort
                }),
                ipAddress: this.GetClientIpAddress());

            return NoContent();
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { Message = ex.Message });
        }
    }

    // ---------------------------------------------------------------
    // Mapping helpers
    // ---------------------------------------------------------------

    private static SniRouteDto MapRouteToDto(SniRoute r) => new(
        r.Id,
        r.ListenPort,
        r.SniHostname,
        r.BackendHost,
        r.BackendPort,
        r.BackendProtocol,
        r.TerminateTls,
        r.CertificateId,
        r.Certificate?.Name,
        r.IsDefault,
        r.MaxConnections,
        r.ConnectTimeoutSeconds,
        r.TimeoutSeconds,
        r.HealthCheckIntervalSeconds,
        r.HealthCheckType,
        r.Label,
        r.Enabled,
        r.UserId,
        r.CreatedAt,
        r.ModifiedAt);

    /// <summary>
    /// The positional arguments must stay in the order of the HaProxySettingsDto constructor. Both
    /// GetSettings and every successful or warning response of UpdateSettings use this mapping.
    /// </summary>
    private static HaProxySettingsDto MapSettingsToDto(HaProxySettings s) => new(
        s.Id,
        s.Enabled,
        s.ConfigPath,
        s.GlobalMaxConnections,
        s.DefaultConnectTimeoutMs,
        s.DefaultClientTimeoutMs,
        s.DefaultServerTimeoutMs,
        s.StatsEnabled,
        s.StatsPort,
        s.StatsBindAddress,
        s.LogConnectionMetadata,
        s.LogRetentionDays,
        s.RejectUnmatchedSni,
        s.DefaultHealthCheckIntervalSeconds,
        s.ProcessMode,
        s.CreatedAt,
        s.ModifiedAt);
}
