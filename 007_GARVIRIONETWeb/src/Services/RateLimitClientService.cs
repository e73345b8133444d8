/*
 * Reads and updates rate-limit settings and metrics through the /api/ratelimit and
 * /api/ratelimitmetrics endpoints with one injected HttpClient. Every call swallows exceptions and
 * returns null, false or an empty sequence, so a failed request looks the same as missing data.
 * Settings updates send the whole DTO and return the server's copy. The metrics summary optionally
 * narrows its time window through query parameters built from the nullable bounds.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public interface IRateLimitClientService
{
    Task<RateLimitSettingsDto?> GetSettingsAsync();
    Task<RateLimitSettingsDto?> UpdateSettingsAsync(RateLimitSettingsDto settings);
    Task<bool> IsEnabledAsync();
    Task<RateLimitMetricsSummaryDto?> GetMetricsSummaryAsync(DateTime? from = null, DateTime? to = null);
    Task<IEnumerable<TopBlockedIpDto>> GetTopBlockedIpsAsync(int limit = 10);
    Task<IEnumerable<DomainMetricsDto>> GetMetricsByDomainAsync();
}

public class RateLimitClientService : IRateLimitClientService
{
    private readonly HttpClient httpClient;

    public RateLimitClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<RateLimitSettingsDto?> GetSettingsAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<RateLimitSettingsDto>("/api/ratelimit/settings");
        }
        catch
        {
            return null;
        }
    }

    public async Task<RateLimitSettingsDto?> UpdateSettingsAsync(RateLimitSettingsDto settings)
    {
        try
        {
            var response = await httpClient.PutAsJsonAsync("/api/ratelimit/settings", settings);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<RateLimitSettingsDto>();
            }
            // A non-success status returns null without reading the body, the same result a thrown
            // exception gives.
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> IsEnabledAsync()
    {
        try
        {
            // Reading into a JsonElement avoids a DTO for the status body; only an object with
            // isEnabled equal to JSON true counts as enabled.
            var result = await httpClient.GetFromJsonAsync<JsonElement>("/api/ratelimit/status");
            // A missing property, a string "true", a number or a non-object body all give false
            // rather than throwing.
            return result.ValueKind == JsonValueKind.Object
                && result.TryGetProperty("isEnabled", out var isEnabled)
                && isEnabled.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    public async Task<RateLimitMetricsSummaryDto?> GetMetricsSummaryAsync(DateTime? from = null, DateTime? to = null)
    {
        try
        {
            var url = "/api/ratelimitmetrics/summary";
            // With no bounds the bare path is used. With only to set, the URL becomes the path
            // plus "?to=" and the escaped round-trip ("O") timestamp. With both set, the from and
            // to pairs are joined by "&".
            if (from.HasValue || to.HasValue)
            {
                var queryParams = new List<string>();
                if (from.HasValue)
                    queryParams.Add($"from={Uri.EscapeDataString(from.Value.ToString("O"))}");
                if (to.HasValue)
                    queryParams.Add($"to={Uri.EscapeDataString(to.Value.ToString("O"))}");
                url += "?" + string.Join("&", queryParams);
            }
            return await httpClient.GetFromJsonAsync<RateLimitMetricsSummaryDto>(url);
        }
        catch
        {
            return null;
        }
    }

    public async Task<IEnumerable<TopBlockedIpDto>> GetTopBlockedIpsAsync(int limit = 10)
    {
        try
        {
            // limit is sent as given, with no range check; the server decides how to treat zero or
            // negative values.
            var result = await httpClient.GetFromJsonAsync<IEnumerable<TopBlockedIpDto>>($"/api/ratelimitmetrics/top-blocked-ips?limit={limit}");
            return result ?? Array.Empty<TopBlockedIpDto>();
        }
        catch
        {
            return Array.Empty<TopBlockedIpDto>();
        }
    }

    public async Task<IEnumerable<DomainMetricsDto>> GetMetricsByDomainAsync()
    {
        try
        {
            var result = await httpClient.GetFromJsonAsync<IEnumerable<DomainMetricsDto>>("/api/ratelimitmetrics/by-domain");
            return result ?? Array.Empty<DomainMetricsDto>();
        }
        catch
        {
            return Array.Empty<DomainMetricsDto>();
        }
    }
}
