using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Core.Data;

namespace GARVIRIO.NET.TrafficGate.Services;

/// <summary>
/// Resolves the routing config for proxy hosts handled by TrafficGate.
/// </summary>
public interface IProxyHostRoutingService
{
    /// <summary>
    /// Returns the routing config for the given hostname, or null if the hostname
    /// is not a configured TrafficGate proxy host.
    /// </summary>
    ProxyHostRouteConfig? GetRoute(string hostname);

    /// <summary>
    /// Reloads the routing configs.
    /// </summary>
    Task RefreshAsync(CancellationToken ct = default);
}
