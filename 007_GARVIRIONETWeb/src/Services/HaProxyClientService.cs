/*
 * Wraps the backend API's HAProxy endpoints for settings, status, statistics, config testing and
 * regeneration, process control and SNI routes, with one HTTP call per method on the injected
 * HttpClient. Failure handling differs by method. Status and stats return null on any error. Bool
 * methods turn an error status into false but, having no catch, still throw on transport failure.
 * The remaining reads and creates let status and parse errors reach the caller as exceptions.
 */
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

/// <summary>
/// Client service for HAProxy management
/// </summary>
public class HaProxyClientService : IHaProxyClientService
{
    private readonly HttpClient httpClient;

    public HaProxyClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<HaProxySettingsDto?> GetSettingsAsync()
    {
        // Unlike GetStatusAsync, an error status here throws instead of returning null.
        return await httpClient.GetFromJsonAsync<HaProxySettingsDto>("/api/haproxy/settings");
    }

    public async Task<HaProxySettingsDto> UpdateSettingsAsync(UpdateHaProxySettingsDto dto)
    {
        var response = await httpClient.PutAsJsonAsync("/api/haproxy/settings", dto);
        // A rejected update throws HttpRequestException, so the caller gets an exception rather
        // than false or null.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<HaProxySettingsDto>())!;
    }

    public async Task<HaProxyStatusDto?> GetStatusAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<HaProxyStatusDto>("/api/haproxy/status");
        }
        catch
        {
            return null;
        }
    }

    public async Task<HaProxyStatsDto?> GetStatsAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<HaProxyStatsDto>("/api/haproxy/stats");
        }
        catch
        {
            return null;
        }
    }

    public async Task<HaProxyConfigTestDto> TestConfigAsync()
    {
        var response = await httpClient.PostAsync("/api/haproxy/test-config", null);
        // An error status from the endpoint throws before any body is read; the test verdict
        // itself comes only from the returned DTO.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<HaProxyConfigTestDto>())!;
    }

    public async Task<bool> RegenerateConfigAsync()
    {
        // Returns false on an error status, but a connection failure still throws.
        var response = await httpClient.PostAsync("/api/haproxy/regenerate", null);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> ReloadAsync()
    {
        var response = await httpClient.PostAsync("/api/haproxy/reload", null);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Start, stop and restart follow the same pattern: an empty POST whose result comes from the
    /// status code alone.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        var response = await httpClient.PostAsync("/api/haproxy/start", null);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> StopAsync()
    {
        var response = await httpClient.PostAsync("/api/haproxy/stop", null);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> RestartAsync()
    {
        var response = await httpClient.PostAsync("/api/haproxy/restart", null);
        return response.IsSuccessStatusCode;
    }

    // SNI Route Methods
    public async Task<IEnumerable<SniRouteDto>> GetAllRoutesAsync()
    {
        var response = await httpClient.GetFromJsonAsync<IEnumerable<SniRouteDto>>("/api/haproxy/routes");
        // A null body becomes an empty array, but an error status throws from GetFromJsonAsync.
        return response ?? Array.Empty<SniRouteDto>();
    }

    public async Task<SniRouteDto?> GetRouteByIdAsync(int id)
    {
        // A missing route surfaces as an exception from its error status, and null comes back only
        // for a JSON null body.
        return await httpClient.GetFromJsonAsync<SniRouteDto>($"/api/haproxy/routes/{id}");
    }

    public async Task<SniRouteDto> CreateRouteAsync(CreateSniRouteDto dto)
    {
        var response = await httpClient.PostAsJsonAsync("/api/haproxy/routes", dto);
        // Callers get either the created route or an exception.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<SniRouteDto>())!;
    }

    public async Task<bool> UpdateRouteAsync(int id, UpdateSniRouteDto dto)
    {
        var response = await httpClient.PutAsJsonAsync($"/api/haproxy/routes/{id}", dto);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> DeleteRouteAsync(int id)
    {
        var response = await httpClient.DeleteAsync($"/api/haproxy/routes/{id}");
        return response.IsSuccessStatusCode;
    }
}
