namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// A configuration change broadcast to the cluster.
/// </summary>
public class ConfigurationChangeEvent
{
    public long SerialNumber { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string SourceInstance { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public int EntityId { get; set; }
    public ChangeOperation Operation { get; set; }

    /// <summary>
    /// Set when the sender waits for acknowledgments.
    /// </summary>
    public Guid? SyncOperationId { get; set; }
    public string? ChangeData { get; set; }
}

/// <summary>
/// Kind of configuration change. Created, Updated and Deleted are aliases of Create, Update and Delete;
/// Insert, which peers apply, is the Create the controllers send.
/// </summary>
public enum ChangeOperation
{
    Create,
    Update,
    Delete,
    FullSync,
    ConfigRegenerated,
    Created = Create,
    Updated = Update,
    Deleted = Delete,
    Insert = Create
}

/// <summary>
/// What to do with an incoming change from a peer.
/// </summary>
public enum ConflictDecision
{
    Insert,
    ApplyIncoming,
    KeepLocal,
    Reject
}
