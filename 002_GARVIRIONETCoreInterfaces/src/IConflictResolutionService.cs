using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Service for detecting and resolving configuration conflicts in cluster scenarios
/// </summary>
public interface IConflictResolutionService
{
    /// <summary>
    /// Detect and resolve configuration conflict between local and incoming entities
    /// </summary>
    Task<ConflictResolution> ResolveConflictAsync(BaseEntity localEntity, BaseEntity incomingEntity, string sourceNodeId);
    
    /// <summary>
    /// Get the current primary instance ID
    /// </summary>
    Task<string> GetPrimaryNodeIdAsync();
    
    /// <summary>
    /// Set the primary instance ID
    /// </summary>
    Task SetPrimaryNodeIdAsync(string nodeId, string modifiedBy);
}
