/*
 * Client for the dead-host HTTP API that sends requests to /api/deadhosts. Unlike the custom page
 * client, it catches nothing, so transport and JSON errors reach the caller. GetFromJsonAsync also
 * throws on an error status. Update and delete report a failed status as false.
 */
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public class DeadHostClientService : IDeadHostClientService
{
    private readonly HttpClient httpClient;

    public DeadHostClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<IEnumerable<DeadHostDto>> GetAllAsync()
    {
        var result = await httpClient.GetFromJsonAsync<IEnumerable<DeadHostDto>>("/api/deadhosts");
        return result ?? Array.Empty<DeadHostDto>();
    }

    public async Task<DeadHostDto?> GetByIdAsync(int id)
    {
        // GetFromJsonAsync throws on a non-success status, so an unknown id throws instead of
        // returning null.
        return await httpClient.GetFromJsonAsync<DeadHostDto>($"/api/deadhosts/{id}");
    }

    public async Task<DeadHostDto> CreateAsync(CreateDeadHostDto dto)
    {
        var response = await httpClient.PostAsJsonAsync("/api/deadhosts", dto);
        // A failed create throws HttpRequestException; the null-forgiving read assumes a
        // successful response always carries a body.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<DeadHostDto>())!;
    }

    public async Task<bool> UpdateAsync(int id, UpdateDeadHostDto dto)
    {
        var response = await httpClient.PutAsJsonAsync($"/api/deadhosts/{id}", dto);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        var response = await httpClient.DeleteAsync($"/api/deadhosts/{id}");
        return response.IsSuccessStatusCode;
    }
}
