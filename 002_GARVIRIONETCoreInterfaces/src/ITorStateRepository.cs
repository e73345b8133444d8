namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Interface for persisting Tor desired state in the database.
/// This ensures Tor can auto-start after crashes or restarts.
/// </summary>
public interface ITorStateRepository
{
    /// <summary>
    /// Check if Tor should be running based on desired state from database.
    /// </summary>
    Task<bool> ShouldAutoStartAsync();

    /// <summary>
    /// Save the desired Tor state (running/stopped) to database.
    /// Called by TorManager when Start() or Stop() is called.
    /// </summary>
    Task SaveRunningStateAsync(bool isRunning);

    /// <summary>
    /// Check if Tor gateway mode is enabled.
    /// </summary>
    Task<bool> GetGatewayModeEnabledAsync();

    /// <summary>
    /// Try to check if Tor gateway mode is enabled, returning null if setting not found.
    /// </summary>
    Task<bool?> TryGetGatewayModeEnabledAsync();

    /// <summary>
    /// Save Tor gateway mode setting.
    /// </summary>
    Task SaveGatewayModeAsync(bool enabled);

    /// <summary>
    /// Get a system setting by key.
    /// </summary>
    Task<string?> GetSettingAsync(string key, string? defaultValue = null);

    /// <summary>
    /// Save a system setting.
    /// </summary>
    Task SaveSettingAsync(string key, string value);

    /// <summary>
    /// Check if Tor is explicitly enabled (Bond config) vs just gateway mode.
    /// </summary>
    Task<bool> GetTorEnabledAsync();

    /// <summary>
    /// Try to check if Tor is explicitly enabled (Bond config), returning null if setting not found.
    /// </summary>
    Task<bool?> TryGetTorEnabledAsync();

    /// <summary>
    /// Save Tor explicitly enabled (Bond config) setting.
    /// </summary>
    Task SaveTorEnabledAsync(bool enabled);
}
