using GARVIRIO.NET.Tor.Models;

namespace GARVIRIO.NET.Tor.Interfaces;

/// <summary>
/// Interface for managing Tor circuits
/// </summary>
public interface ITorCircuitManager
{
    /// <summary>
    /// Start a new Tor circuit with the specified configuration
    /// </summary>
    Task<bool> StartCircuitAsync(TorCircuit circuit);

    /// <summary>
    /// Stop a running Tor circuit
    /// </summary>
    Task<bool> StopCircuitAsync(string circuitId);

    /// <summary>
    /// Get all circuits
    /// </summary>
    Task<List<TorCircuit>> GetAllCircuitsAsync();

    /// <summary>
    /// Get all active circuits (excluding stopped ones)
    /// </summary>
    Task<List<TorCircuit>> GetActiveCircuitsAsync();

    /// <summary>
    /// Get a specific circuit by ID
    /// </summary>
    Task<TorCircuit?> GetCircuitAsync(string circuitId);

    /// <summary>
    /// Test latency through a specific circuit
    /// </summary>
    Task<bool> TestCircuitLatencyAsync(string circuitId);

    /// <summary>
    /// Restart a specific circuit
    /// </summary>
    Task<bool> RestartCircuitAsync(string circuitId);

    /// <summary>
    /// Gracefully shutdown all circuits
    /// </summary>
    Task ShutdownAllAsync();

    /// <summary>
    /// Get onion addresses for hidden services on a circuit
    /// </summary>
    Task<Dictionary<string, string>> GetOnionAddressesAsync(string circuitId);
}
