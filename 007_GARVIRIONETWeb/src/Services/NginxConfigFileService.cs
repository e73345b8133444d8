/*
 * Reads nginx configuration files through the API: listing them and loading one by name.
 * ListConfigFilesAsync returns null on any failure. GetConfigFileAsync never returns null and
 * reports errors in the Message of an otherwise empty NginxConfigResponse.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

/// <summary>
/// Service for interacting with Nginx configuration files
/// </summary>
public class NginxConfigFileService : INginxConfigFileService
{
    private readonly HttpClient httpClient;

    public NginxConfigFileService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<NginxConfigFileListResponse?> ListConfigFilesAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<NginxConfigFileListResponse>(
                "/api/nginxsettings/config-files"
            );
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<NginxConfigResponse> GetConfigFileAsync(string fileName)
    {
        try
        {
            var result = await httpClient.GetFromJsonAsync<NginxConfigResponse>(
                $"/api/nginxsettings/config-files/{Uri.EscapeDataString(fileName)}"
            );
            // A body of JSON null deserializes to null, and this fallback covers that case.
            return result ?? new NginxConfigResponse { Message = "Failed to load configuration" };
        }
        catch (Exception ex)
        {
            return new NginxConfigResponse { Message = $"Error loading configuration: {ex.Message}" };
        }
    }
}
