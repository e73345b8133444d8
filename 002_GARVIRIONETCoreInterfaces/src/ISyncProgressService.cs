using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Service for tracking synchronization progress between cluster instances
/// </summary>
public interface ISyncProgressService
{
    /// <summary>
    /// Start a new sync operation and get its ID
    /// </summary>
    Task<Guid> StartSyncOperationAsync(string nodeId, string peerNodeId, string syncType = "Manual", int? userId = null);
    
    /// <summary>
    /// Update progress for a sync operation
    /// </summary>
    Task UpdateProgressAsync(Guid operationId, int current, int total, string message);
    
    /// <summary>
    /// Record successful synchronization of an entity
    /// </summary>
    Task RecordEntitySyncedAsync(Guid operationId, string entityType, int entityId, string action, string? details = null);
    
    /// <summary>
    /// Record a conflict resolution
    /// </summary>
    Task RecordConflictAsync(Guid operationId, string entityType, int entityId, string reason);
    
    /// <summary>
    /// Record a sync error
    /// </summary>
    Task RecordErrorAsync(Guid operationId, string entityType, int entityId, string error);
    
    /// <summary>
    /// Complete a sync operation with final status
    /// </summary>
    Task<SyncOperation> CompleteSyncOperationAsync(Guid operationId, SyncStatus status, string? summary = null);
    
    /// <summary>
    /// Get details of a sync operation
    /// </summary>
    Task<SyncOperation?> GetSyncOperationAsync(Guid operationId);
    
    /// <summary>
    /// Get sync operations for a node, ordered by start time descending
    /// </summary>
    Task<IEnumerable<SyncOperation>> GetRecentSyncOperationsAsync(string nodeId, int limit = 50);
}
