using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// GenerateConfigAsync only builds text from the routes and settings passed in.
/// RegenerateConfigAsync loads the enabled routes itself, writes haproxy.cfg and reloads. Deleting
/// a route goes through DeleteRouteAndRegenerateAsync so the config can still be produced once the
/// last route is gone.
/// </summary>
public interface IHaProxyConfigService
{
    /// <summary>
    /// Generate haproxy.cfg content from the current SNI routes and settings.
    /// </summary>
    Task<string> GenerateConfigAsync(IEnumerable<SniRoute> routes, HaProxySettings settings);

    /// <summary>
    /// Regenerate and write haproxy.cfg from all enabled routes, then reload.
    /// This is the main sync method called after any SNI route CRUD.
    /// </summary>
    Task RegenerateConfigAsync();

    /// <summary>
    /// Regenerate config excluding a specific route (for failback when last route is deleted).
    /// </summary>
    Task DeleteRouteAndRegenerateAsync(int routeId);

    /// <summary>
    /// Test if the current config is valid via haproxy -c.
    /// </summary>
    Task<(bool success, string output)> TestConfigAsync();

    /// <summary>
    /// Signal HAProxy to reload (HUP or systemctl reload depending on OS).
    /// </summary>
    Task ReloadAsync();

    /// <summary>
    /// Check if HAProxy is installed on the system.
    /// </summary>
    Task<bool> IsInstalledAsync();

    /// <summary>
    /// Get the HAProxy version string.
    /// </summary>
    Task<string> GetVersionAsync();

    /// <summary>
    /// Get detailed status information about HAProxy service.
    /// </summary>
    Task<HaProxyStatus> GetStatusAsync();

    /// <summary>
    /// Start the HAProxy service.
    /// </summary>
    Task StartAsync();

    /// <summary>
    /// Stop the HAProxy service.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Restart (or full reload) the HAProxy service.
    /// </summary>
    Task RestartAsync();

    /// <summary>
    /// Stream live connection/bandwidth stats from HAProxy's stats socket.
    /// </summary>
    Task<HaProxyStats> GetLiveStatsAsync();
}
