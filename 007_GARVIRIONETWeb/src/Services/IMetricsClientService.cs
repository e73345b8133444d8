/*
 * Declares a single dashboard statistics fetch that returns raw JSON or null.
 */
using System.Text.Json;

namespace GARVIRIO.NET.Web.Services;

public interface IMetricsClientService
{
    Task<JsonElement?> GetDashboardStatsAsync();
}
