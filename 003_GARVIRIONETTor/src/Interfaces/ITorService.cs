using GARVIRIO.NET.Tor.Models;

namespace GARVIRIO.NET.Tor.Interfaces;

/// <summary>
/// Interface for Tor service operations
/// </summary>
public interface ITorService
{
    /// <summary>
    /// Gets the current Tor service status
    /// </summary>
    /// <returns>Current status information</returns>
    Task<TorStatus> GetStatusAsync();
    
    /// <summary>
    /// Starts the Tor service
    /// </summary>
    /// <returns>True if started successfully</returns>
    Task<bool> StartAsync();
    
    /// <summary>
    /// Stops the Tor service
    /// </summary>
    /// <returns>True if stopped successfully</returns>
    Task<bool> StopAsync();
    
    /// <summary>
    /// Restarts the Tor service
    /// </summary>
    /// <returns>True if restarted successfully</returns>
    Task<bool> RestartAsync();
    
    /// <summary>
    /// Gets all active circuits
    /// </summary>
    /// <returns>List of active circuits</returns>
    Task<List<TorCircuit>> GetCircuitsAsync();
    
    /// <summary>
    /// Gets a circuit for routing based on the specified mode
    /// </summary>
    /// <param name="mode">Routing mode</param>
    /// <returns>Circuit for routing</returns>
    Task<TorCircuit?> GetCircuitForRoutingAsync(RoutingMode mode = RoutingMode.RoundRobin);
    
    /// <summary>
    /// Requests a new circuit
    /// </summary>
    /// <returns>New circuit or null if failed</returns>
    Task<TorCircuit?> RequestNewCircuitAsync();
    
    /// <summary>
    /// Removes a circuit
    /// </summary>
    /// <param name="circuitId">Circuit ID to remove</param>
    /// <returns>True if removed successfully</returns>
    Task<bool> RemoveCircuitAsync(string circuitId);
    
    /// <summary>
    /// Gets the SOCKS5 proxy endpoint for a circuit
    /// </summary>
    /// <param name="circuitId">Circuit ID (optional, uses default if null)</param>
    /// <returns>SOCKS5 endpoint</returns>
    Task<string?> GetSocks5EndpointAsync(string? circuitId = null);
    
    /// <summary>
    /// Gets all hidden service onion addresses keyed by proxy host ID
    /// </summary>
    /// <returns>Onion addresses by proxy host ID</returns>
    Task<Dictionary<int, string>> GetAllHiddenServicesAsync();
    /// <summary>
    /// Onion services are keyed by proxy host ID, the same key GetAllHiddenServicesAsync returns,
    /// so callers must handle a null address.
    /// </summary>
    Task<string?> CreateHiddenServiceAsync(int proxyHostId, int localPort);
    Task<bool> RemoveHiddenServiceAsync(int proxyHostId);
    Task<string?> RegenerateHiddenServiceKeysAsync(int proxyHostId);

    TorSettings GetSettings();
    Task UpdateSettingsAsync(TorSettings settings);
    /// <summary>
    /// A value statically typed TorSettings binds to the overload above; anything else, even a
    /// TorSettings held as object, comes here.
    /// </summary>
    Task UpdateSettingsAsync(object updateRequest);
    Task<TorCircuit?> CreateNewCircuitAsync();
    Task CloseCircuitAsync(string circuitId);
    /// <summary>
    /// The hidden service is registered under serviceName, the host's TorServiceName, forwarding
    /// port to nginx; it may also yield a null address.
    /// </summary>
    Task<string?> EnableHiddenServiceAsync(int proxyHostId, string serviceName, int port = 80);
    Task DisableHiddenServiceAsync(int proxyHostId, string serviceName);
    Task<string?> RegenerateOnionAddressAsync(int proxyHostId, string serviceName, int port = 80);
}
