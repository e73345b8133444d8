using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Api.Extensions;
using GARVIRIO.NET.Api.Filters;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Shared;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Shared.Validation;
using GARVIRIO.NET.Tor.Interfaces;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// Proxy hosts: the rows, their nginx configs and their TorBond hidden services. Every write
/// regenerates the host's config, tests it with nginx and reloads; a rejected config is undone
/// and answered with 422.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class ProxyHostsController : ControllerBase
{
    private readonly ApplicationDbContext context;
    private readonly INginxConfigService nginxConfig;
    private readonly IConfigurationSyncService syncService;
    private readonly IAuditLogService auditLog;
    private readonly ITorBondService torBond;
    private readonly IConfiguration configuration;
    private readonly IDnsIntegrationService dnsIntegration;
    private readonly ITorService torService;

    public ProxyHostsController(ApplicationDbContext context, INginxConfigService nginxConfig, IConfigurationSyncService syncService, IAuditLogService auditLog, ITorBondService torBond, IConfiguration configuration, IDnsIntegrationService dnsIntegration, ITorService torService)
    {
        this.context = context;
        this.nginxConfig = nginxConfig;
        this.syncService = syncService;
        this.auditLog = auditLog;
        this.torBond = torBond;
        this.configuration = configuration;
        this.dnsIntegration = dnsIntegration;
        this.torService = torService;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<ProxyHostDto>>> GetProxyHosts()
    {
        var hosts = await WithRelations().AsNoTracking().ToListAsync();
        return Ok(hosts.Select(MapToDto));
    }

    [HttpGet("{id:int}")]
    public async Task<ActionResult<ProxyHostDto>> GetProxyHost(int id)
    {
        var host = await WithRelations().AsNoTracking().FirstOrDefaultAsync(p => p.Id == id);
        if (host == null)
        {
            return NotFound();
        }

        return MapToDto(host);
    }

    [HttpPost]
    [Authorize(Roles = "admin,user")]
    public async Task<ActionResult<ProxyHostDto>> CreateProxyHost([FromBody] CreateProxyHostDto dto)
    {
        // The same rules as the create_proxy_host MCP tool.
        var sslVerifyClient = dto.SslVerifyClient ?? "off";
        // On create every domain is checked, since none belongs to a saved host yet.
        var error = await ValidateAsync(dto.DomainNames, sslVerifyClient, dto.ClientCaCertificateId, dto.CertificateId, dto.ExternalRef);
        if (error != null)
        {
            return BadRequest(new { error });
        }

        var host = new ProxyHost
        {
            DomainNames = dto.DomainNames,
            ForwardScheme = dto.ForwardScheme,
            ForwardHost = dto.ForwardHost,
            ForwardPort = dto.ForwardPort,
            CachingEnabled = dto.CachingEnabled,
            BlockExploits = dto.BlockExploits,
            AllowWebsocketUpgrade = dto.AllowWebsocketUpgrade,
            Http2Support = dto.Http2Support,
            HstsEnabled = dto.HstsEnabled,
            HstsSubdomains = dto.HstsSubdomains,
            AdvancedConfig = dto.AdvancedConfig ?? string.Empty,
            CertificateId = dto.CertificateId,
            SslForced = dto.SslForced,
            ClientCaCertificateId = dto.ClientCaCertificateId,
            SslVerifyClient = sslVerifyClient,
            AccessListId = dto.AccessListId,
            TrafficGateEnabled = dto.TrafficGateEnabled,
            MaintenanceMode = dto.MaintenanceMode,
            MaintenanceMessage = dto.MaintenanceMessage,
            MaintenanceEstimatedEnd = dto.MaintenanceEstimatedEnd,
            UseCustomRateLimit = dto.UseCustomRateLimit,
            CustomRequestsPerMinute = dto.CustomRequestsPerMinute,
            CustomWindowSizeSeconds = dto.CustomWindowSizeSeconds,
            CustomWhitelistIps = dto.CustomWhitelistIps,
            IsStepCaProxy = dto.IsStepCaProxy,
            StepCaBackendPort = dto.StepCaBackendPort,
            UseCustomMaxBodySize = dto.UseCustomMaxBodySize,
            CustomMaxBodySizeMB = dto.CustomMaxBodySizeMB,
            UseCustomTimeouts = dto.UseCustomTimeouts,
            CustomConnectTimeoutSeconds = dto.CustomConnectTimeoutSeconds,
            CustomSendTimeoutSeconds = dto.CustomSendTimeoutSeconds,
            CustomReadTimeoutSeconds = dto.CustomReadTimeoutSeconds,
            EnableRequestBuffering = dto.EnableRequestBuffering,
            DisableResponseBuffering = dto.DisableResponseBuffering,
            ClientBodyBufferSizeKB = dto.ClientBodyBufferSizeKB,
            ServicePreset = dto.ServicePreset,
            EnableBlazorWasmOptimization = dto.EnableBlazorWasmOptimization,
            EnableBlazorServerOptimization = dto.EnableBlazorServerOptimization,
            EnableFileDownloadOptimization = dto.EnableFileDownloadOptimization,
            TorHiddenServiceEnabled = dto.TorHiddenServiceEnabled,
            TorOnionAddress = dto.TorOnionAddress,
            TorHiddenServicePort = dto.TorHiddenServicePort,
            TorOutboundEnabled = dto.TorOutboundEnabled,
            TorRoutingMode = dto.TorRoutingMode,
            TorCircuitCount = dto.TorCircuitCount,
            AutoManageDns = dto.AutoManageDns,
            DisableAutoGeneratedLocations = dto.DisableAutoGeneratedLocations,
            ExternalRef = ExternalRefValidator.NormalizeForCreate(dto.ExternalRef),
            Locations = (dto.Locations ?? new()).Select(ToLocation).ToList(),
            UserId = this.GetCurrentUserId() ?? 0,
            CreatedAt = DateTime.UtcNow
        };

        // The row is saved first so the config file can be named after its id.
        context.ProxyHosts.Add(host);
        await context.SaveChangesAsync();
        // The config reads the access list's PassAuth.
        await context.Entry(host).Reference(p => p.AccessList).LoadAsync();

        // The second delegate undoes the database write when nginx rejects the config; here it
        // removes the row saved above.
        var configError = await NginxRejection.ApplyAsync(
            nginxConfig,
            async () =>
            {
                await nginxConfig.GenerateProxyHostConfigAsync(host);
                // The zone file covers every host, so it is rebuilt from all rows whenever a host
                // is written, this one included now that it is saved.
                await nginxConfig.GenerateRateLimitZonesConfigAsync(await context.ProxyHosts.AsNoTracking().ToListAsync());
                // Tested before the reload so nginx never loads a config it rejects.
                await nginxConfig.TestNginxConfigAsync();
                await nginxConfig.ReloadNginxAsync();
            },
            async () =>
            {
                context.ProxyHosts.Remove(host);
                await context.SaveChangesAsync();
            });
        if (configError is not null)
        {
            return NginxRejection.Result(configError);
        }

        // Runs only once nginx has taken the config; a new onion address makes it write the config
        // a second time.
        await ApplyTorBondAsync(host);
        await dnsIntegration.OnProxyHostCreatedAsync(host);
        await syncService.SendNotifyAsync("ProxyHost", host.Id, ChangeOperation.Create);
        await auditLog.LogEntityActionAsync(
            "ProxyHostAdded",
            "ProxyHost",
            host.Id,
            string.Join(", ", host.DomainNames),
            "Created",
            this.GetCurrentUserId(),
            JsonSerializer.Serialize(new { host.DomainNames, host.ForwardScheme, host.ForwardHost, host.ForwardPort }),
            null,
            this.GetClientIpAddress());

        return CreatedAtAction(nameof(GetProxyHost), new { id = host.Id }, MapToDto(host));
    }

    [HttpPut("{id:int}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> UpdateProxyHost(int id, [FromBody] UpdateProxyHostDto dto)
    {
        // Locations are loaded so that replacing the collection below acts on the tracked rows.
        var host = await context.ProxyHosts.Include(p => p.Locations).FirstOrDefaultAsync(p => p.Id == id);
        if (host == null)
        {
            return NotFound();
        }

        // As in update_proxy_host: null leaves a field as it is, 0 removes a reference, and a
        // domain the host does not have yet is checked against the other hosts.
        var certificateId = dto.CertificateId.HasValue ? (dto.CertificateId == 0 ? null : dto.CertificateId) : host.CertificateId;
        var clientCaCertificateId = dto.ClientCaCertificateId.HasValue ? (dto.ClientCaCertificateId == 0 ? null : dto.ClientCaCertificateId) : host.ClientCaCertificateId;
        // Only domains the host does not already have are checked, ignoring case. With a.com and
        // b.com on the host and a.com and C.com sent, only C.com is checked; a null list checks
        // none.
        var newDomains = (dto.DomainNames ?? Array.Empty<string>()).Except(host.DomainNames, StringComparer.OrdinalIgnoreCase).ToArray();
        var error = await ValidateAsync(newDomains, dto.SslVerifyClient ?? host.SslVerifyClient, clientCaCertificateId, certificateId, dto.ExternalRef);
        if (error != null)
        {
            return BadRequest(new { error });
        }

        // Snapshot of the scalar columns before any change; the undo below writes it back if nginx
        // rejects the new config.
        var originalValues = context.Entry(host).CurrentValues.Clone();
        var previousState = JsonSerializer.Serialize(new { host.DomainNames, host.ForwardScheme, host.ForwardHost, host.ForwardPort, host.Enabled });
        var wasEnabled = host.Enabled;
        // Keeps the old array: the assignment below replaces DomainNames rather than changing it,
        // so DNS integration still sees the domains the host had.
        var previousDomains = host.DomainNames;

        if (dto.DomainNames != null) host.DomainNames = dto.DomainNames;
        if (dto.ForwardScheme != null) host.ForwardScheme = dto.ForwardScheme;
        if (dto.ForwardHost != null) host.ForwardHost = dto.ForwardHost;
        if (dto.ForwardPort.HasValue) host.ForwardPort = dto.ForwardPort.Value;
        if (dto.CachingEnabled.HasValue) host.CachingEnabled = dto.CachingEnabled.Value;
        if (dto.BlockExploits.HasValue) host.BlockExploits = dto.BlockExploits.Value;
        if (dto.AllowWebsocketUpgrade.HasValue) host.AllowWebsocketUpgrade = dto.AllowWebsocketUpgrade.Value;
        if (dto.Http2Support.HasValue) host.Http2Support = dto.Http2Support.Value;
        if (dto.HstsEnabled.HasValue) host.HstsEnabled = dto.HstsEnabled.Value;
        if (dto.HstsSubdomains.HasValue) host.HstsSubdomains = dto.HstsSubdomains.Value;
        if (dto.AdvancedConfig != null) host.AdvancedConfig = dto.AdvancedConfig;
        if (dto.Enabled.HasValue) host.Enabled = dto.Enabled.Value;
        // Always assigned: certificateId already falls back to the host's own value when the body
        // leaves it out.
        host.CertificateId = certificateId;
        if (dto.SslForced.HasValue) host.SslForced = dto.SslForced.Value;
        // Same fallback as the certificate above.
        host.ClientCaCertificateId = clientCaCertificateId;
        if (dto.SslVerifyClient != null) host.SslVerifyClient = dto.SslVerifyClient;
        // 0 clears the access list, as it does for the certificates.
        if (dto.AccessListId.HasValue) host.AccessListId = dto.AccessListId == 0 ? null : dto.AccessListId;
        if (dto.TrafficGateEnabled.HasValue) host.TrafficGateEnabled = dto.TrafficGateEnabled.Value;
        if (dto.MaintenanceMode.HasValue) host.MaintenanceMode = dto.MaintenanceMode.Value;
        if (dto.MaintenanceMessage != null) host.MaintenanceMessage = dto.MaintenanceMessage;
        if (dto.MaintenanceEstimatedEnd.HasValue) host.MaintenanceEstimatedEnd = dto.MaintenanceEstimatedEnd;
        if (dto.UseCustomRateLimit.HasValue) host.UseCustomRateLimit = dto.UseCustomRateLimit.Value;
        if (dto.CustomRequestsPerMinute.HasValue) host.CustomRequestsPerMinute = dto.CustomRequestsPerMinute;
        if (dto.CustomWindowSizeSeconds.HasValue) host.CustomWindowSizeSeconds = dto.CustomWindowSizeSeconds;
        if (dto.CustomWhitelistIps != null) host.CustomWhitelistIps = dto.CustomWhitelistIps;
        if (dto.IsStepCaProxy.HasValue) host.IsStepCaProxy = dto.IsStepCaProxy.Value;
        if (dto.StepCaBackendPort.HasValue) host.StepCaBackendPort = dto.StepCaBackendPort.Value;
        if (dto.UseCustomMaxBodySize.HasValue) host.UseCustomMaxBodySize = dto.UseCustomMaxBodySize.Value;
        if (dto.CustomMaxBodySizeMB.HasValue) host.CustomMaxBodySizeMB = dto.CustomMaxBodySizeMB;
        if (dto.UseCustomTimeouts.HasValue) host.UseCustomTimeouts = dto.UseCustomTimeouts.Value;
        if (dto.CustomConnectTimeoutSeconds.HasValue) host.CustomConnectTimeoutSeconds = dto.CustomConnectTimeoutSeconds;
        if (dto.CustomSendTimeoutSeconds.HasValue) host.CustomSendTimeoutSeconds = dto.CustomSendTimeoutSeconds;
        if (dto.CustomReadTimeoutSeconds.HasValue) host.CustomReadTimeoutSeconds = dto.CustomReadTimeoutSeconds;
        if (dto.EnableRequestBuffering.HasValue) host.EnableRequestBuffering = dto.EnableRequestBuffering.Value;
        if (dto.DisableResponseBuffering.HasValue) host.DisableResponseBuffering = dto.DisableResponseBuffering.Value;
        if (dto.ClientBodyBufferSizeKB.HasValue) host.ClientBodyBufferSizeKB = dto.ClientBodyBufferSizeKB;
        if (dto.ServicePreset != null) host.ServicePreset = dto.ServicePreset;
        if (dto.EnableBlazorWasmOptimization.HasValue) host.EnableBlazorWasmOptimization = dto.EnableBlazorWasmOptimization.Value;
        if (dto.EnableBlazorServerOptimization.HasValue) host.EnableBlazorServerOptimization = dto.EnableBlazorServerOptimization.Value;
        if (dto.EnableFileDownloadOptimization.HasValue) host.EnableFileDownloadOptimization = dto.EnableFileDownloadOptimization.Value;
        if (dto.TorHiddenServiceEnabled.HasValue) host.TorHiddenServiceEnabled = dto.TorHiddenServiceEnabled.Value;
        if (dto.TorOnionAddress != null) host.TorOnionAddress = dto.TorOnionAddress;
        if (dto.TorHiddenServicePort.HasValue) host.TorHiddenServicePort = dto.TorHiddenServicePort;
        if (dto.TorOutboundEnabled.HasValue) host.TorOutboundEnabled = dto.TorOutboundEnabled.Value;
        if (dto.TorRoutingMode != null) host.TorRoutingMode = dto.TorRoutingMode;
        if (dto.TorCircuitCount.HasValue) host.TorCircuitCount = dto.TorCircuitCount;
        if (dto.AutoManageDns.HasValue) host.AutoManageDns = dto.AutoManageDns.Value;
        if (dto.DisableAutoGeneratedLocations.IsSet) host.DisableAutoGeneratedLocations = dto.DisableAutoGeneratedLocations.Value;
        // An empty string clears the reference; null leaves it.
        if (dto.ExternalRef != null) host.ExternalRef = dto.ExternalRef == string.Empty ? null : dto.ExternalRef;
        // A given list replaces all locations; there is no merge by path.
        if (dto.Locations != null) host.Locations = dto.Locations.Select(ToLocation).ToList();
        host.ModifiedAt = DateTime.UtcNow;
        // Saved before the config step because the zone file below is built from the hosts as read
        // back from the database, so unsaved limits would be missed.
        await context.SaveChangesAsync();
        // AccessListId may have changed, so the access list is loaded again for its PassAuth.
        await context.Entry(host).Reference(p => p.AccessList).LoadAsync();

        var configError = await NginxRejection.ApplyAsync(
            nginxConfig,
            async () =>
            {
                // A host switched back on loses its quarantine marker, so its config is written again.
                if (!wasEnabled && host.Enabled)
                {
                    await nginxConfig.ClearQuarantineMarkerAsync(host.Id);
                }

                await nginxConfig.GenerateProxyHostConfigAsync(host);
                await nginxConfig.GenerateRateLimitZonesConfigAsync(await context.ProxyHosts.AsNoTracking().ToListAsync());
                await nginxConfig.TestNginxConfigAsync();
                await nginxConfig.ReloadNginxAsync();
            },
            async () =>
            {
                // As in update_proxy_host, the scalar values are restored and the locations are not.
                context.Entry(host).CurrentValues.SetValues(originalValues);
                await context.SaveChangesAsync();
            });
        if (configError is not null)
        {
            return NginxRejection.Result(configError);
        }

        // As on create, TorBond runs only after nginx accepted the new config.
        await ApplyTorBondAsync(host);
        await dnsIntegration.OnProxyHostUpdatedAsync(host, previousDomains);
        await syncService.SendNotifyAsync("ProxyHost", host.Id, ChangeOperation.Update);
        await auditLog.LogEntityActionAsync(
            "ProxyHostUpdated",
            "ProxyHost",
            host.Id,
            string.Join(", ", host.DomainNames),
            "Updated",
            this.GetCurrentUserId(),
            JsonSerializer.Serialize(new { host.DomainNames, host.ForwardScheme, host.ForwardHost, host.ForwardPort, host.Enabled }),
            previousState,
            this.GetClientIpAddress());

        return NoContent();
    }

    [HttpDelete("{id:int}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> DeleteProxyHost(int id)
    {
        var host = await context.ProxyHosts.FindAsync(id);
        if (host == null)
        {
            return NotFound();
        }

        // Built before the row is removed, for the audit entry.
        var domainNames = string.Join(", ", host.DomainNames);

        var configError = await NginxRejection.ApplyAsync(
            nginxConfig,
            async () =>
            {
                // The file name follows the proxy-host-{id}.conf pattern that the nginx-config
                // endpoint reports. Nothing in the database has changed yet, so the undo is empty.
                await nginxConfig.DeleteConfigAsync($"proxy-host-{id}.conf");
                await nginxConfig.TestNginxConfigAsync();
                await nginxConfig.ReloadNginxAsync();
            },
            () => Task.CompletedTask);
        if (configError is not null)
        {
            return NginxRejection.Result(configError);
        }

        // Only a host that was registered with TorBond has a service name.
        if (host.TorServiceName != null)
        {
            await torService.DisableHiddenServiceAsync(id, host.TorServiceName);
        }

        // The host's DNS records go first: removing the row cascades to their tracking rows.
        await dnsIntegration.OnProxyHostDeletedAsync(id);
        context.ProxyHosts.Remove(host);
        await context.SaveChangesAsync();

        await syncService.SendNotifyAsync("ProxyHost", id, ChangeOperation.Delete);
        // The removed entity still holds its values, which become the audit's previous state.
        await auditLog.LogEntityActionAsync(
            "ProxyHostDeleted",
            "ProxyHost",
            id,
            domainNames,
            "Deleted",
            this.GetCurrentUserId(),
            null,
            JsonSerializer.Serialize(new { host.DomainNames, host.ForwardScheme, host.ForwardHost, host.ForwardPort }),
            this.GetClientIpAddress());

        return NoContent();
    }

    /// <summary>
    /// The onion addresses TorBond published for the host's hidden service; empty when it has none.
    /// </summary>
    [HttpGet("{id:int}/onion-addresses")]
    public async Task<ActionResult<List<string>>> GetOnionAddresses(int id)
    {
        var host = await context.ProxyHosts.FindAsync(id);
        if (host == null)
        {
            return NotFound();
        }

        // No service name means no hidden service was ever registered, so the list is empty.
        return host.TorServiceName == null ? new List<string>() : await torBond.GetOnionAddressesAsync(host.TorServiceName);
    }

    [HttpGet("{id:int}/nginx-config")]
    public async Task<IActionResult> GetNginxConfig(int id)
    {
        // Null when no file exists; the reply then says so instead of failing.
        var content = await nginxConfig.ReadProxyHostConfigAsync(id);
        // The path shown is built from Nginx:ConfigPath with /etc/nginx/conf.d as the default;
        // only the content comes from the service.
        return Ok(new
        {
            exists = content != null,
            content = content ?? string.Empty,
            configPath = Path.Combine(configuration["Nginx:ConfigPath"] ?? "/etc/nginx/conf.d", $"proxy-host-{id}.conf"),
            message = content != null ? "Configuration loaded" : $"No Nginx config file found for proxy host {id}"
        });
    }

    [HttpPost("{id:int}/regenerate")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> RegenerateConfig(int id)
    {
        // Not tracked: nothing is saved, and the relations are what the config is generated from.
        var host = await WithRelations().AsNoTracking().FirstOrDefaultAsync(p => p.Id == id);
        if (host == null)
        {
            return NotFound(new { message = $"Proxy host {id} not found" });
        }

        // Unlike create and update, the rate-limit zones are not rebuilt and nothing in the
        // database needs undoing.
        await nginxConfig.GenerateProxyHostConfigAsync(host);
        await nginxConfig.TestNginxConfigAsync();
        await nginxConfig.ReloadNginxAsync();

        return Ok(new { message = "Configuration regenerated successfully" });
    }

    [HttpPost("regenerate-all")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> RegenerateAllConfigs()
    {
        // Every host file is written first, then the shared zone file from the same list, then one
        // test and one reload for all of them.
        var hosts = await WithRelations().AsNoTracking().ToListAsync();
        foreach (var host in hosts)
        {
            await nginxConfig.GenerateProxyHostConfigAsync(host);
        }

        await nginxConfig.GenerateRateLimitZonesConfigAsync(hosts);
        await nginxConfig.TestNginxConfigAsync();
        await nginxConfig.ReloadNginxAsync();
        // A system-wide event, so there is no entity id.
        await syncService.SendNotifyAsync("System", 0, ChangeOperation.ConfigRegenerated);

        return Ok(new { message = $"Regenerated {hosts.Count} proxy host configurations" });
    }

    [HttpGet("torbond/diagnostics")]
    public async Task<ActionResult<TorBondDiagnostics>> GetTorBondDiagnostics()
    {
        return await torBond.GetDiagnosticsAsync();
    }

    /// <summary>
    /// Sets or clears the external provider reference; an empty string clears it.
    /// </summary>
    [HttpPut("{id:int}/external-ref")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<ProxyHostDto>> SetProxyHostExternalRef(int id, [FromBody] SetProxyHostExternalRefDto dto)
    {
        // Tracked, unlike the reads, because it is saved below; the relations give the returned
        // DTO its names.
        var host = await WithRelations().FirstOrDefaultAsync(p => p.Id == id);
        if (host == null)
        {
            return NotFound();
        }

        // Null and empty differ: null is refused, empty clears.
        if (dto.ExternalRef == null)
        {
            return BadRequest(new { error = "ExternalRef is required (send an empty string to clear it)" });
        }

        if (!ExternalRefValidator.IsValidOrEmpty(dto.ExternalRef))
        {
            return BadRequest(new { error = "ExternalRef must start with 'sd:' and be at most 64 characters" });
        }

        var previousRef = host.ExternalRef;
        host.ExternalRef = dto.ExternalRef == string.Empty ? null : dto.ExternalRef;
        host.ModifiedAt = DateTime.UtcNow;
        // Only the row changes; no nginx config is written.
        await context.SaveChangesAsync();

        await auditLog.LogEntityActionAsync(
            "set-external-ref",
            "ProxyHost",
            host.Id,
            string.Join(", ", host.DomainNames),
            "Updated",
            this.GetCurrentUserId(),
            JsonSerializer.Serialize(new { host.ExternalRef }),
            JsonSerializer.Serialize(new { ExternalRef = previousRef }),
            this.GetClientIpAddress());

        return Ok(MapToDto(host));
    }

    /// <summary>
    /// Switches the Traffic Gate's maintenance page for the host on or off; the gate reads it
    /// from the database, so no nginx config changes.
    /// </summary>
    [HttpPut("{id:int}/maintenance")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> SetMaintenanceMode(int id, [FromBody] SetMaintenanceModeDto dto)
    {
        var host = await context.ProxyHosts.FindAsync(id);
        if (host == null)
        {
            return NotFound();
        }

        // All three are overwritten, not merged with the stored values.
        host.MaintenanceMode = dto.MaintenanceMode;
        host.MaintenanceMessage = dto.MaintenanceMessage;
        host.MaintenanceEstimatedEnd = dto.MaintenanceEstimatedEnd;
        host.ModifiedAt = DateTime.UtcNow;
        // The Traffic Gate reads these from the database, so nothing is regenerated.
        await context.SaveChangesAsync();

        await syncService.SendNotifyAsync("ProxyHost", host.Id, ChangeOperation.Update);
        await auditLog.LogEntityActionAsync(
            "ProxyHostMaintenance",
            "ProxyHost",
            host.Id,
            string.Join(", ", host.DomainNames),
            "Updated",
            this.GetCurrentUserId(),
            JsonSerializer.Serialize(dto),
            null,
            this.GetClientIpAddress());

        return NoContent();
    }

    /// <summary>
    /// The service presets the host editor offers.
    /// </summary>
    [HttpGet("/api/proxy-hosts/presets")]
    public ActionResult<List<PresetDto>> GetPresets()
    {
        // The leading slash in the route drops the controller's api/ProxyHosts prefix, so presets
        // live under a separate path.
        return ProxyHostPresets.Presets.Select(p => new PresetDto
        {
            Key = p.Key,
            Name = p.Value.Name,
            Icon = p.Value.Icon,
            Description = p.Value.Description,
            RecommendedUse = p.Value.RecommendedUse,
            Config = new PresetConfigDto
            {
                EnableRequestBuffering = p.Value.EnableRequestBuffering,
                ClientBodyBufferSizeKB = p.Value.ClientBodyBufferSizeKB,
                SuggestedMaxBodySizeMB = p.Value.SuggestedMaxBodySizeMB,
                SuggestedTimeouts = new TimeoutConfigDto { Connect = p.Value.SuggestedTimeouts.Connect, Send = p.Value.SuggestedTimeouts.Send, Read = p.Value.SuggestedTimeouts.Read },
                AllowWebsocketUpgrade = p.Value.AllowWebsocketUpgrade,
                IsStepCaProxy = p.Value.IsStepCaProxy,
                StepCaBackendPort = p.Value.StepCaBackendPort,
                EnableBlazorWasmOptimization = p.Value.EnableBlazorWasmOptimization,
                EnableBlazorServerOptimization = p.Value.EnableBlazorServerOptimization,
                DisableResponseBuffering = p.Value.DisableResponseBuffering
            }
        }).ToList();
    }

    /// <summary>
    /// Turns outbound routing through Tor on or off for the host.
    /// </summary>
    [HttpPut("/api/proxy-hosts/{id:int}")]
    [Authorize(Roles = "admin,user")]
    public async Task<IActionResult> SetTorbondEnabled(int id, [FromBody] TorbondEnabledRequest request)
    {
        var host = await context.ProxyHosts.FindAsync(id);
        if (host == null)
        {
            return NotFound();
        }

        // The leading slash in the route makes this a separate path from the PUT on
        // api/ProxyHosts/{id}; it sets only this flag and writes no nginx config.
        host.TorOutboundEnabled = request.TorbondEnabled;
        host.ModifiedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();
        await syncService.SendNotifyAsync("ProxyHost", host.Id, ChangeOperation.Update);

        return NoContent();
    }

    /// <summary>
    /// The relations supply the names in the DTO and the certificate and access-list data the
    /// config reads.
    /// </summary>
    private IQueryable<ProxyHost> WithRelations() => context.ProxyHosts
        .Include(p => p.Certificate)
        .Include(p => p.AccessList)
        .Include(p => p.ClientCaCertificate)
        .Include(p => p.Locations);

    /// <summary>
    /// Returns why the host cannot be saved, or null: a domain another host already serves, an
    /// unknown mTLS mode, mTLS without a client CA and a certificate or with an unknown client CA,
    /// or an external reference in the wrong form.
    /// </summary>
    private async Task<string?> ValidateAsync(string[] domainNames, string sslVerifyClient, int? clientCaCertificateId, int? certificateId, string? externalRef)
    {
        // Domains are arrays, so every host is loaded and compared in memory. A create's host is
        // not saved yet, and an update passes only domains the host lacks, so a host never clashes
        // with itself.
        var others = await context.ProxyHosts.AsNoTracking().ToListAsync();
        // The first requested domain any host serves, ignoring case: with a.com and B.com sent and
        // b.com taken, the error names B.com.
        var taken = domainNames.FirstOrDefault(d => others.Any(p => p.DomainNames.Contains(d, StringComparer.OrdinalIgnoreCase)));
        if (taken != null)
        {
            return $"Domain '{taken}' is already assigned to another proxy host";
        }

        // Exact, case-sensitive match: "On" is rejected.
        if (sslVerifyClient is not "off" and not "on" and not "optional" and not "optional_no_ca")
        {
            return $"sslVerifyClient '{sslVerifyClient}' is invalid. Use: off, on, optional, optional_no_ca";
        }

        if (sslVerifyClient != "off" && (!clientCaCertificateId.HasValue || !certificateId.HasValue))
        {
            return "clientCaCertificateId and certificateId are required when sslVerifyClient is not 'off'";
        }

        // The check above guarantees clientCaCertificateId has a value here.
        if (sslVerifyClient != "off" && !await context.ClientCaCertificates.AnyAsync(c => c.Id == clientCaCertificateId))
        {
            return $"Client CA certificate with ID {clientCaCertificateId} does not exist";
        }

        // Same message as the external-ref endpoint gives.
        return ExternalRefValidator.IsValidOrEmpty(externalRef) ? null : "ExternalRef must start with 'sd:' and be at most 64 characters";
    }

    /// <summary>
    /// Registers the host's hidden service with TorBond (through the Tor service, as the Tor pages
    /// do) while it is enabled, storing its onion address, and removes it otherwise; a changed
    /// address is written into the host's nginx config.
    /// </summary>
    private async Task ApplyTorBondAsync(ProxyHost host)
    {
        var previousOnionAddress = host.TorOnionAddress;
        if (host.TorHiddenServiceEnabled)
        {
            // The name is made once from the first domain, or from an empty string when there is
            // none, and kept from then on, also after the service is disabled, so re-enabling
            // reuses it.
            host.TorServiceName ??= torBond.GenerateServiceName(host.DomainNames.FirstOrDefault() ?? string.Empty);
            // Port 80 when none is set, the same default MapToDto reports.
            host.TorOnionAddress = await torService.EnableHiddenServiceAsync(host.Id, host.TorServiceName, host.TorHiddenServicePort ?? 80);
        }
        else if (host.TorServiceName != null)
        {
            // The service name stays on the row; only the onion address is cleared.
            await torService.DisableHiddenServiceAsync(host.Id, host.TorServiceName);
            host.TorOnionAddress = null;
        }

        // Saves the onion address and service name; EF writes nothing when neither changed.
        await context.SaveChangesAsync();
        // The config only needs writing again when the onion address differs from the one it was
        // written with.
        if (host.TorOnionAddress != previousOnionAddress)
        {
            await nginxConfig.GenerateProxyHostConfigAsync(host);
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();
        }
    }

    /// <summary>
    /// No Id is set, so every location becomes a new row.
    /// </summary>
    private static ProxyHostLocation ToLocation(CreateProxyHostLocationDto l) => new()
    {
        Path = l.Path,
        ForwardScheme = l.ForwardScheme,
        ForwardHost = l.ForwardHost,
        ForwardPort = l.ForwardPort,
        AdvancedConfig = l.AdvancedConfig,
        CreatedAt = DateTime.UtcNow
    };

    private static ProxyHostDto MapToDto(ProxyHost p)
    {
        // A null Tor port and circuit count are reported as 80 and 3; the row itself keeps null.
        return new ProxyHostDto(
            p.Id,
            p.DomainNames,
            p.ForwardScheme,
            p.ForwardHost,
            p.ForwardPort,
            p.CachingEnabled,
            p.BlockExploits,
            p.AllowWebsocketUpgrade,
            p.Http2Support,
            p.HstsEnabled,
            p.HstsSubdomains,
            p.AdvancedConfig,
            p.Enabled,
            p.CertificateId,
            p.Certificate?.Name,
            p.SslForced,
            p.ClientCaCertificateId,
            p.ClientCaCertificate?.Name,
            p.SslVerifyClient,
            p.AccessListId,
            p.AccessList?.Name,
            p.TrafficGateEnabled,
            p.MaintenanceMode,
            p.MaintenanceMessage,
            p.MaintenanceEstimatedEnd,
            p.UseCustomRateLimit,
            p.CustomRequestsPerMinute,
            p.CustomWindowSizeSeconds,
            p.CustomWhitelistIps,
            p.IsStepCaProxy,
            p.StepCaBackendPort,
            p.UseCustomMaxBodySize,
            p.CustomMaxBodySizeMB,
            p.UseCustomTimeouts,
            p.CustomConnectTimeoutSeconds,
            p.CustomSendTimeoutSeconds,
            p.CustomReadTimeoutSeconds,
            p.EnableRequestBuffering,
            p.DisableResponseBuffering,
            p.ClientBodyBufferSizeKB,
            p.ServicePreset,
            p.EnableBlazorWasmOptimization,
            p.EnableBlazorServerOptimization,
            p.EnableFileDownloadOptimization,
            p.TorHiddenServiceEnabled,
            p.TorOnionAddress,
            p.TorHiddenServicePort ?? 80,
            p.TorOutboundEnabled,
            p.TorRoutingMode,
            p.TorCircuitCount ?? 3,
            p.AutoManageDns,
            p.DisableAutoGeneratedLocations,
            p.ExternalRef,
            p.Locations.Select(l => new ProxyHostLocationDto(l.Id, l.Path, l.ForwardScheme, l.ForwardHost, l.ForwardPort, l.AdvancedConfig)).ToList(),
            p.CreatedAt,
            p.ModifiedAt);
    }
}

/// <summary>
/// Body of PUT /api/proxy-hosts/{id}: whether the host's outbound traffic goes through Tor.
/// </summary>
public record TorbondEnabledRequest(bool TorbondEnabled);
