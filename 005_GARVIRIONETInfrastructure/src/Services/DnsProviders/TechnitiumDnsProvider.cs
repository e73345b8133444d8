using System.Text.Json;
using System.Web;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;

namespace GARVIRIO.NET.Infrastructure.Services.DnsProviders;

/// <summary>
/// DNS provider implementation for Technitium DNS Server
/// </summary>
public class TechnitiumDnsProvider : IDnsProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TechnitiumDnsProvider> _logger;

    public TechnitiumDnsProvider(
        IHttpClientFactory httpClientFactory,
        ILogger<TechnitiumDnsProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public string ProviderType => "technitium";
    public string DisplayName => "Technitium DNS Server";

    #region IDnsProvider Implementation

    public async Task<DnsOperationResult> TestConnectionAsync(DnsProviderConfig config)
    {
        try
        {
            var client = CreateHttpClient(config);
            var url = $"api/zones/list?token={HttpUtility.UrlEncode(config.ApiToken)}";
            
            var response = await client.GetAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Technitium connection test failed: HTTP {StatusCode}", response.StatusCode);
                return DnsOperationResult.Fail($"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}");
            }
            
            var result = JsonSerializer.Deserialize<TechnitiumResponse>(content, JsonOptions);
            
            if (result?.Status != "ok")
            {
                _logger.LogWarning("Technitium connection test failed: {Error}", result?.ErrorMessage);
                return DnsOperationResult.Fail(result?.ErrorMessage ?? "Unknown error");
            }
            
            _logger.LogInformation("Technitium connection test successful");
            return DnsOperationResult.Ok();
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Technitium connection test failed: HTTP error");
            return DnsOperationResult.Fail($"Connection failed: {ex.Message}", "CONNECTION_ERROR");
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            _logger.LogError(ex, "Technitium connection test failed: Timeout");
            return DnsOperationResult.Fail("Connection timeout", "TIMEOUT");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Technitium connection test failed: Unexpected error");
            return DnsOperationResult.Fail($"Unexpected error: {ex.Message}", "UNKNOWN_ERROR");
        }
    }

    public async Task<DnsOperationResult<IEnumerable<string>>> ListZonesAsync(DnsProviderConfig config)
    {
        try
        {
            var client = CreateHttpClient(config);
            var url = $"api/zones/list?token={HttpUtility.UrlEncode(config.ApiToken)}";
            
            var response = await client.GetAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            
            if (!response.IsSuccessStatusCode)
            {
                return DnsOperationResult<IEnumerable<string>>.Fail($"HTTP {(int)response.StatusCode}");
            }
            
            var result = JsonSerializer.Deserialize<TechnitiumZonesResponse>(content, JsonOptions);
            
            if (result?.Status != "ok")
            {
                return DnsOperationResult<IEnumerable<string>>.Fail(result?.ErrorMessage ?? "Unknown error");
            }
            
            var zoneNames = result.Response?.Zones?
                .Where(z => z.Type?.Equals("Primary", StringComparison.OrdinalIgnoreCase) == true ||
                           z.Type?.Equals("Secondary", StringComparison.OrdinalIgnoreCase) == true)
                .Select(z => z.Name ?? string.Empty)
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList() ?? new List<string>();
            
            _logger.LogInformation("Listed {Count} zones from Technitium", zoneNames.Count);
            return DnsOperationResult<IEnumerable<string>>.Ok(zoneNames);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list zones from Technitium");
            return DnsOperationResult<IEnumerable<string>>.Fail($"Failed to list zones: {ex.Message}");
        }
    }

    public async Task<DnsOperationResult<IEnumerable<DnsRecordInfo>>> ListRecordsAsync(DnsProviderConfig config, string zone)
    {
        try
        {
            var client = CreateHttpClient(config);
            var url = $"api/zones/records/get?token={HttpUtility.UrlEncode(config.ApiToken)}&domain={HttpUtility.UrlEncode(zone)}&zone={HttpUtility.UrlEncode(zone)}&listZone=true";
            
            var response = await client.GetAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            
            if (!response.IsSuccessStatusCode)
            {
                return DnsOperationResult<IEnumerable<DnsRecordInfo>>.Fail($"HTTP {(int)response.StatusCode}");
            }
            
            var result = JsonSerializer.Deserialize<TechnitiumRecordsResponse>(content, JsonOptions);
            
            if (result?.Status != "ok")
            {
                return DnsOperationResult<IEnumerable<DnsRecordInfo>>.Fail(result?.ErrorMessage ?? "Unknown error");
            }
            
            var records = result.Response?.Records?.Select(r => new DnsRecordInfo
            {
                Name = r.Name ?? string.Empty,
                Type = r.Type ?? string.Empty,
                Value = GetRecordValue(r),
                Ttl = r.Ttl,
                Disabled = r.Disabled
            }).ToList() ?? new List<DnsRecordInfo>();
            
            return DnsOperationResult<IEnumerable<DnsRecordInfo>>.Ok(records);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list records for zone {Zone}", zone);
            return DnsOperationResult<IEnumerable<DnsRecordInfo>>.Fail($"Failed to list records: {ex.Message}");
        }
    }

    public async Task<DnsOperationResult> CreateOrUpdateARecordAsync(
        DnsProviderConfig config, 
        string hostname, 
        string ipAddress, 
        int ttl)
    {
        return await AddOrUpdateRecordAsync(config, hostname, "A", ipAddress, ttl);
    }

    public async Task<DnsOperationResult> CreateOrUpdateAAAARecordAsync(
        DnsProviderConfig config, 
        string hostname, 
        string ipv6Address, 
        int ttl)
    {
        return await AddOrUpdateRecordAsync(config, hostname, "AAAA", ipv6Address, ttl);
    }

    public async Task<DnsOperationResult> CreateOrUpdateCNameRecordAsync(
        DnsProviderConfig config, 
        string hostname, 
        string target, 
        int ttl)
    {
        return await AddOrUpdateRecordAsync(config, hostname, "CNAME", target, ttl);
    }

    public async Task<DnsOperationResult> DeleteRecordAsync(
        DnsProviderConfig config, 
        string hostname, 
        string recordType)
    {
        try
        {
            var zone = ExtractZone(hostname, config.DefaultZone);
            var client = CreateHttpClient(config);
            
            // First, get existing records to find the value
            var getUrl = $"api/zones/records/get?token={HttpUtility.UrlEncode(config.ApiToken)}&domain={HttpUtility.UrlEncode(hostname)}&zone={HttpUtility.UrlEncode(zone)}";
            var getResponse = await client.GetAsync(getUrl);
            var getContent = await getResponse.Content.ReadAsStringAsync();
            
            if (!getResponse.IsSuccessStatusCode)
            {
                return DnsOperationResult.Fail($"HTTP {(int)getResponse.StatusCode}");
            }
            
            var getResult = JsonSerializer.Deserialize<TechnitiumRecordsResponse>(getContent, JsonOptions);
            
            if (getResult?.Status != "ok")
            {
                return DnsOperationResult.Fail(getResult?.ErrorMessage ?? "Unknown error");
            }
            
            var records = getResult.Response?.Records
                ?.Where(r => r.Type?.Equals(recordType, StringComparison.OrdinalIgnoreCase) == true &&
                            r.Name?.Equals(hostname, StringComparison.OrdinalIgnoreCase) == true)
                .ToList();
            
            if (records == null || !records.Any())
            {
                _logger.LogInformation("No {Type} record found for {Hostname}, nothing to delete", recordType, hostname);
                return DnsOperationResult.Ok(); // Record doesn't exist, nothing to delete
            }
            
            // Delete each matching record
            foreach (var record in records)
            {
                var value = GetRecordValue(record);
                var deleteUrl = BuildDeleteUrl(config.ApiToken, hostname, zone, recordType, value);
                
                var deleteResponse = await client.GetAsync(deleteUrl);
                var deleteContent = await deleteResponse.Content.ReadAsStringAsync();
                
                var result = JsonSerializer.Deserialize<TechnitiumResponse>(deleteContent, JsonOptions);
                
                if (result?.Status != "ok")
                {
                    _logger.LogWarning("Failed to delete {Type} record {Hostname}: {Error}", 
                        recordType, hostname, result?.ErrorMessage);
                    return DnsOperationResult.Fail(result?.ErrorMessage ?? "Unknown error");
                }
            }
            
            _logger.LogInformation("Deleted {Type} record for {Hostname}", recordType, hostname);
            return DnsOperationResult.Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete {Type} record for {Hostname}", recordType, hostname);
            return DnsOperationResult.Fail($"Failed to delete record: {ex.Message}");
        }
    }

    #endregion

    #region Private Helpers

    private async Task<DnsOperationResult> AddOrUpdateRecordAsync(
        DnsProviderConfig config,
        string hostname,
        string recordType,
        string value,
        int ttl)
    {
        try
        {
            var zone = ExtractZone(hostname, config.DefaultZone);
            var client = CreateHttpClient(config);
            
            // Technitium doesn't have a direct "update" - delete and add
            await DeleteRecordAsync(config, hostname, recordType);
            
            var url = BuildAddUrl(config.ApiToken, hostname, zone, recordType, value, ttl);
            
            var encodedToken = HttpUtility.UrlEncode(config.ApiToken);
            _logger.LogDebug("Adding DNS record: {Url}", string.IsNullOrEmpty(encodedToken) ? url : url.Replace(encodedToken, "***"));
            
            var response = await client.GetAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to add {Type} record: HTTP {StatusCode}", recordType, response.StatusCode);
                return DnsOperationResult.Fail($"HTTP {(int)response.StatusCode}");
            }
            
            var result = JsonSerializer.Deserialize<TechnitiumResponse>(content, JsonOptions);
            
            if (result?.Status != "ok")
            {
                _logger.LogWarning("Failed to add {Type} record: {Error}", recordType, result?.ErrorMessage);
                return DnsOperationResult.Fail(result?.ErrorMessage ?? "Unknown error");
            }
            
            _logger.LogInformation("Created/Updated {Type} record: {Hostname} -> {Value} (TTL: {Ttl})", 
                recordType, hostname, value, ttl);
            return DnsOperationResult.Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create/update {Type} record for {Hostname}", recordType, hostname);
            return DnsOperationResult.Fail($"Failed to create record: {ex.Message}");
        }
    }

    private HttpClient CreateHttpClient(DnsProviderConfig config)
    {
        var client = _httpClientFactory.CreateClient("Technitium");
        client.BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/");
        client.Timeout = TimeSpan.FromSeconds(30);
        return client;
    }

    private static string ExtractZone(string hostname, string defaultZone)
    {
        // If the hostname equals the zone, return the zone
        if (hostname.Equals(defaultZone, StringComparison.OrdinalIgnoreCase))
            return defaultZone;
        
        // If hostname ends with zone, it's a subdomain
        if (hostname.EndsWith("." + defaultZone, StringComparison.OrdinalIgnoreCase))
            return defaultZone;
        
        // Try to extract base domain (last 2 parts for most domains)
        var parts = hostname.Split('.');
        if (parts.Length >= 2)
        {
            return string.Join(".", parts.TakeLast(2));
        }
        
        return defaultZone;
    }

    private static string BuildAddUrl(string token, string hostname, string zone, string type, string value, int ttl)
    {
        var baseUrl = $"api/zones/records/add?token={HttpUtility.UrlEncode(token)}&domain={HttpUtility.UrlEncode(hostname)}&zone={HttpUtility.UrlEncode(zone)}&type={type}&ttl={ttl}";
        
        return type.ToUpperInvariant() switch
        {
            "A" => $"{baseUrl}&ipAddress={HttpUtility.UrlEncode(value)}",
            "AAAA" => $"{baseUrl}&ipAddress={HttpUtility.UrlEncode(value)}",
            "CNAME" => $"{baseUrl}&cname={HttpUtility.UrlEncode(value)}",
            _ => throw new ArgumentException($"Unsupported record type: {type}")
        };
    }

    private static string BuildDeleteUrl(string token, string hostname, string zone, string type, string value)
    {
        var baseUrl = $"api/zones/records/delete?token={HttpUtility.UrlEncode(token)}&domain={HttpUtility.UrlEncode(hostname)}&zone={HttpUtility.UrlEncode(zone)}&type={type}";
        
        return type.ToUpperInvariant() switch
        {
            "A" => $"{baseUrl}&ipAddress={HttpUtility.UrlEncode(value)}",
            "AAAA" => $"{baseUrl}&ipAddress={HttpUtility.UrlEncode(value)}",
            "CNAME" => $"{baseUrl}&cname={HttpUtility.UrlEncode(value)}",
            _ => baseUrl
        };
    }

    private static string GetRecordValue(TechnitiumRecord record)
    {
        return record.Type?.ToUpperInvariant() switch
        {
            "A" => record.RData?.IpAddress ?? string.Empty,
            "AAAA" => record.RData?.IpAddress ?? string.Empty,
            "CNAME" => record.RData?.Cname ?? string.Empty,
            "MX" => record.RData?.Exchange ?? string.Empty,
            "TXT" => record.RData?.Text ?? string.Empty,
            "NS" => record.RData?.NameServer ?? string.Empty,
            _ => record.RData?.ToString() ?? string.Empty
        };
    }

    #endregion

    #region JSON Models

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private class TechnitiumResponse
    {
        public string? Status { get; init; }
        public string? ErrorMessage { get; init; }
    }

    private sealed class TechnitiumZonesResponse : TechnitiumResponse
    {
        public TechnitiumZonesResponseData? Response { get; init; }
    }

    private sealed class TechnitiumZonesResponseData
    {
        public List<TechnitiumZone>? Zones { get; init; }
    }

    private sealed class TechnitiumZone
    {
        public string? Name { get; init; }
        public string? Type { get; init; }
        public bool Disabled { get; init; }
    }

    private sealed class TechnitiumRecordsResponse : TechnitiumResponse
    {
        public TechnitiumRecordsResponseData? Response { get; init; }
    }

    private sealed class TechnitiumRecordsResponseData
    {
        public List<TechnitiumRecord>? Records { get; init; }
    }

    private sealed class TechnitiumRecord
    {
        public string? Name { get; init; }
        public string? Type { get; init; }
        public int Ttl { get; init; }
        public bool Disabled { get; init; }
        public TechnitiumRData? RData { get; init; }
    }

    private sealed class TechnitiumRData
    {
        public string? IpAddress { get; init; }
        public string? Cname { get; init; }
        public string? Exchange { get; init; }
        public string? Text { get; init; }
        public string? NameServer { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("nsdname")]
        public string? Nsdname { get; init; }
    }

    #endregion
}
