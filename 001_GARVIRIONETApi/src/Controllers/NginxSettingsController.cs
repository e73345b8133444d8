/*
 * Exposes the global nginx default settings and the managed nginx config files over an authorized
 * HTTP API. A settings update validates four numeric ranges, saves the new values, then
 * regenerates the config of every enabled proxy host, tests it and reloads nginx. If nginx rejects
 * the result, a rollback callback saves the earlier values again. The listing endpoint builds one
 * entry per global file and per database row of each host and stream type, and marks whether that
 * file is on disk. The read endpoint accepts only file names matching a fixed pattern before
 * asking the config service for the content.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Api.Extensions;
using GARVIRIO.NET.Api.Filters;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Exceptions;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// Controller for managing global nginx default settings
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public partial class NginxSettingsController : ControllerBase
{
    /// <summary>
    /// Reads and saves the single settings record; UpdateSettings calls it for the new values and
    /// again for the rollback.
    /// </summary>
    private readonly INginxSettingsService nginxSettingsService;
    /// <summary>
    /// Writes, tests, reloads, lists and reads nginx config files; every endpoint except
    /// GetSettings goes through it.
    /// </summary>
    private readonly INginxConfigService nginxConfigService;
    /// <summary>
    /// Queried directly for proxy, redirection, dead host and stream rows, separately from the
    /// settings service.
    /// </summary>
    private readonly ApplicationDbContext context;
    private readonly IAuditLogService auditLog;
    /// <summary>
    /// Supplies "Nginx:ConfigPath"; when that key is unset both file endpoints use
    /// "/etc/nginx/conf.d".
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
    private readonly ILogger<NginxSettingsController> logger;

    /// <summary>
    /// Anchored at both ends and allowing no slash, so only a bare name such as
    /// "proxy-host-12.conf" or "nginx.conf" matches; "../x.conf" and "sub/nginx.conf" fail.
    /// Numbered names need at least one digit, and the match is case-sensitive.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(proxy-host-\d+\.conf|redirection-host-\d+\.conf|dead-host-\d+\.conf|stream-\d+\.conf|00-default\.conf|rate-limit-zones\.conf|access-list-\d+\.conf|nginx\.conf)$")]
    private static partial System.Text.RegularExpressions.Regex AllowedConfigFileNameRegex();

    /// <summary>
    /// All dependencies come from dependency injection; nothing here checks them for null.
    /// </summary>
    public NginxSettingsController(
        INginxSettingsService nginxSettingsService,
        INginxConfigService nginxConfigService,
        ApplicationDbContext context,
        IAuditLogService auditLog,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<NginxSettingsController> logger)
    {
        this.nginxSettingsService = nginxSettingsService;
        this.nginxConfigService = nginxConfigService;
        this.context = context;
        this.auditLog = auditLog;
        this.configuration = configuration;
        this.logger = logger;
    }

    /// <summary>
    /// Get nginx default settings
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<NginxSettingsDto>> GetSettings()
    {
        try
        {
            // Any failure here, including one from the service, becomes a 500 with a generic
            // message; details go only to the log.
            var settings = await nginxSettingsService.GetSettingsAsync();
            return Ok(MapToDto(settings));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting nginx settings");
            return StatusCode(500, new { message = "Failed to get nginx settings" });
        }
    }

    /// <summary>
    /// Update nginx default settings
    /// </summary>
    [HttpPut]
    [Authorize(Roles = "admin,user")]
    public async Task<ActionResult<NginxSettingsDto>> UpdateSettings([FromBody] NginxSettingsDto dto)
    {
        // Each range is inclusive: 1 and 3600 pass, 0 and 3601 get a 400 before anything is read
        // or saved. The two boolean defaults are not checked.
        if (dto.DefaultConnectTimeoutSeconds < 1 || dto.DefaultConnectTimeoutSeconds > 3600)
        {
            return BadRequest(new { message = "Connect timeout must be between 1 and 3600 seconds" });
        }

        if (dto.DefaultSendTimeoutSeconds < 1 || dto.DefaultSendTimeoutSeconds > 3600)
        {
            return BadRequest(new { message = "Send timeout must be between 1 and 3600 seconds" });
        }

        if (dto.DefaultReadTimeoutSeconds < 1 || dto.DefaultReadTimeoutSeconds > 3600)
        {
            return BadRequest(new { message = "Read timeout must be between 1 and 3600 seconds" });
        }

        if (dto.DefaultMaxBodySizeMB < 1 || dto.DefaultMaxBodySizeMB > 10000)
        {
            return BadRequest(new { message = "Max body size must be between 1 and 10000 MB" });
        }

        try
        {
            // Capture old state before updating
            var existing = await nginxSettingsService.GetSettingsAsync();
            // Only the four numeric fields go into the audit "previous" JSON, mirroring the "new"
            // JSON written further down.
            var previousState = System.Text.Json.JsonSerializer.Serialize(new
            {
                existing.DefaultConnectTimeoutSeconds,
                existing.DefaultSendTimeoutSeconds,
                existing.DefaultReadTimeoutSeconds,
                existing.DefaultMaxBodySizeMB
            });
            // Keeps every field, booleans and timestamps included, so the rollback callback
            // restores the whole record, not just the four audited numbers.
            var previousValues = MapToDto(existing);

            // Built from the request body as sent, so Id, CreatedAt and ModifiedAt come from the
            // client DTO.
            var entity = MapToEntity(dto);
            // The new values are saved before any config is generated, so the regeneration below
            // reads them.
            var updated = await nginxSettingsService.UpdateSettingsAsync(entity);

            // Regenerate all proxy host configs with new defaults. If nginx rejects the
            // regenerated configs (e.g. deprecated directives produced by a new default),
            // revert the settings back to their previous values — otherwise the active
            // config would be overwritten on disk with the failing config while the nginx
            // process is still running on the old one. The next reload-triggering edit
            // would then fail and effectively brick the host.
            try
            {
                // Use optimized single query with includes
                var allProxyHosts = await context.ProxyHosts
                    .Include(p => p.AccessList)
                    .Include(p => p.Locations)
                    .Where(p => p.Enabled)
                    .ToListAsync();

                // The second argument does the work and the third restores the earlier values. A
                // non-null result means nginx refused the change and carries RolledBack and
                // NginxOutput for the log and the response.
                var rejection = await NginxRejection.ApplyAsync(
                    nginxConfigService,
                    async () =>
                    {
                        // Only hosts with Enabled set are loaded, so disabled hosts keep whatever
                        // config file they already have.
                        foreach (var proxyHost in allProxyHosts)
                        {
                            await nginxConfigService.GenerateProxyHostConfigAsync(proxyHost);
                        }

                        // Testing comes before reloading so that a config nginx would reject is
                        // not loaded into the running process.
                        await nginxConfigService.TestNginxConfigAsync();
                        await nginxConfigService.ReloadNginxAsync();
                    },
                    () => nginxSettingsService.UpdateSettingsAsync(MapToEntity(previousValues)));

                // In this case no audit entry is written, since the method returns before the
                // audit call.
                if (rejection != null)
                {
                    logger.LogWarning("nginx rejected the nginx settings update (rolledBack={RolledBack}); settings restored: {Output}", rejection.RolledBack, rejection.NginxOutput);
                    // The HTTP response for the rejection is built by NginxRejection from the same
                    // object.
                    return NginxRejection.Result(rejection);
                }

                logger.LogInformation("Regenerated {Count} proxy host configurations after nginx settings update", allProxyHosts.Count);
            }
            catch (Exception ex)
            {
                // Other failures during regeneration are only logged. The saved settings stay in
                // place, the audit entry is still written and the caller still gets 200 with the
                // updated values.
                logger.LogError(ex, "Failed to update nginx configuration after settings change");
            }

            // Audit log
            await auditLog.LogConfigurationChangeAsync(
                "NginxSettingsUpdated",
                "NginxSettings",
                this.GetCurrentUserId(),
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    updated.DefaultConnectTimeoutSeconds,
                    updated.DefaultSendTimeoutSeconds,
                    updated.DefaultReadTimeoutSeconds,
                    updated.DefaultMaxBodySizeMB
                }),
                previousState,
                this.GetClientIpAddress());

            // Echoes the record returned by the service, which may differ from the request, for
            // example in ModifiedAt.
            return Ok(MapToDto(updated));
        }
        catch (Exception ex)
        {
            // Reached when loading, saving or audit logging throws; a failure during regeneration
            // is caught by the inner handler and does not get here.
            logger.LogError(ex, "Error updating nginx settings");
            return StatusCode(500, new { message = "Failed to update nginx settings" });
        }
    }

    // Mapping methods only - Business logic is in NginxSettingsService
    private static NginxSettingsDto MapToDto(NginxSettings entity)
    {
        // Copies all nine fields one by one; MapToEntity is its mirror, so a field added to one
        // needs adding to the other or it is lost on update or rollback.
        return new NginxSettingsDto
        {
            Id = entity.Id,
            DefaultConnectTimeoutSeconds = entity.DefaultConnectTimeoutSeconds,
            DefaultSendTimeoutSeconds = entity.DefaultSendTimeoutSeconds,
            DefaultReadTimeoutSeconds = entity.DefaultReadTimeoutSeconds,
            DefaultMaxBodySizeMB = entity.DefaultMaxBodySizeMB,
            DefaultBlazorWasmOptimization = entity.DefaultBlazorWasmOptimization,
            DefaultDisableAutoGeneratedLocations = entity.DefaultDisableAutoGeneratedLocations,
            CreatedAt = entity.CreatedAt,
            ModifiedAt = entity.ModifiedAt
        };
    }

    /// <summary>
    /// Used both for the request body and for rebuilding the previous state during rollback.
    /// </summary>
    private static NginxSettings MapToEntity(NginxSettingsDto dto)
    {
        return new NginxSettings
        {
            Id = dto.Id,
            DefaultConnectTimeoutSeconds = dto.DefaultConnectTimeoutSeconds,
            DefaultSendTimeoutSeconds = dto.DefaultSendTimeoutSeconds,
            DefaultReadTimeoutSeconds = dto.DefaultReadTimeoutSeconds,
            DefaultMaxBodySizeMB = dto.DefaultMaxBodySizeMB,
            DefaultBlazorWasmOptimization = dto.DefaultBlazorWasmOptimization,
            DefaultDisableAutoGeneratedLocations = dto.DefaultDisableAutoGeneratedLocations,
            CreatedAt = dto.CreatedAt,
            ModifiedAt = dto.ModifiedAt
        };
    }

    /// <summary>
    /// List all nginx config files that GARVIRIO.NET manages. The list includes global files
    /// (nginx.conf, 00-default.conf, rate-limit-zones.conf) and per-host / per-stream files
    /// derived from the current database.
    /// </summary>
    [HttpGet("config-files")]
    public async Task<ActionResult<NginxConfigFileListResponse>> ListConfigFiles()
    {
        try
        {
            // With the default path, nginx.conf is expected one directory up, in /etc/nginx, and
            // every other file in /etc/nginx/conf.d.
            var configPath = configuration["Nginx:ConfigPath"] ?? "/etc/nginx/conf.d";
            // One directory listing is turned into a hash set so each per-entity existence check
            // below is a lookup rather than a disk probe.
            var onDisk = await nginxConfigService.ListConfigFilesOnDiskAsync();
            var onDiskHash = onDisk.ToHashSet();
            var response = new NginxConfigFileListResponse();

            // Each entry is a file name followed by a label appended to form the display name.
            string[][] globalFiles = [
                ["nginx.conf", " (main)"],
                ["00-default.conf", " (default server)"],
                ["rate-limit-zones.conf", " (rate limiting)"]
            ];
            foreach (var globalConfigEntry in globalFiles)
            {
                // The length check lets an entry without a label fall back to an empty suffix.
                var (globalFile, suffix) = (globalConfigEntry[0], globalConfigEntry.Length >= 2 ? globalConfigEntry[1] : string.Empty);
                // Example: configPath "/etc/nginx/conf.d" has parent "/etc/nginx", giving
                // "/etc/nginx/nginx.conf"; if the path has no parent, "/etc/nginx" is used.
                var path = globalFile == "nginx.conf"
                    ? Path.Combine(Path.GetDirectoryName(configPath) ?? "/etc/nginx", "nginx.conf")
                    : Path.Combine(configPath, globalFile);
                // Global files are checked directly on disk, not against the listing, because
                // nginx.conf lives outside configPath.
                var exists = System.IO.File.Exists(path);
                response.GlobalFiles.Add(new NginxConfigFileEntry
                {
                    FileName = globalFile,
                    DisplayName = globalFile + suffix,
                    Category = "Global",
                    ExistsOnDisk = exists,
                    LastModifiedUtc = exists ? System.IO.File.GetLastWriteTimeUtc(path) : null
                });
            }

            // All proxy hosts are listed, disabled ones included, ordered by Id, with only the two
            // columns needed for naming.
            var proxyHosts = await context.ProxyHosts
                .OrderBy(p => p.Id)
                .Select(p => new { p.Id, p.DomainNames })
                .ToListAsync();
            foreach (var proxyHost in proxyHosts)
            {
                var fileName = $"proxy-host-{proxyHost.Id}.conf";
                var path = Path.Combine(configPath, fileName);
                // A host without a file on disk still gets an entry, with ExistsOnDisk false and
                // no timestamp.
                var exists = onDiskHash.Contains(fileName);
                // Shows at most two domains plus a count of the rest:
                // ["a.com","b.com","c.com","d.com"] gives "a.com, b.com +2", so the display name
                // is "proxy-host-7.conf (a.com, b.com +2)". An empty array gives
                // "proxy-host-7.conf ()".
                var suffix = string.Join(", ", proxyHost.DomainNames.Take(2));
                if (proxyHost.DomainNames.Length > 2)
                {
                    suffix += $" +{proxyHost.DomainNames.Length - 2}";
                }

                response.ProxyHosts.Add(new NginxConfigFileEntry
                {
                    FileName = fileName,
                    DisplayName = $"{fileName} ({suffix})",
                    Category = "ProxyHost",
                    EntityId = proxyHost.Id,
                    ExistsOnDisk = exists,
                    LastModifiedUtc = exists && System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : null
                });
            }

            // Same naming, suffix and existence rules as proxy hosts, under the
            // "redirection-host-" prefix.
            var redirectionHosts = await context.RedirectionHosts
                .OrderBy(r => r.Id)
                .Select(r => new { r.Id, r.DomainNames })
                .ToListAsync();
            foreach (var redirectionHost in redirectionHosts)
            {
                var fileName = $"redirection-host-{redirectionHost.Id}.conf";
                var path = Path.Combine(configPath, fileName);
                var exists = onDiskHash.Contains(fileName);
                var suffix = string.Join(", ", redirectionHost.DomainNames.Take(2));
                if (redirectionHost.DomainNames.Length > 2)
                {
                    suffix += $" +{redirectionHost.DomainNames.Length - 2}";
                }

                response.RedirectionHosts.Add(new NginxConfigFileEntry
                {
                    FileName = fileName,
                    DisplayName = $"{fileName} ({suffix})",
                    Category = "RedirectionHost",
                    EntityId = redirectionHost.Id,
                    ExistsOnDisk = exists,
                    LastModifiedUtc = exists && System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : null
                });
            }

            // Same rules again for dead hosts, under the "dead-host-" prefix.
            var deadHosts = await context.DeadHosts
                .OrderBy(d => d.Id)
                .Select(d => new { d.Id, d.DomainNames })
                .ToListAsync();
            foreach (var deadHost in deadHosts)
            {
                var fileName = $"dead-host-{deadHost.Id}.conf";
                var path = Path.Combine(configPath, fileName);
                var exists = onDiskHash.Contains(fileName);
                var suffix = string.Join(", ", deadHost.DomainNames.Take(2));
                if (deadHost.DomainNames.Length > 2)
                {
                    suffix += $" +{deadHost.DomainNames.Length - 2}";
                }

                response.DeadHosts.Add(new NginxConfigFileEntry
                {
                    FileName = fileName,
                    DisplayName = $"{fileName} ({suffix})",
                    Category = "DeadHost",
                    EntityId = deadHost.Id,
                    ExistsOnDisk = exists,
                    LastModifiedUtc = exists && System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : null
                });
            }

            // Streams have no domain names, so their label shows the route instead, e.g.
            // "stream-3.conf (:8443 -> backend:443)".
            var streams = await context.Streams
                .OrderBy(s => s.Id)
                .Select(s => new { s.Id, s.IncomingPort, s.ForwardingHost, s.ForwardingPort })
                .ToListAsync();
            foreach (var streamProxy in streams)
            {
                var fileName = $"stream-{streamProxy.Id}.conf";
                var path = Path.Combine(configPath, fileName);
                var exists = onDiskHash.Contains(fileName);
                response.Streams.Add(new NginxConfigFileEntry
                {
                    FileName = fileName,
                    DisplayName = $"{fileName} (:{streamProxy.IncomingPort} -> {streamProxy.ForwardingHost}:{streamProxy.ForwardingPort})",
                    Category = "Stream",
                    EntityId = streamProxy.Id,
                    ExistsOnDisk = exists,
                    LastModifiedUtc = exists && System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : null
                });
            }

            return Ok(response);
        }
        catch (Exception ex)
        {
            // Any database or file-system error in the listing fails the whole request, so no
            // partial list is returned.
            logger.LogError(ex, "Error listing nginx config files");
            return StatusCode(500, new { message = "Failed to list config files" });
        }
    }

    /// <summary>
    /// Get the raw content of a specific nginx config file. The <paramref name="fileName"/>
    /// must be a known GARVIRIO.NET config name (no path traversal allowed).
    /// </summary>
    [HttpGet("config-files/{fileName}")]
    public async Task<ActionResult> GetConfigFile(string fileName)
    {
        // The pattern is checked before any path is built, so a path is only ever formed from an
        // allowed bare name.
        if (string.IsNullOrWhiteSpace(fileName) || !AllowedConfigFileNameRegex().IsMatch(fileName))
        {
            return BadRequest(new { message = "Invalid config file name. Only known nginx config filenames are allowed." });
        }

        try
        {
            var configPath = configuration["Nginx:ConfigPath"] ?? "/etc/nginx/conf.d";
            string fullPath;
            // Mirrors the nginx.conf placement used in ListConfigFiles so both endpoints report
            // the same location.
            if (fileName.Equals("nginx.conf", StringComparison.OrdinalIgnoreCase))
            {
                var parentDir = Path.GetDirectoryName(configPath) ?? "/etc/nginx";
                fullPath = Path.Combine(parentDir, "nginx.conf");
            }
            else
            {
                fullPath = Path.Combine(configPath, fileName);
            }

            // The content is fetched by file name through the service, so fullPath is only
            // reported back to the caller and is not what gets read here.
            var content = await nginxConfigService.ReadConfigFileAsync(fileName);
            // A missing file still returns 200, with exists false and empty content.
            return Ok(new { exists = content != null, content = content ?? string.Empty, configPath = fullPath, message = content != null ? "Configuration file loaded successfully" : "Configuration file does not exist on disk" });
        }
        catch (Exception ex)
        {
            // The file name is safe to log here because it already passed the pattern check.
            logger.LogError(ex, "Error reading config file {FileName}", fileName);
            return StatusCode(500, new { message = "Failed to read config file" });
        }
    }
}
