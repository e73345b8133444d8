namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Hidden services are keyed by a service name. GenerateServiceName derives one from a domain, and
/// Add, Remove and GetOnionAddressesAsync all take a service name.
/// </summary>
public interface ITorBondService
{
    /// <summary>
    /// Get onion addresses for a hidden service.
    /// </summary>
    Task<List<string>> GetOnionAddressesAsync(string serviceName);

    /// <summary>
    /// Check if Tor is installed AND currently running.
    /// </summary>
    Task<bool> IsRunningAsync();

    /// <summary>
    /// Add a new HiddenServicePort entry to torrc and reload.
    /// </summary>
    Task AddHiddenServiceAsync(string serviceName, int virtualPort, int targetPort);

    /// <summary>
    /// Remove a HiddenServicePort entry from torrc and reload.
    /// </summary>
    Task RemoveHiddenServiceAsync(string serviceName);

    /// <summary>
    /// Reload the torrc configuration.
    /// </summary>
    Task ReloadConfigAsync();

    /// <summary>
    /// Generate a safe service name from a domain.
    /// </summary>
    string GenerateServiceName(string domain);

    /// <summary>
    /// Detailed diagnostics about Tor installation and hidden services.
    /// </summary>
    Task<TorBondDiagnostics> GetDiagnosticsAsync();
}
