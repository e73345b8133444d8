/*
 * Wraps the proxy-host endpoints under /api/proxyhosts behind typed async calls, sending and
 * reading JSON through one injected HttpClient, with relative paths resolved against its
 * BaseAddress. Every method catches all exceptions, including non-success statuses that
 * GetFromJsonAsync and EnsureSuccessStatusCode turn into HttpRequestException, and returns a
 * fallback instead. The fallbacks are an empty collection, null, false, or a message for display,
 * so callers never need try/catch. The two regenerate calls return a success flag with the
 * server's Message text, or a local default when the body has none.
 */
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public class ProxyHostService : IProxyHostService
{
    private readonly HttpClient httpClient;

    public ProxyHostService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<IEnumerable<ProxyHostDto>> GetAllAsync()
    {
        try
        {
            // A non-success status throws here and lands in the catch, so an empty result can mean
            // either no hosts or a failed call.
            var result = await httpClient.GetFromJsonAsync<IEnumerable<ProxyHostDto>>("/api/proxyhosts");
            // A body of literal JSON null deserializes to null, which is turned into an empty
            // array.
            return result ?? Array.Empty<ProxyHostDto>();
        }
        catch
        {
            return Array.Empty<ProxyHostDto>();
        }
    }

    public async Task<ProxyHostDto?> GetByIdAsync(int id)
    {
        try
        {
            // A 404, another error status or a network failure all return null, so callers cannot
            // tell "not found" from "unreachable".
            return await httpClient.GetFromJsonAsync<ProxyHostDto>($"/api/proxyhosts/{id}");
        }
        catch
        {
            return null;
        }
    }

    public async Task<ProxyHostDto?> CreateAsync(CreateProxyHostDto dto)
    {
        try
        {
            var response = await httpClient.PostAsJsonAsync("/api/proxyhosts", dto);
            // Throwing here sends any error status to the catch, so null means the create failed
            // or the body was null.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<ProxyHostDto>();
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> UpdateAsync(int id, UpdateProxyHostDto dto)
    {
        try
        {
            var response = await httpClient.PutAsJsonAsync($"/api/proxyhosts/{id}", dto);
            // Only the status is checked; the response body is never read.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> DeleteAsync(int id)
    {
        try
        {
            var response = await httpClient.DeleteAsync($"/api/proxyhosts/{id}");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<List<string>> GetOnionAddressesAsync(int id)
    {
        try
        {
            var result = await httpClient.GetFromJsonAsync<List<string>>($"/api/proxyhosts/{id}/onion-addresses");
            return result ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    public async Task<NginxConfigResponse> GetNginxConfigAsync(int id)
    {
        try
        {
            var result = await httpClient.GetFromJsonAsync<NginxConfigResponse>($"/api/proxyhosts/{id}/nginx-config");
            // The result carries only Message on this path, so other NginxConfigResponse fields
            // keep their defaults.
            return result ?? new NginxConfigResponse { Message = "Failed to load configuration" };
        }
        catch (Exception ex)
        {
            // The exception text is folded into Message, so callers show it as a message rather
            // than handling an exception.
            return new NginxConfigResponse { Message = $"Error loading configuration: {ex.Message}" };
        }
    }

    public async Task<(bool success, string message)> RegenerateConfigAsync(int id)
    {
        try
        {
            // The POST sends no body; the id in the path selects the host.
            var response = await httpClient.PostAsync($"/api/proxyhosts/{id}/regenerate", null);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<RegenerateResponse>();
                return (true, result?.Message ?? "Configuration regenerated successfully");
            }

            // The error body is parsed as JSON too; if it is not JSON, the read throws and the
            // catch returns the exception text instead of the default below.
            var error = await response.Content.ReadFromJsonAsync<RegenerateResponse>();
            return (false, error?.Message ?? "Failed to regenerate configuration");
        }
        catch (Exception ex)
        {
            return (false, $"Error regenerating configuration: {ex.Message}");
        }
    }

    public async Task<(bool success, string message)> RegenerateAllConfigsAsync()
    {
        try
        {
            var response = await httpClient.PostAsync("/api/proxyhosts/regenerate-all", null);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<RegenerateResponse>();
                return (true, result?.Message ?? "All configurations regenerated successfully");
            }

            var error = await response.Content.ReadFromJsonAsync<RegenerateResponse>();
            return (false, error?.Message ?? "Failed to regenerate configurations");
        }
        catch (Exception ex)
        {
            return (false, $"Error regenerating configurations: {ex.Message}");
        }
    }

    /// <summary>
    /// Holds only the Message field read from both regenerate endpoints; Message defaults to empty,
    /// so a body without it still yields a non-null object.
    /// </summary>
    private sealed class RegenerateResponse
    {
        public string Message { get; set; } = string.Empty;
    }
}
