/*
 * Wraps the backend API's DNS integration endpoints behind IDnsClientService, with one HTTP call
 * per method over the injected HttpClient. Every path is relative, so the client's base address
 * must already be set. No method lets an exception reach its caller; a failure becomes an empty
 * list, null, false, or a result whose Success is false and which carries a message. Test and sync
 * calls read private response records and copy them into the shared DnsTestResult and
 * DnsSyncResult types, filling missing fields with defaults.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public class DnsClientService : IDnsClientService
{
    private readonly HttpClient httpClient;

    public DnsClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<IEnumerable<DnsProviderDto>> GetProvidersAsync()
    {
        try
        {
            var response = await httpClient.GetFromJsonAsync<IEnumerable<DnsProviderDto>>("/api/dns/providers");
            // GetFromJsonAsync throws on a non-success status, so an HTTP error lands in the catch
            // and yields the same empty array as a null body.
            return response ?? Array.Empty<DnsProviderDto>();
        }
        catch
        {
            return Array.Empty<DnsProviderDto>();
        }
    }

    public async Task<DnsProviderDto?> GetProviderByIdAsync(int id)
    {
        try
        {
            // Null covers a missing provider as well as any transport, status or parse failure,
            // and callers cannot tell these apart.
            return await httpClient.GetFromJsonAsync<DnsProviderDto>($"/api/dns/providers/{id}");
        }
        catch
        {
            return null;
        }
    }

    public async Task<DnsProviderDto?> CreateProviderAsync(CreateDnsProviderDto dto)
    {
        try
        {
            var response = await httpClient.PostAsJsonAsync("/api/dns/providers", dto);
            // A rejected create becomes an exception here, and the catch maps it to null, so null
            // means no usable provider came back.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<DnsProviderDto>();
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> UpdateProviderAsync(int id, UpdateDnsProviderDto dto)
    {
        try
        {
            var response = await httpClient.PutAsJsonAsync($"/api/dns/providers/{id}", dto);
            // Only the status code decides the result; the response body is never read.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> DeleteProviderAsync(int id)
    {
        try
        {
            var response = await httpClient.DeleteAsync($"/api/dns/providers/{id}");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> ActivateProviderAsync(int id)
    {
        try
        {
            // Sends no body, so the id in the path is the whole request.
            var response = await httpClient.PostAsync($"/api/dns/providers/{id}/activate", null);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tests a stored provider by id, while the overload below posts connection settings with no
    /// stored id.
    /// </summary>
    public async Task<DnsTestResult> TestProviderConnectionAsync(int id)
    {
        try
        {
            var response = await httpClient.PostAsync($"/api/dns/providers/{id}/test", null);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<DnsTestResultResponse>();
                // A null body gives Success false and no message. For example,
                // {"success":true,"message":null} yields DnsTestResult(true, null, null).
                return new DnsTestResult(result?.Success ?? false, result?.ErrorMessage, result?.ErrorCode);
            }
            // An error status gets this fixed text, and whatever the server put in the body is
            // dropped.
            return new DnsTestResult(false, "Failed to test provider connection", null);
        }
        catch (Exception ex)
        {
            // Network, timeout and parse failures come back as the exception message instead of
            // being thrown.
            return new DnsTestResult(false, ex.Message, null);
        }
    }

    public async Task<DnsTestResult> TestProviderConnectionAsync(TestDnsProviderConnectionDto dto)
    {
        try
        {
            var response = await httpClient.PostAsJsonAsync("/api/dns/providers/test", dto);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<DnsTestResultResponse>();
                return new DnsTestResult(result?.Success ?? false, result?.ErrorMessage, result?.ErrorCode);
            }
            return new DnsTestResult(false, "Failed to test provider connection", null);
        }
        catch (Exception ex)
        {
            return new DnsTestResult(false, ex.Message, null);
        }
    }

    public async Task<DnsZoneListDto?> ListZonesAsync()
    {
        try
        {
            // GETs the zone list with no settings, while the overload below posts settings in the
            // body to the same path.
            return await httpClient.GetFromJsonAsync<DnsZoneListDto>("/api/dns/zones");
        }
        catch
        {
            return null;
        }
    }

    public async Task<DnsZoneListDto?> ListZonesAsync(TestDnsProviderConnectionDto dto)
    {
        try
        {
            var response = await httpClient.PostAsJsonAsync("/api/dns/zones", dto);
            return await response.Content.ReadFromJsonAsync<DnsZoneListDto>();
        }
        catch
        {
            return null;
        }
    }

    public async Task<DnsIntegrationStatusDto?> GetStatusAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<DnsIntegrationStatusDto>("/api/dns/status");
        }
        catch
        {
            return null;
        }
    }

    public async Task<IEnumerable<DnsRecordDto>> GetManagedRecordsAsync(int? proxyHostId = null)
    {
        try
        {
            // For example, proxyHostId 5 gives /api/dns/records?proxyHostId=5, and null leaves out
            // the query string.
            var url = proxyHostId.HasValue 
                ? $"/api/dns/records?proxyHostId={proxyHostId}" 
                : "/api/dns/records";
            var response = await httpClient.GetFromJsonAsync<IEnumerable<DnsRecordDto>>(url);
            return response ?? Array.Empty<DnsRecordDto>();
        }
        catch
        {
            return Array.Empty<DnsRecordDto>();
        }
    }

    public async Task<DnsSyncResult> SyncProxyHostRecordsAsync(int proxyHostId)
    {
        try
        {
            var response = await httpClient.PostAsync($"/api/dns/sync/{proxyHostId}", null);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<DnsSyncResultResponse>();
                // Each missing count becomes 0 and each missing list becomes a new empty list, so
                // callers can read Warnings and Errors without null checks.
                return new DnsSyncResult(
                    result?.Success ?? false, 
                    result?.Message, 
                    result?.RecordsCreated ?? 0, 
                    result?.RecordsUpdated ?? 0, 
                    result?.RecordsDeleted ?? 0, 
                    result?.RecordsFailed ?? 0,
                    result?.Warnings ?? new List<string>(),
                    result?.Errors ?? new List<string>());
            }
            return new DnsSyncResult(false, "Failed to sync DNS records", 0, 0, 0, 0, new List<string>(), new List<string>());
        }
        catch (Exception ex)
        {
            // The exception message goes into Message and is also the only entry of Errors,
            // whereas the error-status path above leaves Errors empty.
            return new DnsSyncResult(false, ex.Message, 0, 0, 0, 0, new List<string>(), new List<string> { ex.Message });
        }
    }

    /// <summary>
    /// The JSON property "message" binds to ErrorMessage. The other names match through the
    /// case-insensitive web defaults of ReadFromJsonAsync.
    /// </summary>
    private sealed record DnsTestResultResponse(bool Success, [property: JsonPropertyName("message")] string? ErrorMessage, string? ErrorCode);
    /// <summary>
    /// The sync endpoint's body is read into this record, and its fields are copied one for one
    /// into DnsSyncResult.
    /// </summary>
    private sealed record DnsSyncResultResponse(
        bool Success, 
        string Message, 
        int RecordsCreated, 
        int RecordsUpdated, 
        int RecordsDeleted, 
        int RecordsFailed,
        List<string> Warnings,
        List<string> Errors);
}
