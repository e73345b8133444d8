using GARVIRIO.NET.Core.Interfaces;

namespace GARVIRIO.NET.Core.Entities;

/// <summary>
/// A key/value cluster setting (e.g. "PrimaryNodeId").
/// </summary>
public class ClusterConfiguration : BaseEntity
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string? Description { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>
/// A node of the cluster, as last heard from.
/// </summary>
public class ClusterInstance : BaseEntity
{
    public string InstanceId { get; set; } = string.Empty;
    public string InstanceName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public int ApiPort { get; set; }
    public DateTime LastHeartbeat { get; set; }
    public bool IsHealthy { get; set; }
    public string? Version { get; set; }
    public int ConfigCount { get; set; }
    public DateTime JoinedAt { get; set; } = DateTime.UtcNow;
    public long ConfigSerialNumber { get; set; }
    public bool IsSignalRConnected { get; set; }
    public bool AcceptingWrites { get; set; } = true;
    public int FailedSyncCount { get; set; }
    public DateTime? LastSignalRHeartbeat { get; set; }
    public string? SignalRConnectionId { get; set; }
    public DateTime? LastSuccessfulSync { get; set; }
}

/// <summary>
/// The configuration serial number (SOA-like) and entity counts of this node.
/// </summary>
public class ConfigVersion : BaseEntity
{
    public long SerialNumber { get; set; }
    public string MasterInstance { get; set; } = string.Empty;
    public DateTime LastModified { get; set; } = DateTime.UtcNow;
    public int ProxyHostCount { get; set; }
    public int StreamCount { get; set; }
    public int RedirectionCount { get; set; }
    public int DeadHostCount { get; set; }
    public int RefreshSeconds { get; set; }
    public int RetrySeconds { get; set; }
    public int ExpireSeconds { get; set; }
    public int MinimumTTL { get; set; }
}

/// <summary>
/// One configuration change, kept for incremental sync.
/// </summary>
public class ConfigChangeJournal : BaseEntity
{
    public long SerialNumber { get; set; }
    public long PreviousSerialNumber { get; set; }
    public DateTime ChangeTimestamp { get; set; } = DateTime.UtcNow;
    public string SourceInstance { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public int EntityId { get; set; }

    /// <summary>
    /// A ChangeOperation name.
    /// </summary>
    public string Operation { get; set; } = string.Empty;
    public string? ChangeData { get; set; }
}

/// <summary>
/// State of a sync operation.
/// </summary>
public enum SyncStatus
{
    InProgress,
    Completed,
    Failed
}

/// <summary>
/// One sync run between this node and a peer, with its progress and counts.
/// </summary>
public class SyncOperation : BaseEntity
{
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public string NodeId { get; set; } = string.Empty;
    public string PeerNodeId { get; set; } = string.Empty;
    public string SyncType { get; set; } = "Manual";
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    public double? DurationSeconds { get; set; }
    public SyncStatus Status { get; set; } = SyncStatus.InProgress;
    public int TotalEntities { get; set; }
    public int SyncedEntities { get; set; }
    public int SkippedEntities { get; set; }
    public int ConflictedEntities { get; set; }
    public int FailedEntities { get; set; }
    public string? ProgressMessage { get; set; }
    public int? UserId { get; set; }
    public User? User { get; set; }

    /// <summary>
    /// JSON.
    /// </summary>
    public string? SyncDetails { get; set; }

    /// <summary>
    /// JSON list.
    /// </summary>
    public string? ErrorMessages { get; set; }
    public long StartingSerial { get; set; }
    public long EndingSerial { get; set; }
}

/// <summary>
/// A peer's acknowledgment that it applied a synced change.
/// </summary>
public class SyncAcknowledgment : BaseEntity
{
    public Guid SyncOperationId { get; set; }
    public string NodeId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public DateTime AcknowledgedAt { get; set; } = DateTime.UtcNow;
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// The current cluster leader (primary node).
/// </summary>
public class LeaderInfo
{
    public bool HasLeader { get; set; }
    public string? LeaderNodeId { get; set; }
    public string? LeaderNodeName { get; set; }
    public string? LeaderIpAddress { get; set; }
    public bool IsManualOverride { get; set; }
    public bool IsHealthy { get; set; }
    public DateTime? ElectedAt { get; set; }
    public string? ElectedBy { get; set; }
}

/// <summary>
/// A node as reported in the cluster status.
/// </summary>
public class ClusterInstanceStatus
{
    public string InstanceId { get; set; } = string.Empty;
    public string InstanceName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public int Port { get; set; }
    public DateTime LastHeartbeat { get; set; }
    public bool IsHealthy { get; set; }
    public long ConfigSerial { get; set; }
    public string? Version { get; set; }
}

/// <summary>
/// Outcome of waiting for the healthy peers to acknowledge a change.
/// </summary>
public class ClusterSyncResult
{
    public bool Success { get; set; }
    public int TotalHealthyNodes { get; set; }
    public int AcknowledgedNodes { get; set; }
    public int FailedNodes { get; set; }
    public List<NodeSyncStatus> NodeStatuses { get; set; } = new();
    public bool TimedOut { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Acknowledgment state of one peer.
/// </summary>
public class NodeSyncStatus
{
    public string NodeId { get; set; } = string.Empty;
    public string NodeName { get; set; } = string.Empty;
    public bool Acknowledged { get; set; }
    public DateTime? AcknowledgedAt { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// How an incoming change from a peer meets the local copy.
/// </summary>
public class ConflictResolution
{
    public ConflictDecision Decision { get; set; }
    public string Reason { get; set; } = string.Empty;
    public bool WasConflict { get; set; }
    public DateTime IncomingTimestamp { get; set; }
    public string? IncomingNodeId { get; set; }
    public DateTime LocalTimestamp { get; set; }
    public string? LocalNodeId { get; set; }
}
