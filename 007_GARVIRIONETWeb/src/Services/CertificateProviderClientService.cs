/*
 * Client for the /api/certificateproviderconfigs endpoints: CRUD on provider configurations, plus
 * a connection test and a list of supported provider types. The reads, delete and the test swallow
 * all exceptions into null, an empty list or false. CreateAsync and UpdateAsync instead throw on a
 * non-success status and return the server's saved copy.
 */
using System.Net.Http.Json;

namespace GARVIRIO.NET.Web.Services;

public class CertificateProviderClientService : ICertificateProviderClientService
{
    private readonly HttpClient httpClient;

    public CertificateProviderClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<IEnumerable<CertificateProviderConfigDto>> GetAllAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<IEnumerable<CertificateProviderConfigDto>>("/api/certificateproviderconfigs")
                   ?? [];
        }
        catch
        {
            return [];
        }
    }

    public async Task<CertificateProviderConfigDto?> GetByIdAsync(int id)
    {
        try
        {
            return await httpClient.GetFromJsonAsync<CertificateProviderConfigDto>($"/api/certificateproviderconfigs/{id}");
        }
        catch
        {
            return null;
        }
    }

    public async Task<CertificateProviderConfigDto> CreateAsync(CreateCertificateProviderConfigDto dto)
    {
        var response = await httpClient.PostAsJsonAsync("/api/certificateproviderconfigs", dto);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<CertificateProviderConfigDto>())!;
    }

    /// <summary>
    /// Unlike the update methods of the other clients here, this one returns the updated
    /// configuration from the reply body rather than a bool, so a failed PUT throws instead of
    /// returning false.
    /// </summary>
    public async Task<CertificateProviderConfigDto> UpdateAsync(int id, UpdateCertificateProviderConfigDto dto)
    {
        var response = await httpClient.PutAsJsonAsync($"/api/certificateproviderconfigs/{id}", dto);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<CertificateProviderConfigDto>())!;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        try
        {
            var response = await httpClient.DeleteAsync($"/api/certificateproviderconfigs/{id}");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<TestConnectionResultDto?> TestConnectionAsync(TestProviderDto dto)
    {
        try
        {
            // A non-success status throws inside the try, so a rejected test and an unreachable
            // server both yield null, and callers cannot tell them apart.
            var response = await httpClient.PostAsJsonAsync("/api/certificateproviderconfigs/test", dto);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<TestConnectionResultDto>();
        }
        catch
        {
            return null;
        }
    }

    public async Task<IEnumerable<ProviderTypeDto>> GetAvailableTypesAsync()
    {
        try
        {
            // Any failure yields an empty list, the same result as a server that lists no types.
            return await httpClient.GetFromJsonAsync<IEnumerable<ProviderTypeDto>>("/api/certificateproviderconfigs/available-types")
                   ?? [];
        }
        catch
        {
            return [];
        }
    }
}
