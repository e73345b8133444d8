/*
 * Declares the checks the middleware makes per request: a per-client, per-host rate-limit lookup
 * reporting seconds left, a setter used after an upstream 429, and per-host maintenance queries.
 */
using GARVIRIO.NET.Core.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace GARVIRIO.NET.TrafficGate.Services;

public interface ITrafficGateService
{
    bool IsRateLimited(string clientId, string host, out int secondsRemaining);
    void SetRateLimited(string clientId, string host, int durationSeconds);
    Task<bool> IsMaintenanceModeAsync(string host);
    Task<MaintenanceInfo?> GetMaintenanceInfoAsync(string host);
}
