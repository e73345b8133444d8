using System.Text.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

/// <summary>
/// Service for interacting with cluster management API endpoints
/// </summary>
public interface IClusterClientService
{
    /// <summary>
    /// Get the current cluster status including all instances
    /// </summary>
    Task<ClusterStatusResponse?> GetClusterStatusAsync();

    /// <summary>
    /// Get all cluster instances
    /// </summary>
    Task<IEnumerable<ClusterInstanceDto>> GetInstancesAsync();

    /// <summary>
    /// Request a full sync
    /// </summary>
    Task<bool> RequestFullSyncAsync();

    /// <summary>
    /// Regenerate configurations
    /// </summary>
    Task<bool> RegenerateConfigsAsync();

    /// <summary>
    /// Get sync operation history
    /// </summary>
    Task<List<object>?> GetSyncHistoryAsync(int limit = 50);

    /// <summary>
    /// Get current sync operations
    /// </summary>
    Task<List<object>?> GetCurrentSyncOperationsAsync();

    /// <summary>
    /// Get cluster logs
    /// </summary>
    Task<JsonElement?> GetLogsAsync(int lines = 100, string? filter = null);

    /// <summary>
    /// Get the primary node status
    /// </summary>
    Task<PrimaryNodeResponse> GetPrimaryNodeAsync();

    /// <summary>
    /// Set a node as the primary node
    /// </summary>
    Task<bool> SetPrimaryNodeAsync(string nodeId);

    /// <summary>
    /// Clear the primary node
    /// </summary>
    Task<bool> ClearPrimaryNodeAsync();

    /// <summary>
    /// Get cluster configuration
    /// </summary>
    Task<ClusterConfigurationDto> GetClusterConfigurationAsync();

    /// <summary>
    /// Save cluster configuration
    /// </summary>
    Task<bool> SaveClusterConfigurationAsync(ClusterConfigurationDto request);

    /// <summary>
    /// Get current leader information
    /// </summary>
    Task<LeaderInfoResponse> GetLeaderInfoAsync();

    /// <summary>
    /// Trigger a new leader election
    /// </summary>
    Task<LeaderElectionResultResponse> TriggerElectionAsync();

    /// <summary>
    /// Clear the leader override
    /// </summary>
    Task<bool> ClearLeaderOverrideAsync();
}
