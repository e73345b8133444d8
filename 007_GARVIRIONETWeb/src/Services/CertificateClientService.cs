/*
 * Client for the /api/certificates endpoints, covering listing, lookup, creation, renewal, update
 * and deletion. Every method except CreateAsync catches all exceptions and turns them into an
 * empty list, null or false, so pages can show a fallback instead of failing. CreateAsync alone
 * throws on a non-success status.
 */
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public class CertificateClientService : ICertificateClientService
{
    private readonly HttpClient httpClient;

    public CertificateClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<IEnumerable<CertificateDto>> GetAllAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<IEnumerable<CertificateDto>>("/api/certificates")
                   ?? [];
        }
        catch
        {
            return [];
        }
    }

    public async Task<CertificateDto?> GetByIdAsync(int id)
    {
        try
        {
            // A missing id gives a non-success status, which GetFromJsonAsync raises as an
            // exception; the catch turns that into null.
            return await httpClient.GetFromJsonAsync<CertificateDto>($"/api/certificates/{id}");
        }
        catch
        {
            return null;
        }
    }

    public async Task<CertificateDto> CreateAsync(CreateCertificateDto dto)
    {
        var response = await httpClient.PostAsJsonAsync("/api/certificates", dto);
        response.EnsureSuccessStatusCode();
        // The ! only silences the nullable warning and adds no runtime check that a body was
        // present.
        return (await response.Content.ReadFromJsonAsync<CertificateDto>())!;
    }

    public async Task<CertificateDto?> RenewAsync(int id)
    {
        try
        {
            // Renewal posts no body; the id in the path selects the certificate, and the renewed
            // record comes back in the reply.
            var response = await httpClient.PostAsync($"/api/certificates/{id}/renew", null);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<CertificateDto>();
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> UpdateAsync(int id, UpdateCertificateDto dto)
    {
        try
        {
            var response = await httpClient.PutAsJsonAsync($"/api/certificates/{id}", dto);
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
            var response = await httpClient.DeleteAsync($"/api/certificates/{id}");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
