using System.Net.Http.Json;
using System.Text.Json;

namespace GARVIRIO.NET.Web.Services;

/// <summary>
/// Every call catches all exceptions. Reads return null rather than empty on failure, so failure
/// differs from an empty cluster, and writes return false.
/// </summary>
public class ClusterClientService : IClusterClientService
{
    private readonly HttpClient httpClient;

    public ClusterClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<ClusterStatusResponse?> GetClusterStatusAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<ClusterStatusResponse>("/api/cluster/status");
        }
        catch
        {
            return null;
        }
    }

    public async Task<IEnumerable<ClusterInstanceDto>?> GetInstancesAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<IEnumerable<ClusterInstanceDto>>("/api/cluster/instances");
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> RequestFullSyncAsync()
    {
        try
        {
            var response = await httpClient.PostAsync("/api/cluster/sync/full", null);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> RegenerateConfigsAsync()
    {
        try
        {
            var response = await httpClient.PostAsync("/api/cluster/sync/regenerate", null);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// limit goes into the query unchecked, so zero or negative values pass through to the API.
    /// </summary>
    public async Task<List<object>?> GetSyncHistoryAsync(int limit = 50)
    {
        try
        {
            // The API wraps the rows in "operations"; typed rows let the page bind their members dynamically.
            return (await httpClient.GetFromJsonAsync<SyncOperationList>($"/api/cluster/sync/history?limit={limit}"))?.Operations.Cast<object>().ToList();
        }
        catch
        {
            return null;
        }
    }

    public async Task<List<object>?> GetCurrentSyncOperationsAsync()
    {
        try
        {
            return (await httpClient.GetFromJsonAsync<SyncOperationList>("/api/cluster/sync/current"))?.Operations.Cast<object>().ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a nullable JsonElement so that failure can be null. A JSON null body still yields a
    /// JsonElement of kind Null, not a C# null.
    /// </summary>
    public async Task<JsonElement?> GetLogsAsync(int lines = 100, string? filter = null)
    {
        try
        {
            var url = $"/api/cluster/logs?lines={lines}";
            // A blank or whitespace filter is left out. Otherwise it is escaped, so "a b&c"
            // becomes "a%20b%26c".
            if (!string.IsNullOrWhiteSpace(filter))
            {
                url += $"&filter={Uri.EscapeDataString(filter)}";
            }
            return await httpClient.GetFromJsonAsync<JsonElement>(url);
        }
        catch
        {
            return null;
        }
    }

    public async Task<PrimaryNodeResponse?> GetPrimaryNodeAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<PrimaryNodeResponse>("/api/cluster/primary");
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> SetPrimaryNodeAsync(string nodeId)
    {
        try
        {
            // PostAsJsonAsync uses web defaults, so the body is sent with the camelCase name
            // nodeId.
            var response = await httpClient.PostAsJsonAsync("/api/cluster/primary", new { NodeId = nodeId });
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> ClearPrimaryNodeAsync()
    {
        try
        {
            var response = await httpClient.DeleteAsync("/api/cluster/primary");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<ClusterConfigurationDto?> GetClusterConfigurationAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<ClusterConfigurationDto>("/api/cluster/configuration");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The whole configuration is posted, and any 2xx status counts as saved.
    /// </summary>
    public async Task<bool> SaveClusterConfigurationAsync(ClusterConfigurationDto request)
    {
        try
        {
            var response = await httpClient.PostAsJsonAsync("/api/cluster/configuration", request);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<LeaderInfoResponse?> GetLeaderInfoAsync()
    {
        try
        {
            return await httpClient.GetFromJsonAsync<LeaderInfoResponse>("/api/cluster/leader");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A 2xx response is the only one whose body is read. Other statuses and exceptions both yield
    /// null.
    /// </summary>
    public async Task<LeaderElectionResultResponse?> TriggerElectionAsync()
    {
        try
        {
            var response = await httpClient.PostAsync("/api/cluster/leader/elect", null);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<LeaderElectionResultResponse>();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> ClearLeaderOverrideAsync()
    {
        try
        {
            var response = await httpClient.DeleteAsync("/api/cluster/leader/override");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private sealed record SyncOperationList(List<SyncOperationRow> Operations);
}

/// <summary>
/// One sync operation as the sync history and current-operations endpoints list it.
/// </summary>
public sealed record SyncOperationRow(
    string SyncType,
    string PeerNodeId,
    DateTime StartedAt,
    double? DurationSeconds,
    string Status,
    int TotalEntities,
    int ProcessedEntities,
    int SyncedEntities,
    int SkippedEntities,
    int ConflictedEntities,
    int FailedEntities,
    [property: System.Text.Json.Serialization.JsonPropertyName("progressPercentage")] double ProgressPercent,
    string? UserEmail);
