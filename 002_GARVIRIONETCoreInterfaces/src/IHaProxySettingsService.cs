using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// DeleteRouteAsync only removes the record, so regenerate the HAProxy config afterwards or the
/// running config still holds the route. ValidatePortAsync takes excludeRouteId so an updated route
/// can keep its own port. GetSettingsAsync creates defaults when none exist.
/// </summary>
public interface IHaProxySettingsService
{
    /// <summary>
    /// Get HAProxy settings (creates default if not exists).
    /// </summary>
    Task<HaProxySettings> GetSettingsAsync();

    /// <summary>
    /// Update HAProxy settings.
    /// </summary>
    Task<HaProxySettings> UpdateSettingsAsync(HaProxySettings settings);

    /// <summary>
    /// Quick toggle: enable or disable the SNI router.
    /// </summary>
    Task SetEnabledAsync(bool enabled);

    /// <summary>
    /// Check if the SNI router feature is currently enabled.
    /// </summary>
    Task<bool> IsEnabledAsync();

    /// <summary>
    /// Purge SNI log entries older than the configured retention period.
    /// </summary>
    Task<int> PurgeOldLogsAsync();

    // ========== SNI ROUTES ==========

    /// <summary>
    /// Get all SNI routes.
    /// </summary>
    Task<List<SniRoute>> GetAllRoutesAsync();

    /// <summary>
    /// Get all enabled SNI routes.
    /// </summary>
    Task<List<SniRoute>> GetEnabledRoutesAsync();

    /// <summary>
    /// Get an SNI route by ID.
    /// </summary>
    Task<SniRoute?> GetRouteByIdAsync(int id);

    /// <summary>
    /// Create a new SNI route.
    /// </summary>
    Task<SniRoute> CreateRouteAsync(SniRoute route);

    /// <summary>
    /// Update an existing SNI route.
    /// </summary>
    Task<SniRoute> UpdateRouteAsync(SniRoute route);

    /// <summary>
    /// Delete an SNI route (does NOT regenerate config — caller should call RegenerateConfigAsync after).
    /// </summary>
    Task DeleteRouteAsync(int id);

    /// <summary>
    /// Validate a port and return which type can use it.
    /// </summary>
    Task<(bool available, string message)> ValidatePortAsync(int port, int? excludeRouteId = null);

    /// <summary>
    /// Get all port-to-type mappings from enabled routes (for port sharing validation).
    /// </summary>
    Task<Dictionary<int, List<SniRoute>>> GetRoutesByPortAsync();
}
