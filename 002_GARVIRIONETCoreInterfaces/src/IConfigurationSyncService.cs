using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Service for synchronizing configuration across cluster instances
/// </summary>
public interface IConfigurationSyncService
{
    /// <summary>
    /// Publish a configuration change notification to all instances
    /// </summary>
    Task PublishConfigurationChangeAsync(ConfigurationChangeEvent changeEvent);
    
    /// <summary>
    /// Subscribe to configuration change notifications
    /// </summary>
    Task SubscribeToConfigurationChangesAsync(Func<ConfigurationChangeEvent, Task> handler);
    
    /// <summary>
    /// Get the current global configuration serial number
    /// </summary>
    Task<long> GetCurrentSerialNumberAsync();
    
    /// <summary>
    /// Increment the global configuration serial number
    /// </summary>
    Task<long> IncrementSerialNumberAsync();

    /// <summary>
    /// Raise the global configuration serial number to one applied from a peer
    /// </summary>
    Task RaiseSerialNumberAsync(long serialNumber);
    
    /// <summary>
    /// Request a full configuration sync from the primary node
    /// </summary>
    Task<bool> RequestFullSyncAsync();
    
    /// <summary>
    /// Request incremental changes since a specific serial number
    /// </summary>
    Task<IEnumerable<ConfigurationChangeEvent>> RequestIncrementalSyncAsync(long fromSerial);
    
    /// <summary>
    /// Send NOTIFY message to all cluster instances (DNS-style)
    /// </summary>
    Task<Guid> SendNotifyAsync(string entityType, int entityId, ChangeOperation operation);
    
    /// <summary>
    /// Check if all instances have the same configuration serial
    /// </summary>
    Task<bool> IsConfigurationCurrentAsync();
    
    /// <summary>
    /// Get the health and serial status of all cluster instances
    /// </summary>
    Task<IEnumerable<ClusterInstanceStatus>> GetClusterStatusAsync();
    
    /// <summary>
    /// Wait for all cluster instances to be ready for sync
    /// </summary>
    Task<ClusterSyncResult> WaitForClusterSyncAsync(Guid syncOperationId, string entityType, int entityId, TimeSpan timeout);
}
