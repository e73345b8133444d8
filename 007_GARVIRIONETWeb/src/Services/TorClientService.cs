/*
 * Wraps the backend's Tor management endpoints in the injected HttpClient, making one HTTP call
 * per method on a relative path, so the client's base address decides the host. Each method
 * catches every exception, so callers never see one. Reads return null or an empty list, commands
 * return false, and calls that read a response body return null when the status is not a success.
 * Outbound routing is switched through the proxy host update endpoint, not a Tor path, and
 * hidden-service enable and regenerate share one private response shape.
 */
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;
/// <summary>
/// Service for interacting with Tor server management API
/// </summary>
public class TorClientService : ITorClientService
{
    /// <summary>
    /// Injected and never replaced. Every request path is relative, so it must carry a base
    /// address.
    /// </summary>
    private readonly HttpClient _httpClient;

    public TorClientService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<TorStatusDto> GetStatusAsync()
    {
        try
        {
            // GetFromJsonAsync throws on a non-success status, so a failed status, a network error
            // and an unreadable body all reach the catch and come back as null.
            return await _httpClient.GetFromJsonAsync<TorStatusDto>("/api/tor/status");
        }
        catch
        {
            return null;
        }
    }

    public async Task<List<TorCircuitDto>> GetCircuitsAsync()
    {
        try
        {
            var response = await _httpClient.GetFromJsonAsync<List<TorCircuitDto>>("/api/tor/circuits");
            // A JSON null body deserializes to null and is replaced by an empty list, so callers
            // can enumerate the result without a null check.
            return response ?? new List<TorCircuitDto>();
        }
        catch
        {
            return new List<TorCircuitDto>();
        }
    }

    public async Task<TorCircuitDto> CreateCircuitAsync()
    {
        try
        {
            // Null content sends the POST with no body. The new circuit is read from the response
            // only on a success status, and any other status yields null.
            var response = await _httpClient.PostAsync("/api/tor/circuits/new", null);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<TorCircuitDto>();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> CloseCircuitAsync(string circuitId)
    {
        try
        {
            // The circuit id is placed into the path exactly as given. The result is only the
            // status check.
            var response = await _httpClient.DeleteAsync($"/api/tor/circuits/{circuitId}");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<TorSettingsDto> GetSettingsAsync()
    {
        try
        {
            return await _httpClient.GetFromJsonAsync<TorSettingsDto>("/api/tor/settings");
        }
        catch
        {
            return null;
        }
    }

    public async Task<TorSettingsDto> UpdateSettingsAsync(TorSettingsUpdateDto settings)
    {
        try
        {
            // The update body is serialized with the web JSON defaults, and the settings the
            // server answers with are returned.
            var response = await _httpClient.PutAsJsonAsync("/api/tor/settings", settings);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<TorSettingsDto>();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> StartTorAsync()
    {
        try
        {
            var response = await _httpClient.PostAsync("/api/tor/start", null);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> StopTorAsync()
    {
        try
        {
            var response = await _httpClient.PostAsync("/api/tor/stop", null);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> RestartTorAsync()
    {
        try
        {
            var response = await _httpClient.PostAsync("/api/tor/restart", null);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<List<HiddenServiceDto>> GetHiddenServicesAsync()
    {
        try
        {
            var response = await _httpClient.GetFromJsonAsync<List<HiddenServiceDto>>("/api/tor/hidden-services");
            return response ?? new List<HiddenServiceDto>();
        }
        catch
        {
            return new List<HiddenServiceDto>();
        }
    }

    public async Task<string> EnableHiddenServiceAsync(int proxyHostId)
    {
        try
        {
            // The proxy host id picks the host in the path. On success, the body is read into the
            // private response type, and only its OnionAddress is passed on.
            var response = await _httpClient.PostAsync($"/api/tor/hidden-services/{proxyHostId}/enable", null);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<EnableHiddenServiceResponse>();
                // The null-conditional operator makes a JSON null body return null rather than
                // throw.
                return result?.OnionAddress;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> DisableHiddenServiceAsync(int proxyHostId)
    {
        try
        {
            var response = await _httpClient.PostAsync($"/api/tor/hidden-services/{proxyHostId}/disable", null);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<string> RegenerateOnionAddressAsync(int proxyHostId)
    {
        try
        {
            var response = await _httpClient.PostAsync($"/api/tor/hidden-services/{proxyHostId}/regenerate", null);
            if (response.IsSuccessStatusCode)
            {
                // Regeneration answers in the same shape as enabling, so the new address is read
                // the same way.
                var result = await response.Content.ReadFromJsonAsync<EnableHiddenServiceResponse>();
                return result?.OnionAddress;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<TorBondDiagnosticsDto> GetDiagnosticsAsync()
    {
        try
        {
            // Diagnostics come from the proxy hosts API rather than the Tor path used by the other
            // calls.
            return await _httpClient.GetFromJsonAsync<TorBondDiagnosticsDto>("/api/proxyhosts/torbond/diagnostics");
        }
        catch
        {
            return null;
        }
    }

    public async Task<List<OutboundRoutingHostDto>> GetOutboundRoutingHostsAsync()
    {
        try
        {
            var response = await _httpClient.GetFromJsonAsync<List<OutboundRoutingHostDto>>("/api/tor/outbound-routing");
            return response ?? new List<OutboundRoutingHostDto>();
        }
        catch
        {
            return new List<OutboundRoutingHostDto>();
        }
    }

    public async Task<TorCircuitDto> GetCircuitAsync(string circuitId)
    {
        try
        {
            return await _httpClient.GetFromJsonAsync<TorCircuitDto>($"/api/tor/circuits/{circuitId}");
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> EnableOutboundRoutingAsync(int proxyHostId)
    {
        try
        {
            // The anonymous object carries only this one flag. The web JSON defaults serialize it
            // as {"torbondEnabled":true}, sent with PUT to the proxy host with that id.
            var request = new { TorbondEnabled = true };
            var response = await _httpClient.PutAsJsonAsync($"/api/proxy-hosts/{proxyHostId}", request);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> DisableOutboundRoutingAsync(int proxyHostId)
    {
        try
        {
            // Same request as enabling, with the flag set to false.
            var request = new { TorbondEnabled = false };
            var response = await _httpClient.PutAsJsonAsync($"/api/proxy-hosts/{proxyHostId}", request);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<TorGatewayStatusDto> GetGatewayStatusAsync()
    {
        try
        {
            return await _httpClient.GetFromJsonAsync<TorGatewayStatusDto>("/api/tor/gateway-status");
        }
        catch
        {
            return null;
        }
    }

    public async Task<TorGatewayStatusDto> SetGatewayModeAsync(bool enabled)
    {
        try
        {
            // The shorthand property produces a body like {"enabled":false}. On success, the
            // gateway status returned by the server is deserialized and passed back.
            var request = new { enabled };
            var response = await _httpClient.PostAsJsonAsync("/api/tor/gateway-mode", request);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<TorGatewayStatusDto>();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Private deserialization target shared by EnableHiddenServiceAsync and
    /// RegenerateOnionAddressAsync. The web defaults match JSON property names without regard to
    /// case, so a camelCase onionAddress fills OnionAddress.
    /// </summary>
    private sealed class EnableHiddenServiceResponse
    {
        public string OnionAddress { get; init; }
    }
}
