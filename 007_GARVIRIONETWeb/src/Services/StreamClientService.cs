/*
 * Wraps the /api/streams endpoints with an injected HttpClient, using the same request shapes for
 * each CRUD call. Exceptions are not caught: reads and create throw on error statuses and network
 * failures. Update and delete return false for an error status and throw only on transport
 * problems.
 */
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public class StreamClientService : IStreamClientService
{
    private readonly HttpClient httpClient;

    public StreamClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<IEnumerable<StreamDto>> GetAllAsync()
    {
        var result = await httpClient.GetFromJsonAsync<IEnumerable<StreamDto>>("/api/streams");
        // Only a literal JSON null body reaches the empty-array fallback; error statuses throw
        // before it.
        return result ?? Array.Empty<StreamDto>();
    }

    public async Task<StreamDto?> GetByIdAsync(int id)
    {
        return await httpClient.GetFromJsonAsync<StreamDto>($"/api/streams/{id}");
    }

    public async Task<StreamDto?> CreateAsync(CreateStreamDto dto)
    {
        var response = await httpClient.PostAsJsonAsync("/api/streams", dto);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StreamDto>();
    }

    public async Task<bool> UpdateAsync(int id, UpdateStreamDto dto)
    {
        var response = await httpClient.PutAsJsonAsync($"/api/streams/{id}", dto);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        var response = await httpClient.DeleteAsync($"/api/streams/{id}");
        return response.IsSuccessStatusCode;
    }
}
