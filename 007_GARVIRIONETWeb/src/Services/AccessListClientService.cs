/*
 * Wraps the /api/accesslists REST endpoints for the web UI. Each method makes one HTTP call
 * through the injected HttpClient and maps the JSON reply to shared DTOs. The reads and create
 * throw on a non-success status, while update and delete report the status as a bool.
 */
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public class AccessListClientService : IAccessListClientService
{
    private readonly HttpClient httpClient;

    public AccessListClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<IEnumerable<AccessListDto>> GetAllAsync()
    {
        // A body of JSON null becomes an empty sequence, so callers never receive null here.
        return await httpClient.GetFromJsonAsync<IEnumerable<AccessListDto>>("/api/accesslists")
               ?? [];
    }

    public async Task<AccessListDto?> GetByIdAsync(int id)
    {
        return await httpClient.GetFromJsonAsync<AccessListDto>($"/api/accesslists/{id}");
    }

    public async Task<AccessListDto> CreateAsync(CreateAccessListDto dto)
    {
        var response = await httpClient.PostAsJsonAsync("/api/accesslists", dto);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<AccessListDto>())!;
    }

    public async Task<bool> UpdateAsync(int id, UpdateAccessListDto dto)
    {
        var response = await httpClient.PutAsJsonAsync($"/api/accesslists/{id}", dto);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        var response = await httpClient.DeleteAsync($"/api/accesslists/{id}");
        return response.IsSuccessStatusCode;
    }
}
