/*
 * Calls the /api/redirectionhosts endpoints with an injected HttpClient and maps JSON to
 * redirection-host DTOs. No method catches exceptions, so network failures and, for the get and
 * create calls, non-success statuses reach the caller as HttpRequestException. Update and delete
 * report an error status as false but still throw on transport failures.
 */
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public class RedirectionHostClientService : IRedirectionHostClientService
{
    private readonly HttpClient httpClient;

    public RedirectionHostClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<IEnumerable<RedirectionHostDto>> GetAllAsync()
    {
        var result = await httpClient.GetFromJsonAsync<IEnumerable<RedirectionHostDto>>("/api/redirectionhosts");
        return result ?? Array.Empty<RedirectionHostDto>();
    }

    public async Task<RedirectionHostDto?> GetByIdAsync(int id)
    {
        // A 404 throws rather than returning null; null comes back only for a literal JSON null
        // body.
        return await httpClient.GetFromJsonAsync<RedirectionHostDto>($"/api/redirectionhosts/{id}");
    }

    public async Task<RedirectionHostDto?> CreateAsync(CreateRedirectionHostDto dto)
    {
        var response = await httpClient.PostAsJsonAsync("/api/redirectionhosts", dto);
        // The HTTP error status surfaces to the caller as an exception.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<RedirectionHostDto>();
    }

    public async Task<bool> UpdateAsync(int id, UpdateRedirectionHostDto dto)
    {
        var response = await httpClient.PutAsJsonAsync($"/api/redirectionhosts/{id}", dto);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        var response = await httpClient.DeleteAsync($"/api/redirectionhosts/{id}");
        return response.IsSuccessStatusCode;
    }
}
