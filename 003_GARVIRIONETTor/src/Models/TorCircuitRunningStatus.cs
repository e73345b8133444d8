// Left out of the build (see GARVIRIO.NET.Tor.csproj): this second TorCircuitStatus, moved here
// unchanged from TorCircuit.cs, clashes with Models/TorCircuitStatus.cs, which is kept because the
// web UI reads circuit status as the strings Active, Starting, Degraded and Failed.
namespace GARVIRIO.NET.Tor.Models;

/// <summary>
/// Represents the running status of a Tor circuit
/// </summary>
public enum TorCircuitStatus
{
    /// <summary>
    /// Circuit is stopped
    /// </summary>
    Stopped,

    /// <summary>
    /// Circuit is starting up
    /// </summary>
    Starting,

    /// <summary>
    /// Circuit is bootstrapping (connecting to Tor network)
    /// </summary>
    Bootstrapping,

    /// <summary>
    /// Circuit is running and healthy
    /// </summary>
    Running,

    /// <summary>
    /// Circuit encountered an error
    /// </summary>
    Error,

    /// <summary>
    /// Circuit is being shut down
    /// </summary>
    Stopping
}
