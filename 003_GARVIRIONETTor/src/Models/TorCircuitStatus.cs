using System.Text.Json.Serialization;

namespace GARVIRIO.NET.Tor.Models;

/// <summary>
/// Status of a Tor circuit
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TorCircuitStatus
{
    /// <summary>
    /// Serialized by name, so renaming a member changes the JSON; default is Stopped.
    /// </summary>
    Stopped,
    Starting,
    Active,
    Degraded,
    Failed,

    /// <summary>
    /// Circuit is carrying traffic (counted as busy by the gateway status).
    /// </summary>
    Busy
}
