/*
 * Loads and saves nginx settings with GET and PUT on the same route. Both methods return null for
 * any failure, so callers cannot tell a rejected update from a network error.
 */
using GARVIRIO.NET.Shared.DTOs;
using System.Net.Http.Json;
using System.Text.Json;

namespace GARVIRIO.NET.Web.Services;

/// <summary>
/// Client service for nginx settings operations
/// </summary>
public class NginxSettingsClientService : INginxSettingsClientService
{
    private readonly HttpClient httpClient;

    public NginxSettingsClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<NginxSettingsDto?> GetSettingsAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<NginxSettingsDto>("/api/nginxsettings");
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<NginxSettingsDto?> UpdateSettingsAsync(NginxSettingsDto settings)
    {
        try
        {
            var response = await httpClient.PutAsJsonAsync("/api/nginxsettings", settings);
            // On a non-success status, the body is not read. On success, the method returns the
            // settings the server sent back rather than the object passed in.
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<NginxSettingsDto>();
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
