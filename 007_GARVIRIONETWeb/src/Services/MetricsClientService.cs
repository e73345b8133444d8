/*
 * Fetches dashboard metrics as an untyped JsonElement, so callers read fields themselves. Any
 * failure, whether network, non-success status or bad JSON, is turned into null.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

/// <summary>
/// HTTP client service for collecting system metrics from the API
/// </summary>
public class MetricsClientService : IMetricsClientService
{
    private readonly HttpClient httpClient;

    public MetricsClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<JsonElement?> GetDashboardStatsAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<JsonElement>("/api/metrics/dashboard");
        }
        catch
        {
            return null;
        }
    }
}
