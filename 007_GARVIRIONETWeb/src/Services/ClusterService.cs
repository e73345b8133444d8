/*
 * Data shapes for the JSON of the cluster API: a status snapshot with per-instance rows,
 * configuration version and health summary, along with instance records, primary-node lookups,
 * cluster settings and sync operations. None of the classes has any logic; they are plain settable
 * properties that a JSON deserializer fills. Several properties carry JsonPropertyName, so the C#
 * name differs from the wire name (IsUpToDate is read from "isSynchronized", for example).
 * Renaming one of those attribute strings breaks nothing at compile time. The property would
 * simply stop binding and keep its default.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GARVIRIO.NET.Web.Services
{
    /// <summary>
    /// Response from cluster status endpoint
    /// </summary>
    public class ClusterStatusResponse
    {
        /// <summary>
        /// Bound from "currentInstanceId". If the key is absent, the value stays the empty-string
        /// default rather than null.
        /// </summary>
        [JsonPropertyName("currentInstanceId")]
        public string CurrentInstance { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so a response without an instances key still gives an empty
        /// collection. An explicit JSON null would replace it with null.
        /// </summary>
        public List<ClusterInstanceStatusDto> Instances { get; set; } = new();
        /// <summary>
        /// Read from "currentSerialNumber". This is the cluster-wide serial that each instance's
        /// ConfigSerial can be set against.
        /// </summary>
        [JsonPropertyName("currentSerialNumber")]
        public long GlobalSerial { get; set; }
        /// <summary>
        /// Nullable, so a response without "latestConfigVersion" leaves it null instead of an empty
        /// object.
        /// </summary>
        [JsonPropertyName("latestConfigVersion")]
        public ConfigVersionDto? ConfigVersion { get; set; }
        /// <summary>
        /// The health counts arrive under "summary" and stay null when that key is missing.
        /// </summary>
        [JsonPropertyName("summary")]
        public ClusterHealthDto? ClusterHealth { get; set; }
    }

    /// <summary>
    /// Instance status information for cluster monitoring
    /// </summary>
    public class ClusterInstanceStatusDto
    {
        public string InstanceId { get; set; } = string.Empty;
        public string InstanceName { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public int Port { get; set; }
        public DateTime LastHeartbeat { get; set; }
        [JsonPropertyName("timeSinceHeartbeat")]
        public TimeSpan HeartbeatAge { get; set; }
        public long ConfigSerial { get; set; }
        /// <summary>
        /// Wire name "isSynchronized". Together with SerialLag (wire name "configLag"), it
        /// describes how far this instance's ConfigSerial is from the cluster's.
        /// </summary>
        [JsonPropertyName("isSynchronized")]
        public bool IsUpToDate { get; set; }
        [JsonPropertyName("configLag")]
        public long SerialLag { get; set; }
        public bool IsHealthy { get; set; }
        public string? Version { get; set; }
    }

    /// <summary>
    /// Configuration version information
    /// </summary>
    public class ConfigVersionDto
    {
        public long SerialNumber { get; set; }
        public DateTime LastModified { get; set; }
        public string MasterInstance { get; set; } = string.Empty;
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
    /// Overall cluster health status
    /// </summary>
    public class ClusterHealthDto
    {
        public int TotalInstances { get; set; }
        public int HealthyInstances { get; set; }
        public int UnhealthyInstances { get; set; }
        /// <summary>
        /// The wire names speak of synchronized and out-of-sync instances, while the C# names speak
        /// of up-to-date and outdated ones.
        /// </summary>
        [JsonPropertyName("synchronizedInstances")]
        public int UpToDateInstances { get; set; }
        [JsonPropertyName("outOfSyncInstances")]
        public int OutdatedInstances { get; set; }
    }

    /// <summary>
    /// Cluster instance information from backend API
    /// </summary>
    public class ClusterInstanceDto
    {
        public int Id { get; set; }
        public string InstanceId { get; set; } = string.Empty;
        public string InstanceName { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public int ApiPort { get; set; }

        // Health and sync status
        public DateTime LastHeartbeat { get; set; }
        public long ConfigSerialNumber { get; set; }
        public bool IsHealthy { get; set; }
        public string? StatusMessage { get; set; }

        // Metadata
        public string? Version { get; set; }
        public DateTime JoinedAt { get; set; }

        // Statistics
        public int ConfigCount { get; set; }
        public string? NginxVersion { get; set; }

        // Cluster coordination
        public bool AcceptingWrites { get; set; }
        public DateTime? LastSuccessfulSync { get; set; }
        public int FailedSyncCount { get; set; }
    }

    /// <summary>
    /// Response for primary node queries
    /// </summary>
    public class PrimaryNodeResponse
    {
        /// <summary>
        /// All three renamed properties bind from the short wire names "hasPrimary", "nodeId" and
        /// "nodeInfo". PrimaryNodeId and PrimaryInstance stay null when those keys are absent.
        /// </summary>
        [JsonPropertyName("hasPrimary")]
        public bool HasPrimaryNode { get; set; }
        [JsonPropertyName("nodeId")]
        public string? PrimaryNodeId { get; set; }
        [JsonPropertyName("nodeInfo")]
        public PrimaryNodeInstanceInfo? PrimaryInstance { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Primary node instance information
    /// </summary>
    public class PrimaryNodeInstanceInfo
    {
        public string InstanceId { get; set; } = string.Empty;
        public string InstanceName { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public int ApiPort { get; set; }
        public bool IsHealthy { get; set; }
        public DateTime LastHeartbeat { get; set; }
    }

    /// <summary>
    /// Cluster configuration settings
    /// </summary>
    public class ClusterConfigurationDto
    {
        /// <summary>
        /// The initializers are what a new instance holds and what a deserialized one keeps for any
        /// missing key: 90 retention days, 30 and 60 for the two intervals, auto-sync on,
        /// "primary_then_timestamp" as strategy and 3 retries.
        /// </summary>
        public int AuditLogRetentionDays { get; set; } = 90;
        public int HeartbeatInterval { get; set; } = 30;
        public int SyncCheckInterval { get; set; } = 60;
        public bool AutoSyncEnabled { get; set; } = true;
        public string ConflictStrategy { get; set; } = "primary_then_timestamp";
        public int MaxSyncRetries { get; set; } = 3;
    }

    /// <summary>
    /// One sync operation of /api/cluster/sync/history or /sync/current. The sync history page reads
    /// its items through dynamic, which needs real properties (a JsonElement has none).
    /// </summary>
    public class SyncOperationDto
    {
        public string SyncType { get; set; } = string.Empty;
        public string? PeerNodeId { get; set; }
        public DateTime StartedAt { get; set; }
        /// <summary>
        /// Nullable, so a missing duration stays null instead of reading as zero.
        /// </summary>
        public double? DurationSeconds { get; set; }
        public string? Status { get; set; }
        public int TotalEntities { get; set; }
        public int ProcessedEntities { get; set; }
        public int SyncedEntities { get; set; }
        public int SkippedEntities { get; set; }
        public int ConflictedEntities { get; set; }
        public int FailedEntities { get; set; }
        /// <summary>
        /// Bound from "progressPercentage". Without the attribute, this property would not match
        /// that key.
        /// </summary>
        [JsonPropertyName("progressPercentage")]
        public double ProgressPercent { get; set; }
        public string? UserEmail { get; set; }
    }
}
