/*
 * Stores HAProxy settings as a single row and SNI routes through one EF Core context, and gives
 * callers read, update and validation operations over both. Settings are created with defaults the
 * first time they are read, and later updates copy fields onto that first row. Creating or
 * updating a route first checks the listen port against a fixed reserved set and the Nginx stream
 * ports. It then rejects a hostname already on that port, ignoring case, and clears another
 * default route on the port in the same save. Entities returned by the context are tracked, so
 * field changes are written by the next SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Service for managing HAProxy SNI routing settings and configuration
/// </summary>
public class HaProxySettingsService : IHaProxySettingsService
{
    /// <summary>
    /// All reads and writes go through this context, and entities it returns stay tracked, so
    /// setting their properties is enough for the next SaveChangesAsync to persist them.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<HaProxySettingsService> _logger;

    public HaProxySettingsService(
        ApplicationDbContext context,
        ILogger<HaProxySettingsService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<HaProxySettings> GetSettingsAsync()
    {
        // Settings are treated as one row: the first row is taken with no ordering, and a missing
        // row leads to creating the defaults below.
        var settings = await _context.HaProxySettings.FirstOrDefaultAsync();

        if (settings == null)
        {
            // Create default settings
            settings = new HaProxySettings
            {
                Enabled = false,
                ConfigPath = "/etc/haproxy/haproxy.cfg",
                GlobalMaxConnections = 10000,
                DefaultConnectTimeoutMs = 5000,
                DefaultClientTimeoutMs = 50000,
                DefaultServerTimeoutMs = 50000,
                StatsEnabled = true,
                StatsPort = 8404,
                StatsBindAddress = "127.0.0.1",
                LogConnectionMetadata = false,
                LogRetentionDays = 7,
                RejectUnmatchedSni = true,
                DefaultHealthCheckIntervalSeconds = 5,
                ProcessMode = "auto",
                CreatedAt = DateTime.UtcNow
            };

            // Saved at once, so even a plain read leaves the default row persisted and returns it
            // as a tracked entity.
            _context.HaProxySettings.Add(settings);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Created default HAProxy settings");
        }

        return settings;
    }

    public async Task<HaProxySettings> UpdateSettingsAsync(HaProxySettings settings)
    {
        var existing = await _context.HaProxySettings.FirstOrDefaultAsync();

        if (existing == null)
        {
            _context.HaProxySettings.Add(settings);
        }
        else
        {
            // Update existing settings
            existing.Enabled = settings.Enabled;
            // Field-by-field copy onto the tracked row keeps its Id and CreatedAt; a new
            // HaProxySettings property is only saved if it is also copied here.
            existing.ConfigPath = settings.ConfigPath;
            existing.GlobalMaxConnections = settings.GlobalMaxConnections;
            existing.DefaultConnectTimeoutMs = settings.DefaultConnectTimeoutMs;
            existing.DefaultClientTimeoutMs = settings.DefaultClientTimeoutMs;
            existing.DefaultServerTimeoutMs = settings.DefaultServerTimeoutMs;
            existing.StatsEnabled = settings.StatsEnabled;
            existing.StatsPort = settings.StatsPort;
            existing.StatsBindAddress = settings.StatsBindAddress;
            existing.LogConnectionMetadata = settings.LogConnectionMetadata;
            existing.LogRetentionDays = settings.LogRetentionDays;
            existing.RejectUnmatchedSni = settings.RejectUnmatchedSni;
            existing.DefaultHealthCheckIntervalSeconds = settings.DefaultHealthCheckIntervalSeconds;
            existing.ProcessMode = settings.ProcessMode;
            existing.ModifiedAt = DateTime.UtcNow;

            // Reassigned so the log line and the return value show the tracked row rather than the
            // caller's object.
            settings = existing;
        }

        await _context.SaveChangesAsync();
        _logger.LogInformation("Updated HAProxy settings (Enabled: {Enabled})", settings.Enabled);

        return settings;
    }

    public async Task SetEnabledAsync(bool enabled)
    {
        // Going through GetSettingsAsync means that with no row yet, the defaults are inserted and
        // saved first, and then saved again with the new flag.
        var settings = await GetSettingsAsync();
        settings.Enabled = enabled;
        settings.ModifiedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        _logger.LogInformation("HAProxy integration {Status}", enabled ? "enabled" : "disabled");
    }

    public async Task<bool> IsEnabledAsync()
    {
        // Unlike GetSettingsAsync this never creates a row; a missing row reads as disabled.
        var settings = await _context.HaProxySettings.FirstOrDefaultAsync();
        return settings?.Enabled ?? false;
    }

    public async Task<int> PurgeOldLogsAsync()
    {
        _logger.LogInformation("Purge old logs called - no-op until logging table is implemented");
        // Returns 0 every time and touches no data.
        return await Task.FromResult(0);
    }

    // ========== SNI ROUTE CRUD OPERATIONS ==========

    public async Task<List<SniRoute>> GetAllRoutesAsync()
    {
        // Loads Certificate and User, ordered by port and then hostname, so routes on 8443 come
        // before those on 9443 and are alphabetical within a port.
        return await _context.SniRoutes
            .Include(r => r.Certificate)
            .Include(r => r.User)
            .OrderBy(r => r.ListenPort)
            .ThenBy(r => r.SniHostname)
            .ToListAsync();
    }

    public async Task<List<SniRoute>> GetEnabledRoutesAsync()
    {
        // Only Certificate is loaded here, so User stays unloaded on these routes.
        return await _context.SniRoutes
            .Include(r => r.Certificate)
            .Where(r => r.Enabled)
            .OrderBy(r => r.ListenPort)
            .ThenBy(r => r.SniHostname)
            .ToListAsync();
    }

    public async Task<SniRoute?> GetRouteByIdAsync(int id)
    {
        // Returns null when no route has this id.
        return await _context.SniRoutes
            .Include(r => r.Certificate)
            .Include(r => r.User)
            .FirstOrDefaultAsync(r => r.Id == id);
    }

    public async Task<SniRoute> CreateRouteAsync(SniRoute route)
    {
        // Validate port availability
        var (isValid, errorMessage) = await ValidatePortAsync(route.ListenPort);
        // The port check runs before the duplicate check, so a reserved or stream-used port throws
        // even if the hostname is also taken.
        if (!isValid)
        {
            throw new InvalidOperationException(errorMessage);
        }

        // Check for duplicate SNI hostname on same port
        var existing = await _context.SniRoutes
            .AnyAsync(r => r.ListenPort == route.ListenPort &&
                          r.SniHostname.ToLower() == route.SniHostname.ToLower());

        // Both sides are lower-cased, so "Api.Host" and "api.host" on the same port count as
        // duplicates, while the same hostname on another port is allowed.
        if (existing)
        {
            throw new InvalidOperationException($"SNI hostname '{route.SniHostname}' already exists on port {route.ListenPort}");
        }

        // If marking as default, clear default flag from other routes on this port
        if (route.IsDefault)
        {
            // Only the first current default found is cleared; the change is tracked and written
            // in the same SaveChangesAsync as the insert.
            var currentDefault = await _context.SniRoutes
                .FirstOrDefaultAsync(r => r.ListenPort == route.ListenPort && r.IsDefault);

            if (currentDefault != null)
            {
                currentDefault.IsDefault = false;
            }
        }

        // Any CreatedAt the caller set is overwritten.
        route.CreatedAt = DateTime.UtcNow;
        _context.SniRoutes.Add(route);
        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Created SNI route: {Hostname} on port {Port} -> {Backend}:{BackendPort}",
            route.SniHostname, route.ListenPort, route.BackendHost, route.BackendPort);

        return route;
    }

    public async Task<SniRoute> UpdateRouteAsync(SniRoute route)
    {
        // FindAsync looks up by primary key and returns a tracked entity without navigations; that
        // entity, not the argument, is what gets changed and saved.
        var existing = await _context.SniRoutes.FindAsync(route.Id);
        if (existing == null)
        {
            throw new InvalidOperationException($"SNI route with ID {route.Id} not found");
        }

        // If port is changing, validate new port
        if (existing.ListenPort != route.ListenPort)
        {
            // The port is only checked when it changes, so an unchanged port is not rechecked
            // against reserved ports or Nginx streams.
            var (isValid, errorMessage) = await ValidatePortAsync(route.ListenPort, route.Id);
            if (!isValid)
            {
                throw new InvalidOperationException(errorMessage);
            }
        }

        // Check for duplicate SNI hostname on same port (excluding this route)
        var duplicate = await _context.SniRoutes
            .AnyAsync(r => r.Id != route.Id &&
                          r.ListenPort == route.ListenPort &&
                          r.SniHostname.ToLower() == route.SniHostname.ToLower());

        // The route's own Id is excluded, so saving it with its current hostname does not collide
        // with itself.
        if (duplicate)
        {
            throw new InvalidOperationException($"SNI hostname '{route.SniHostname}' already exists on port {route.ListenPort}");
        }

        // If marking as default, clear default flag from other routes on this port
        if (route.IsDefault)
        {
            // Excludes this route so it is not found as the other default; its own IsDefault is
            // set in the field copy below.
            var currentDefault = await _context.SniRoutes
                .FirstOrDefaultAsync(r => r.Id != route.Id &&
                                        r.ListenPort == route.ListenPort &&
                                        r.IsDefault);

            if (currentDefault != null)
            {
                currentDefault.IsDefault = false;
            }
        }

        // Update fields
        existing.ListenPort = route.ListenPort;
        // Every field is overwritten from the argument, so the caller must send the full route;
        // CreatedAt is not copied and stays as stored.
        existing.SniHostname = route.SniHostname;
        existing.BackendHost = route.BackendHost;
        existing.BackendPort = route.BackendPort;
        existing.BackendProtocol = route.BackendProtocol;
        existing.TerminateTls = route.TerminateTls;
        existing.CertificateId = route.CertificateId;
        existing.IsDefault = route.IsDefault;
        existing.MaxConnections = route.MaxConnections;
        existing.ConnectTimeoutSeconds = route.ConnectTimeoutSeconds;
        existing.TimeoutSeconds = route.TimeoutSeconds;
        existing.HealthCheckIntervalSeconds = route.HealthCheckIntervalSeconds;
        existing.HealthCheckType = route.HealthCheckType;
        existing.Label = route.Label;
        existing.Enabled = route.Enabled;
        existing.ModifiedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Updated SNI route {Id}: {Hostname} on port {Port}",
            route.Id, route.SniHostname, route.ListenPort);

        // Returns the tracked entity with ModifiedAt set, not the object passed in.
        return existing;
    }

    public async Task DeleteRouteAsync(int id)
    {
        // A missing id throws instead of returning quietly.
        var route = await _context.SniRoutes.FindAsync(id);
        if (route == null)
        {
            throw new InvalidOperationException($"SNI route with ID {id} not found");
        }

        _context.SniRoutes.Remove(route);
        await _context.SaveChangesAsync();

        // The log uses values from the removed entity still in memory after the save.
        _logger.LogInformation(
            "Deleted SNI route {Id}: {Hostname} on port {Port}",
            id, route.SniHostname, route.ListenPort);
    }

    // ========== PORT VALIDATION ==========

    // Reserved ports managed by system
    private static readonly HashSet<int> ReservedPorts = new() { 80, 443, 81, 5000, 5001, 5002 };

    /// <summary>
    /// Returns a failure message for the first match in order: the reserved set, then any Nginx
    /// stream on the port. For example, 443 gives the reserved message, 8443 with a stream on 8443
    /// gives the stream message, and an otherwise free port gives (true, null). Other SNI routes on
    /// the port never make it fail.
    /// </summary>
    public async Task<(bool available, string? message)> ValidatePortAsync(int port, int? excludeRouteId = null)
    {
        // Check reserved ports
        if (ReservedPorts.Contains(port))
        {
            return (false, $"Port {port} is reserved for system services (Nginx, API, Web UI)");
        }

        // Check for Nginx stream conflicts
        var nginxConflict = await _context.Streams
            .AnyAsync(s => s.IncomingPort == port);

        if (nginxConflict)
        {
            return (false, $"Port {port} is already used by an Nginx stream proxy");
        }

        // SNI ports CAN share with other SNI routes (that's the whole point)

        return (true, null);
    }

    public async Task<Dictionary<int, List<SniRoute>>> GetRoutesByPortAsync()
    {
        // Only enabled routes, already sorted by port and hostname; GroupBy keeps that order
        // inside each group, so each list is hostname-sorted. Ports with only disabled routes are
        // absent, and no enabled routes gives an empty dictionary.
        var routes = await GetEnabledRoutesAsync();

        return routes
            .GroupBy(r => r.ListenPort)
            .ToDictionary(g => g.Key, g => g.ToList());
    }
}
