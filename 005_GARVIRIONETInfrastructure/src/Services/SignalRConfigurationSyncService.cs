/*
 * Keeps configuration changes in step across instances: outgoing change events are stamped with
 * this instance's id and the current time, broadcast through a SignalR hub to every connected
 * client, then written to a change journal table. Serial numbers live in a ConfigVersions row that
 * IncrementSerialNumberAsync bumps before SendNotifyAsync builds an event, and
 * RaiseSerialNumberAsync moves it forward to a peer's value. Each method that reads or writes the
 * database opens its own DI scope for a fresh ApplicationDbContext, so no context is held between
 * calls. Incoming events pass through HandleIncomingConfigChangeAsync to the single handler set by
 * SubscribeToConfigurationChangesAsync. After SendNotifyAsync returns an operation id,
 * WaitForClusterSyncAsync polls the acknowledgment table until every healthy peer confirms it or
 * the timeout passes.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Infrastructure.Hubs;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// SignalR-based implementation of configuration synchronization service.
/// </summary>
public class SignalRConfigurationSyncService : IConfigurationSyncService, IDisposable
{
    /// <summary>
    /// Every database method creates and disposes a scope from this factory, so each
    /// ApplicationDbContext lives only for that one call.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<SignalRConfigurationSyncService> logger;
    private readonly IHubContext<ConfigurationSyncHub, IConfigurationSyncClient> hubContext;
    /// <summary>
    /// Stamped as SourceInstance on every outgoing event; incoming events carrying it are dropped,
    /// and it keeps this instance out of the peer list that WaitForClusterSyncAsync waits on.
    /// </summary>
    private readonly string instanceId;
    /// <summary>
    /// Read only when GetClusterStatusAsync has to add an entry for this instance itself.
    /// </summary>
    private readonly string instanceName;
    /// <summary>
    /// A single slot: a later subscription replaces the earlier handler, and while it is null
    /// incoming changes are only logged.
    /// </summary>
    private Func<ConfigurationChangeEvent, Task>? changeHandler;

    public SignalRConfigurationSyncService(
        IServiceScopeFactory scopeFactory,
        IConfiguration configuration,
        ILogger<SignalRConfigurationSyncService> logger,
        IHubContext<ConfigurationSyncHub, IConfigurationSyncClient> hubContext)
    {
        this.scopeFactory = scopeFactory;
        this.logger = logger;
        this.hubContext = hubContext;

        // Get instance ID from environment or generate one
        instanceId = Environment.GetEnvironmentVariable("INSTANCE_ID")
                     ?? Environment.MachineName
                     ?? Guid.NewGuid().ToString();

        // With INSTANCE_NAME unset the name equals the id, so the self entry in
        // GetClusterStatusAsync shows the id in both fields.
        instanceName = Environment.GetEnvironmentVariable("INSTANCE_NAME")
                       ?? instanceId;

        logger.LogInformation(
            "SignalR Sync Service initialized for instance {Instance}",
            instanceId);
    }

    /// <summary>
    /// Publishes a configuration change to all connected instances.
    /// </summary>
    public async Task PublishConfigurationChangeAsync(ConfigurationChangeEvent changeEvent)
    {
        // All exceptions are caught and logged, so callers such as SendNotifyAsync never see a
        // failed publish; if the broadcast throws, the journal write after it is skipped as well.
        try
        {
            // Overwrites whatever source and time the caller set; the journal row later reuses
            // this same timestamp.
            changeEvent.SourceInstance = instanceId;
            changeEvent.Timestamp = DateTime.UtcNow;

            logger.LogInformation(
                "Publishing configuration change: {EntityType}#{EntityId} ({Operation}) from {Instance}",
                changeEvent.EntityType,
                changeEvent.EntityId,
                changeEvent.Operation,
                instanceId);

            // Broadcast to all clients connected to the SignalR hub
            await hubContext.Clients.All.ReceiveConfigChange(changeEvent);

            // Record the change in the journal
            await RecordChangeInJournalAsync(changeEvent);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to publish configuration change via SignalR");
        }
    }

    /// <summary>
    /// Subscribes to configuration changes from other instances.
    /// </summary>
    public Task SubscribeToConfigurationChangesAsync(Func<ConfigurationChangeEvent, Task> handler)
    {
        // Only stores the delegate; it is invoked from HandleIncomingConfigChangeAsync, not from
        // here.
        changeHandler = handler;

        logger.LogInformation(
            "Instance {Instance} subscribed to configuration changes",
            instanceId);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets the current serial number from the database.
    /// </summary>
    public async Task<long> GetCurrentSerialNumberAsync()
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Takes the row with the highest SerialNumber, whereas IncrementSerialNumberAsync and
        // RaiseSerialNumberAsync pick the row with the highest Id.
        var version = await dbContext.ConfigVersions
            .OrderByDescending(cv => cv.SerialNumber)
            .FirstOrDefaultAsync();

        // An empty table reads as 0, so the first increment yields 1 and
        // RequestIncrementalSyncAsync(0) returns the whole journal.
        return version?.SerialNumber ?? 0;
    }

    /// <summary>
    /// Increments the serial number in the database and returns the new value.
    /// </summary>
    public async Task<long> IncrementSerialNumberAsync()
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Only the newest row by Id is updated in place; the table does not gain a row per change.
        var configVersion = await dbContext.ConfigVersions
            .OrderByDescending(cv => cv.Id)
            .FirstOrDefaultAsync();

        // With no row yet the serial starts at 1 and this instance is recorded as master.
        if (configVersion == null)
        {
            configVersion = new ConfigVersion
            {
                SerialNumber = 1,
                MasterInstance = instanceId,
                LastModified = DateTime.UtcNow
            };
            dbContext.ConfigVersions.Add(configVersion);
        }
        else
        {
            // For example 41 becomes 42, and whichever instance bumped it last becomes
            // MasterInstance.
            configVersion.SerialNumber++;
            configVersion.MasterInstance = instanceId;
            configVersion.LastModified = DateTime.UtcNow;
        }

        // Update entity counts
        configVersion.ProxyHostCount = await dbContext.ProxyHosts.CountAsync();
        // The four counts are a snapshot of the table sizes taken at each bump and saved together
        // with the new serial by the single SaveChangesAsync below.
        configVersion.StreamCount = await dbContext.Streams.CountAsync();
        configVersion.RedirectionCount = await dbContext.RedirectionHosts.CountAsync();
        configVersion.DeadHostCount = await dbContext.DeadHosts.CountAsync();

        await dbContext.SaveChangesAsync();

        logger.LogInformation(
            "Incremented serial number to {Serial} by {Instance}",
            configVersion.SerialNumber,
            instanceId);

        return configVersion.SerialNumber;
    }

    /// <summary>
    /// Raises the serial number to a peer's whose changes were applied here; a lower one changes
    /// nothing.
    /// </summary>
    public async Task RaiseSerialNumberAsync(long serialNumber)
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // The row IncrementSerialNumberAsync updates in place; with none yet, a new one.
        var configVersion = await dbContext.ConfigVersions.OrderByDescending(cv => cv.Id).FirstOrDefaultAsync()
            ?? dbContext.ConfigVersions.Add(new ConfigVersion { MasterInstance = instanceId }).Entity;
        // The serial only moves forward: local 10 with peer 12 becomes 12, while peer 8 leaves 10.
        // A row just added above is saved only when this raise happens.
        if (configVersion.SerialNumber < serialNumber)
        {
            configVersion.SerialNumber = serialNumber;
            configVersion.LastModified = DateTime.UtcNow;
            await dbContext.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Broadcasts a request for full configuration synchronization.
    /// </summary>
    public async Task<bool> RequestFullSyncAsync()
    {
        try
        {
            // The request carries this instance's id and current serial so receivers know who is
            // asking and from what point.
            var serial = await GetCurrentSerialNumberAsync();

            logger.LogInformation(
                "Requesting full configuration sync (current serial: {Serial})",
                serial);

            await hubContext.Clients.All.ReceiveFullSyncRequest(instanceId, serial);

            // True means the broadcast was sent, not that any instance has answered or synced.
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to request full sync");
            return false;
        }
    }

    /// <summary>
    /// Requests incremental changes since a specific serial number.
    /// </summary>
    public async Task<IEnumerable<ConfigurationChangeEvent>> RequestIncrementalSyncAsync(long fromSerial)
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Journal rows above fromSerial in ascending order, so replaying them in sequence rebuilds
        // the later state; e.g. fromSerial 10 with rows 9 to 13 returns 11, 12 and 13.
        var changes = await dbContext.ConfigChangeJournals
            .Where(j => j.SerialNumber > fromSerial)
            .OrderBy(j => j.SerialNumber)
            .Select(j => new ConfigurationChangeEvent
            {
                SerialNumber = j.SerialNumber,
                Timestamp = j.ChangeTimestamp,
                SourceInstance = j.SourceInstance,
                EntityType = j.EntityType,
                EntityId = j.EntityId,
                Operation = Enum.Parse<ChangeOperation>(j.Operation),
                ChangeData = j.ChangeData
            })
            .ToListAsync();

        logger.LogInformation(
            "Retrieved {Count} incremental changes since serial {Serial}",
            changes.Count,
            fromSerial);

        return changes;
    }

    /// <summary>
    /// Sends a notify message to cluster slaves about a configuration change.
    /// </summary>
    public async Task<Guid> SendNotifyAsync(string entityType, int entityId, ChangeOperation operation)
    {
        // Generate a unique ID to track this sync operation
        var syncOperationId = Guid.NewGuid();

        // The serial is taken before the entity is serialized, so a number is used up even when
        // serialization yields null. Delete and FullSync events carry no data, because a deleted
        // entity can no longer be loaded.
        var changeEvent = new ConfigurationChangeEvent
        {
            SerialNumber = await IncrementSerialNumberAsync(),
            EntityType = entityType,
            EntityId = entityId,
            Operation = operation,
            SyncOperationId = syncOperationId, // Track this sync operation
            ChangeData = operation is ChangeOperation.Delete or ChangeOperation.FullSync
                ? null
                : await SerializeEntityAsync(entityType, entityId)
        };

        await PublishConfigurationChangeAsync(changeEvent);

        // Callers pass this id to WaitForClusterSyncAsync, which matches SyncAcknowledgments rows
        // on it.
        return syncOperationId;
    }

    /// <summary>
    /// Waits for all cluster slaves to acknowledge a sync operation.
    /// </summary>
    public async Task<ClusterSyncResult> WaitForClusterSyncAsync(
        Guid syncOperationId,
        string entityType,
        int entityId,
        TimeSpan timeout)
    {
        // Counts and flags are filled in step by step; whatever was gathered before a timeout or
        // exception is still returned.
        var result = new ClusterSyncResult();
        var startTime = DateTime.UtcNow;

        try
        {
            logger.LogInformation(
                "Waiting for cluster sync acknowledgments for {EntityType}#{EntityId} (SyncOp: {SyncOpId}, Timeout: {Timeout}s)",
                entityType,
                entityId,
                syncOperationId,
                timeout.TotalSeconds);

            // One context serves every poll in the loop below instead of a new scope per poll.
            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Get all healthy cluster instances (excluding this master)
            var healthyInstances = await dbContext.ClusterInstances
                .Where(i => i.InstanceId != instanceId && i.IsHealthy)
                .Select(i => new { i.InstanceId, i.InstanceName })
                .ToListAsync();

            // The target is fixed when waiting starts: a peer that turns healthy later is not
            // waited for, and one that turns unhealthy still counts.
            result.TotalHealthyNodes = healthyInstances.Count;

            // With no other healthy peers there is nothing to wait for, so the call succeeds at
            // once.
            if (healthyInstances.Count == 0)
            {
                logger.LogInformation("No other healthy nodes in cluster. Sync considered successful.");
                result.Success = true;
                result.AcknowledgedNodes = 0;
                return result;
            }

            // Initialize node statuses
            result.NodeStatuses = healthyInstances.Select(n => new NodeSyncStatus
            {
                NodeId = n.InstanceId,
                NodeName = n.InstanceName,
                Acknowledged = false
            }).ToList();

            // Poll for acknowledgments
            var pollInterval = TimeSpan.FromMilliseconds(500);
            // Elapsed time is checked before each poll; with a 2 s timeout and the 500 ms delay
            // there are about four polls, fewer if the queries themselves take long.
            while ((DateTime.UtcNow - startTime) < timeout)
            {
                // Query acknowledgments
                var acknowledgments = await dbContext.SyncAcknowledgments
                    .Where(a => a.SyncOperationId == syncOperationId)
                    .ToListAsync();

                // Update node statuses based on acknowledgments
                foreach (var ack in acknowledgments)
                {
                    // Acknowledgments from nodes outside the healthy list are ignored.
                    var nodeStatus = result.NodeStatuses.FirstOrDefault(n => n.NodeId == ack.NodeId);
                    // Once a node has acknowledged successfully, later rows leave it alone; a
                    // failed row keeps Acknowledged false, so a successful row from the same node
                    // can still set it on a later poll.
                    if (nodeStatus != null && !nodeStatus.Acknowledged)
                    {
                        nodeStatus.Acknowledged = ack.Success;
                        nodeStatus.AcknowledgedAt = ack.AcknowledgedAt;
                        nodeStatus.ErrorMessage = ack.ErrorMessage;

                        logger.LogInformation(
                            "Node {NodeName} acknowledged sync: Success={Success}",
                            nodeStatus.NodeName,
                            ack.Success);
                    }
                }

                // Count acknowledged nodes
                result.AcknowledgedNodes = result.NodeStatuses.Count(n => n.Acknowledged);
                // Both counts are recomputed from the statuses on every poll; a node is counted as
                // failed only when it is unacknowledged and has an error message.
                result.FailedNodes = result.NodeStatuses.Count(n => !n.Acknowledged && !string.IsNullOrEmpty(n.ErrorMessage));

                // Check if all nodes have acknowledged
                if (result.AcknowledgedNodes == result.TotalHealthyNodes)
                {
                    // Success needs every healthy peer; one node that reported failure keeps the
                    // loop polling until the timeout.
                    result.Success = true;
                    logger.LogInformation(
                        "All {Count} nodes acknowledged sync successfully in {Elapsed}ms",
                        result.TotalHealthyNodes,
                        (DateTime.UtcNow - startTime).TotalMilliseconds);
                    return result;
                }

                // Wait before next poll
                await Task.Delay(pollInterval);
            }

            // Timeout reached
            result.TimedOut = true;
            // Reached only when the time runs out. For example, a 5 s timeout with 2 of 3
            // acknowledged gives "Sync timeout after 5s. 2/3 nodes acknowledged."
            result.Success = false;
            result.ErrorMessage = $"Sync timeout after {timeout.TotalSeconds}s. {result.AcknowledgedNodes}/{result.TotalHealthyNodes} nodes acknowledged.";

            logger.LogWarning(
                "Cluster sync timed out: {Acknowledged}/{Total} nodes acknowledged",
                result.AcknowledgedNodes,
                result.TotalHealthyNodes);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error waiting for cluster sync");
            // TimedOut is not set on this path, which tells an exception apart from a timeout that
            // was reached.
            result.Success = false;
            result.ErrorMessage = $"Exception: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Serializes an entity to JSON for broadcasting.
    /// </summary>
    private async Task<string?> SerializeEntityAsync(string entityType, int entityId)
    {
        // Any failure is logged and null is returned, so SendNotifyAsync still publishes the
        // event, only without ChangeData.
        try
        {
            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // The type name is matched case-insensitively, and "stream" and "streamproxy" map to
            // the same table; an unknown type yields null and is logged as not found. The Include
            // calls pull the related certificate, access list, locations and similar data into the
            // JSON.
            object? entity = entityType.ToLower() switch
            {
                "proxyhost" => await dbContext.ProxyHosts
                    .Include(p => p.Certificate)
                    .Include(p => p.AccessList)
                    .Include(p => p.Locations)
                    .FirstOrDefaultAsync(p => p.Id == entityId),

                "stream" or "streamproxy" => await dbContext.Streams
                    .FirstOrDefaultAsync(s => s.Id == entityId),

                "redirectionhost" => await dbContext.RedirectionHosts
                    .Include(r => r.Certificate)
                    .FirstOrDefaultAsync(r => r.Id == entityId),

                "deadhost" => await dbContext.DeadHosts
                    .Include(d => d.Certificate)
                    .FirstOrDefaultAsync(d => d.Id == entityId),

                "certificate" => await dbContext.Certificates
                    .FirstOrDefaultAsync(c => c.Id == entityId),

                "accesslist" => await dbContext.AccessLists
                    .Include(a => a.Authorizations)
                    .Include(a => a.Clients)
                    .FirstOrDefaultAsync(a => a.Id == entityId),

                "user" => await dbContext.Users
                    .FirstOrDefaultAsync(u => u.Id == entityId),

                "ratelimitsettings" => await dbContext.RateLimitSettings
                    .FirstOrDefaultAsync(r => r.Id == entityId),

                _ => null
            };

            if (entity == null)
            {
                logger.LogWarning(
                    "Could not find entity {EntityType}#{EntityId} for serialization",
                    entityType,
                    entityId);
                return null;
            }

            // IgnoreCycles drops back-references between the loaded navigations instead of
            // throwing, and null properties are left out to keep the payload small.
            var json = JsonSerializer.Serialize(entity, new JsonSerializerOptions
            {
                WriteIndented = false,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles
            });

            logger.LogDebug(
                "Serialized {EntityType}#{EntityId} ({Size} bytes)",
                entityType,
                entityId,
                json.Length);

            return json;
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Failed to serialize entity {EntityType}#{EntityId}",
                entityType,
                entityId);
            return null;
        }
    }

    /// <summary>
    /// Checks if the local configuration is up-to-date.
    /// </summary>
    public async Task<bool> IsConfigurationCurrentAsync()
    {
        try
        {
            // Compares the journal with the ConfigVersions serial; for example version 10 with
            // journal rows 11 and 12 counts 2, so the result is false.
            var currentSerial = await GetCurrentSerialNumberAsync();

            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Check if there are any changes after our current serial
            var laterChanges = await dbContext.ConfigChangeJournals
                .Where(j => j.SerialNumber > currentSerial)
                .CountAsync();

            return laterChanges == 0;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to check if configuration is current");
            return true; // Assume current to avoid continuous sync attempts
        }
    }

    /// <summary>
    /// Gets the status of all instances in the cluster.
    /// </summary>
    public async Task<IEnumerable<ClusterInstanceStatus>> GetClusterStatusAsync()
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // The stored IsHealthy flag is copied here and then overridden below by heartbeat age.
        var instances = await dbContext.ClusterInstances
            .Select(i => new ClusterInstanceStatus
            {
                InstanceId = i.InstanceId,
                InstanceName = i.InstanceName,
                IpAddress = i.IpAddress,
                Port = i.ApiPort,
                LastHeartbeat = i.LastHeartbeat,
                ConfigSerial = i.ConfigSerialNumber,
                IsHealthy = i.IsHealthy,
                Version = i.Version
            })
            .ToListAsync();

        // If this instance is not listed, add it
        if (!instances.Any(i => i.InstanceId == instanceId))
        {
            // When this instance is not registered, it is added with a loopback address, port 5000
            // and a heartbeat of now, so it always passes the health check below.
            instances.Add(new ClusterInstanceStatus
            {
                InstanceId = instanceId,
                InstanceName = instanceName,
                IpAddress = "127.0.0.1",
                Port = 5000,
                LastHeartbeat = DateTime.UtcNow,
                ConfigSerial = await GetCurrentSerialNumberAsync(),
                IsHealthy = true,
                Version = "1.2.0"
            });
        }

        // Calculate health based on heartbeat age
        var cutoff = DateTime.UtcNow.AddMinutes(-2);
        // Any heartbeat older than two minutes marks the instance unhealthy, e.g. one from three
        // minutes ago, even if the stored flag says healthy; this loop only clears the flag and
        // never sets it.
        foreach (var instance in instances)
        {
            if (instance.LastHeartbeat < cutoff)
            {
                instance.IsHealthy = false;
            }
        }

        return instances;
    }

    /// <summary>
    /// Handles incoming configuration changes from other instances.
    /// </summary>
    public async Task HandleIncomingConfigChangeAsync(ConfigurationChangeEvent changeEvent)
    {
        // Ignore changes from ourselves
        if (changeEvent.SourceInstance == instanceId)
        {
            // Dropping events that carry this instance's id keeps it from re-applying its own
            // changes if its own broadcast comes back to it.
            return;
        }

        logger.LogInformation(
            "Received configuration change from {Source}: {EntityType}#{EntityId} ({Operation})",
            changeEvent.SourceInstance,
            changeEvent.EntityType,
            changeEvent.EntityId,
            changeEvent.Operation);

        // With no subscriber the event is only logged and nothing is applied.
        if (changeHandler != null)
        {
            await changeHandler(changeEvent);
        }
    }

    /// <summary>
    /// Records a configuration change in the journal.
    /// </summary>
    private async Task RecordChangeInJournalAsync(ConfigurationChangeEvent changeEvent)
    {
        // Failures are only logged; the broadcast has already gone out, so peers may hold a change
        // that RequestIncrementalSyncAsync cannot return later.
        try
        {
            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // PreviousSerialNumber is always SerialNumber minus one, for example 42 gives 41,
            // whatever serial was actually recorded before.
            var journalEntry = new ConfigChangeJournal
            {
                SerialNumber = changeEvent.SerialNumber,
                PreviousSerialNumber = changeEvent.SerialNumber - 1,
                ChangeTimestamp = changeEvent.Timestamp,
                SourceInstance = changeEvent.SourceInstance,
                EntityType = changeEvent.EntityType,
                EntityId = changeEvent.EntityId,
                Operation = changeEvent.Operation.ToString(),
                ChangeData = changeEvent.ChangeData
            };

            dbContext.ConfigChangeJournals.Add(journalEntry);
            await dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to record change in journal");
        }
    }

    /// <summary>
    /// Disposes the service.
    /// </summary>
    public void Dispose()
    {
        // Only logs; none of the injected services are disposed here.
        logger.LogInformation("SignalR Sync Service disposing for instance {Instance}", instanceId);
        GC.SuppressFinalize(this);
    }
}
