/*
 * Client for the /api/clientcacertificates endpoints, offering list, lookup, create and delete but
 * no update. Every method catches all exceptions and returns an empty list, null or false, so no
 * call here throws to the page.
 */
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public class ClientCaCertificateClientService : IClientCaCertificateClientService
{
    private readonly HttpClient httpClient;

    public ClientCaCertificateClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<IEnumerable<ClientCaCertificateDto>> GetAllAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<IEnumerable<ClientCaCertificateDto>>("/api/clientcacertificates")
                   ?? [];
        }
        catch
        {
            return [];
        }
    }

    public async Task<ClientCaCertificateDto?> GetByIdAsync(int id)
    {
        try
        {
            return await httpClient.GetFromJsonAsync<ClientCaCertificateDto>($"/api/clientcacertificates/{id}");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Create reports success only as a bool. The created record in the reply is not read, so the
    /// new id is not available to the caller.
    /// </summary>
    public async Task<bool> CreateAsync(CreateClientCaCertificateDto dto)
    {
        try
        {
            var response = await httpClient.PostAsJsonAsync("/api/clientcacertificates", dto);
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
            // A missing id and a network failure both end as false.
            var response = await httpClient.DeleteAsync($"/api/clientcacertificates/{id}");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
