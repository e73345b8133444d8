/*
 * Client for the custom pages HTTP API, with each method sending one request to a path under
 * /api/custompages. Every call catches all exceptions, so network, status and JSON errors come
 * back as an empty list, null or false and never reach the caller. Because of this, callers cannot
 * tell a missing page from a failed request. The preview methods return the response body as a raw
 * string rather than as a DTO.
 */
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public class CustomPageClientService : ICustomPageClientService
{
    private readonly HttpClient httpClient;

    public CustomPageClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<IEnumerable<CustomPageDto>> GetAllPagesAsync()
    {
        try
        {
            var pages = await httpClient.GetFromJsonAsync<IEnumerable<CustomPageDto>>("/api/custompages");
            // A JSON null body also yields an empty sequence, so callers never receive null.
            return pages ?? Enumerable.Empty<CustomPageDto>();
        }
        catch
        {
            return Enumerable.Empty<CustomPageDto>();
        }
    }

    public async Task<CustomPageDto?> GetPageByKeyAsync(string key)
    {
        try
        {
            // GetFromJsonAsync throws on a non-success status, so a missing key ends in the catch
            // and returns null.
            return await httpClient.GetFromJsonAsync<CustomPageDto>($"/api/custompages/{key}");
        }
        catch
        {
            return null;
        }
    }

    public async Task<CustomPageDto?> UpdatePageAsync(string key, CustomPageDto page)
    {
        try
        {
            // Returns the page as stored by the server after the update; null covers both a
            // rejected status and a failure.
            var response = await httpClient.PutAsJsonAsync($"/api/custompages/{key}", page);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<CustomPageDto>();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<CustomPageDto?> ResetPageAsync(string key)
    {
        try
        {
            // Sends no request body; the key in the path alone selects the page to reset.
            var response = await httpClient.PostAsync($"/api/custompages/{key}/reset", null);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<CustomPageDto>();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<string?> GetPagePreviewAsync(string key)
    {
        try
        {
            // Asks the server to render the stored page, while PreviewPageAsync renders an unsaved
            // DTO instead.
            var response = await httpClient.GetAsync($"/api/custompages/{key}/preview");
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<string?> PreviewPageAsync(CustomPageDto page)
    {
        try
        {
            var response = await httpClient.PostAsJsonAsync("/api/custompages/preview", page);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> RegenerateAllPagesAsync()
    {
        try
        {
            var response = await httpClient.PostAsync("/api/custompages/regenerate", null);
            // Only the status code is checked; the response body is ignored.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
