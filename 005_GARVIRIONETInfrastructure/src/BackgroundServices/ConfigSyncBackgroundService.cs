/*
 * Keeps this node's database and generated nginx configuration in step with cluster peers by
 * applying replicated change events, which arrive either pushed through a subscription or pulled
 * by an hourly drift check. Each event goes through HandleConfigurationChangeAsync. It opens a DI
 * scope, picks a per-entity handler by the lower-cased entity type, then raises the local serial
 * and, for cluster operations, sends an acknowledgment back over SignalR. Host handlers
 * deserialize the record state from the event's JSON, check it with the conflict-resolution
 * service, write it with EF Core, regenerate that entity's nginx file and reload nginx. A full
 * sync instead rewrites every config from the local database and reports progress under an
 * operation id held in an AsyncLocal field that the handlers read.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.BackgroundServices;

/// <summary>
/// Background service that continuously monitors for configuration changes
/// and automatically syncs with peers using the Serial table
/// </summary>
public class ConfigSyncBackgroundService : BackgroundService
{
    /// <summary>
    /// Opens a fresh DI scope for each change event, each serial update, each certificate call and
    /// each acknowledgment, so each one gets its own scoped DbContext and services rather than one
    /// kept for the service's lifetime.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<ConfigSyncBackgroundService> logger;
    /// <summary>
    /// Supplies pushed change events, the drift check, incremental change lists and the serial
    /// raise. These calls take no scope, unlike the database and nginx services, which are resolved
    /// per event.
    /// </summary>
    private readonly IConfigurationSyncService syncService;
    /// <summary>
    /// Consulted before any ProxyHost, Stream, RedirectionHost or DeadHost insert or update is
    /// written. A Reject decision drops the incoming record. AccessList and Certificate changes do
    /// not go through it.
    /// </summary>
    private readonly IConflictResolutionService conflictResolution;
    /// <summary>
    /// Receives per-entity results and progress counts. The entity handlers call it only when
    /// currentOperationId carries a value, while HandleFullSyncAsync passes its own operation id
    /// directly.
    /// </summary>
    private readonly ISyncProgressService syncProgress;
    /// <summary>
    /// Identifies this node in log lines, in the ClusterInstances lookup when the serial is stored,
    /// as the sender of acknowledgments and as the source of full-sync operations. The INSTANCE_ID
    /// environment variable takes precedence; without it the machine name is used.
    /// </summary>
    private readonly string instanceId;
    /// <summary>
    /// Operation id for progress recording. As an AsyncLocal, its value flows into methods awaited
    /// from the async context that set it, but a value set inside an awaited method does not flow
    /// back out to its caller. HandleFullSyncAsync sets it and clears it in its finally block.
    /// </summary>
    private readonly AsyncLocal<Guid?> currentOperationId = new();

    /// <summary>
    /// Only stores dependencies and fixes instanceId. Nothing is subscribed to or queried until
    /// ExecuteAsync runs.
    /// </summary>
    public ConfigSyncBackgroundService(
        IServiceScopeFactory scopeFactory,
        ILogger<ConfigSyncBackgroundService> logger,
        IConfigurationSyncService syncService,
        IConflictResolutionService conflictResolution,
        ISyncProgressService syncProgress)
    {
        this.scopeFactory = scopeFactory;
        this.logger = logger;
        this.syncService = syncService;
        this.conflictResolution = conflictResolution;
        this.syncProgress = syncProgress;
        
        // Try to identify this instance (could be from environment or hostname)
        this.instanceId = Environment.GetEnvironmentVariable("INSTANCE_ID") 
                          ?? Environment.MachineName 
                          ?? Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Runs for the host's lifetime. It registers the push callback once, then runs a drift check
    /// every 60 minutes until stoppingToken is cancelled.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("ConfigSync background service starting for instance {Instance}", instanceId);

        // Subscribe to configuration changes from peers
        await syncService.SubscribeToConfigurationChangesAsync(async changeEvent =>
        {
            // HandleConfigurationChangeAsync catches and logs its own exceptions, so a failing
            // event does not surface through the subscription callback. The callback is registered
            // before the first drift check, so pushed changes are handled outside the hourly
            // schedule.
            await HandleConfigurationChangeAsync(changeEvent);
        });

        // Periodic check for configuration drift
        while (!stoppingToken.IsCancellationRequested)
        {
            // Cancelling stoppingToken during the delay ends the loop through the
            // TaskCanceledException branch. CheckAndSyncConfigurationAsync logs and swallows its
            // own errors, so a failed check is followed by the normal 60-minute wait rather than
            // the 10-minute retry.
            try
            {
                // Runs immediately at start-up, before the first delay, so a node that was offline
                // catches up without waiting an hour.
                await CheckAndSyncConfigurationAsync();
                
                // Wait 60 minutes before next check
                await Task.Delay(TimeSpan.FromMinutes(60), stoppingToken);
            }
            catch (TaskCanceledException)
            {
                // Normal shutdown
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in periodic configuration sync");
                
                // Wait 10 minutes before retry on error
                await Task.Delay(TimeSpan.FromMinutes(10), stoppingToken);
            }
        }

        // Reached after the break, or when the cancelled token is seen at the top of the loop.
        logger.LogInformation("ConfigSync background service stopping");
    }

    /// <summary>
    /// Applies one change event from start to finish: dispatch by entity type, then raise the
    /// serial, then acknowledge. An exception from any step skips the serial update and sends a
    /// failure acknowledgment instead. A handler that returns early without throwing (missing
    /// ChangeData, failed deserialization, rejected conflict) still counts as success here, so the
    /// serial is raised and success is acknowledged.
    /// </summary>
    private async Task HandleConfigurationChangeAsync(ConfigurationChangeEvent changeEvent)
    {
        try
        {

            // EntityType is read with ToLower below, so a null EntityType throws there and is
            // reported through the catch block as a failed change.
            logger.LogInformation("Processing configuration change: {EntityType}#{EntityId} ({Operation}) from {Source}",
                changeEvent.EntityType, changeEvent.EntityId, changeEvent.Operation, changeEvent.SourceInstance);

            // One scope per event. The nginx service and DbContext resolved here are disposed when
            // the method returns, and every handler below shares this single context and its
            // change tracker.
            using var scope = scopeFactory.CreateScope();
            var nginxConfig = scope.ServiceProvider.GetRequiredService<INginxConfigService>();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Applied rows keep the peer's timestamps and node id, as a full-sync import does.
            dbContext.SetPreserveTimestamps(true);

            // Handle different entity types
            switch (changeEvent.EntityType.ToLower())
            {
                // Matching is case-insensitive through ToLower. For example, "ProxyHost",
                // "PROXYHOST" and "proxyhost" all land here.
                case "proxyhost":
                    await HandleProxyHostChangeAsync(dbContext, nginxConfig, changeEvent);
                    break;

                // Both spellings map to the same stream handler.
                case "stream":
                case "streamproxy":
                    await HandleStreamChangeAsync(dbContext, nginxConfig, changeEvent);
                    break;

                case "redirectionhost":
                    await HandleRedirectionHostChangeAsync(dbContext, nginxConfig, changeEvent);
                    break;

                case "deadhost":
                    await HandleDeadHostChangeAsync(dbContext, nginxConfig, changeEvent);
                    break;

                case "certificate":
                    await HandleCertificateChangeAsync(dbContext, nginxConfig, changeEvent);
                    break;

                // Rate-limit events carry no entity data to apply. The handler only rebuilds the
                // shared zones file from the proxy hosts already in the local database.
                case "ratelimit":
                    await HandleRateLimitChangeAsync(dbContext, nginxConfig);
                    break;

                // A full sync imports no peer data; it regenerates every local config from this
                // database. If it throws, the exception reaches the catch below and a failure
                // acknowledgment is sent.
                case "fullsync":
                    await HandleFullSyncAsync(dbContext, nginxConfig);
                    break;

                case "accesslist":
                    await HandleAccessListChangeAsync(dbContext, nginxConfig, changeEvent);
                    break;

                // An unknown type is only logged and does not throw, so execution continues to the
                // serial update and the success acknowledgment.
                default:
                    logger.LogWarning("Unknown entity type in configuration change: {EntityType}", changeEvent.EntityType);
                    break;
            }

            // Update local serial number to match
            await UpdateLocalSerialAsync(changeEvent.SerialNumber);

            // Send acknowledgment back to cluster if this is from a cluster operation
            if (changeEvent.SyncOperationId.HasValue)
            {
                // Only events tagged with a SyncOperationId are acknowledged; events without one
                // update the serial silently. SendSyncAcknowledgmentAsync swallows its own errors,
                // so a failed send cannot move execution onto the failure path.
                await SendSyncAcknowledgmentAsync(
                    changeEvent.SyncOperationId.Value,
                    changeEvent.EntityType,
                    changeEvent.EntityId,
                    changeEvent.SerialNumber,
                    success: true);
            }
        }
        catch (Exception ex)
        {
            // The serial is not raised on this path, so the local serial stays at its previous
            // value for this change.
            logger.LogError(ex, "Error handling configuration change for {EntityType}#{EntityId}", 
                changeEvent.EntityType, changeEvent.EntityId);

            // Send error acknowledgment
            if (changeEvent.SyncOperationId.HasValue)
            {
                // Only the exception message, not the stack trace, travels back to the cluster.
                await SendSyncAcknowledgmentAsync(
                    changeEvent.SyncOperationId.Value,
                    changeEvent.EntityType,
                    changeEvent.EntityId,
                    changeEvent.SerialNumber,
                    success: false,
                    errorMessage: ex.Message);
            }
        }
    }

    /// <summary>
    /// Handles ProxyHost configuration changes (Create/Update/Delete)
    /// </summary>
    private async Task HandleProxyHostChangeAsync(ApplicationDbContext dbContext, INginxConfigService nginxConfig, ConfigurationChangeEvent changeEvent)
    {
        // Insert and Update share one path because the event carries the full record state rather
        // than a delta. Whether a row exists locally decides between insert and update, not the
        // operation name. Early returns skip the shared rate-limit regeneration and the nginx
        // reload at the end of the method; break paths reach them. An operation value matching no
        // case runs only those trailing steps.
        switch (changeEvent.Operation)
        {
            case ChangeOperation.Insert:
            case ChangeOperation.Update:
                // Deserialize ProxyHost from ChangeData (actual record state)
                if (string.IsNullOrEmpty(changeEvent.ChangeData))
                {
                    // An event without data writes nothing and records no progress.
                    logger.LogWarning("ProxyHost change event from {Source} has no ChangeData, skipping", changeEvent.SourceInstance);
                    return;
                }

                ProxyHost? incomingProxyHost;
                try
                {
                    // Property names match case-insensitively, so camelCase JSON from a peer still
                    // binds to the PascalCase entity properties. The same options are used by
                    // every handler below.
                    incomingProxyHost = System.Text.Json.JsonSerializer.Deserialize<ProxyHost>(
                        changeEvent.ChangeData,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // A JSON literal null deserializes to null without throwing, which is why this
                    // check is separate from the catch below.
                    if (incomingProxyHost == null)
                    {
                        logger.LogError("Failed to deserialize ProxyHost from ChangeData");
                        if (currentOperationId.Value.HasValue)
                        {
                            await syncProgress.RecordErrorAsync(currentOperationId.Value.Value, "ProxyHost", 
                                changeEvent.EntityId, "Failed to deserialize ProxyHost from ChangeData");
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error deserializing ProxyHost from ChangeData");
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordErrorAsync(currentOperationId.Value.Value, "ProxyHost", 
                            changeEvent.EntityId, $"Deserialization error: {ex.Message}");
                    }
                    return;
                }

                // Load existing local ProxyHost for merge-strategy conflict resolution
                var localProxyHost = await dbContext.ProxyHosts
                    .Include(p => p.Certificate)
                    .Include(p => p.AccessList)
                    .Include(p => p.Locations)
                    .FirstOrDefaultAsync(p => p.Id == changeEvent.EntityId);

                // Resolve conflicts using merge-strategy
                var conflictResult = await conflictResolution.ResolveConflictAsync(
                    localProxyHost, incomingProxyHost, changeEvent.SourceInstance);

                // Rejection leaves the local row and its nginx file as they were. The caller still
                // raises the serial for this event.
                if (conflictResult.Decision == ConflictDecision.Reject)
                {
                    logger.LogInformation(
                        "Rejecting ProxyHost#{Id} update from {Source}: {Reason}",
                        changeEvent.EntityId, changeEvent.SourceInstance, conflictResult.Reason);

                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordConflictAsync(currentOperationId.Value.Value,
                            "ProxyHost", changeEvent.EntityId, conflictResult.Reason);
                    }
                    return;
                }
                
                logger.LogInformation(
                    "Accepting ProxyHost#{Id} update from {Source}: {Reason}",
                    changeEvent.EntityId, changeEvent.SourceInstance, conflictResult.Reason);

                // Apply update (entity = record state, not log of changes)
                var isInsert = localProxyHost == null;

                // Location ids are the source node's; the locations are inserted afresh here.
                foreach (var location in incomingProxyHost.Locations)
                {
                    // An int key of 0 is what EF Core treats as unset for a generated key, so
                    // these locations are inserted as new rows and the source node's location ids
                    // never collide with local ones.
                    location.Id = 0;
                }
                
                if (isInsert)
                {
                    // Insert new ProxyHost; the navigations came with the change data, their ids stay.
                    incomingProxyHost.Certificate = null;
                    incomingProxyHost.AccessList = null;
                    // The host keeps the source node's Id, so later events for the same EntityId
                    // find this row. With both navigations nulled, DbSet.Add tracks only the host
                    // and its Locations as new; the Certificate and AccessList objects from the
                    // JSON would otherwise be tracked as new rows too. The foreign key values
                    // alone now link the host to them.
                    dbContext.ProxyHosts.Add(incomingProxyHost!);
                    logger.LogInformation(
                        "Inserted new ProxyHost#{Id} for {Domains}",
                        incomingProxyHost!.Id, string.Join(", ", incomingProxyHost.DomainNames));
                }
                else
                {
                    // Update existing ProxyHost
                    dbContext.Entry(localProxyHost!).CurrentValues.SetValues(incomingProxyHost!);
                    // SetValues above copied scalar and key properties only, not navigations, so
                    // the Locations collection is rebuilt by hand: the tracked children are
                    // cleared, then the incoming ones, with ids already reset to 0, are attached.
                    localProxyHost!.Locations.Clear();
                    
                    // Copy locations from incoming
                    foreach (var location in incomingProxyHost.Locations)
                    {
                        localProxyHost.Locations.Add(location);
                    }

                    logger.LogInformation(
                        "Updated existing ProxyHost#{Id} for {Domains}",
                        localProxyHost.Id, string.Join(", ", localProxyHost.DomainNames));
                }

                // One save writes the host and its location changes together. If it throws, the
                // caller's catch sends a failure acknowledgment and no nginx file is written.
                await dbContext.SaveChangesAsync();

                // Record entity sync
                if (currentOperationId.Value.HasValue)
                {
                    // Recorded only after the save succeeds, so a failed write never shows as
                    // Inserted or Updated.
                    await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                        "ProxyHost", changeEvent.EntityId, isInsert ? "Inserted" : "Updated", 
                        $"Synced from {changeEvent.SourceInstance}");
                }

                // Get fully loaded entity with navigation properties for nginx config
                var savedProxyHost = await dbContext.ProxyHosts
                    .Include(p => p.Certificate)
                    .Include(p => p.AccessList)
                    .Include(p => p.Locations)
                    .FirstOrDefaultAsync(p => p.Id == changeEvent.EntityId);

                // The host was re-read with Certificate, AccessList and Locations included,
                // because the inserted object had its navigations cleared and the generator needs
                // them. A null result only skips generation.
                if (savedProxyHost != null)
                {
                    await nginxConfig.GenerateProxyHostConfigAsync(savedProxyHost);
                    logger.LogInformation(
                        "Regenerated nginx config for ProxyHost {Domains}",
                        string.Join(", ", savedProxyHost.DomainNames));
                }
                break;

            // Delete needs no ChangeData and no conflict check; the row is looked up by EntityId
            // alone.
            case ChangeOperation.Delete:
                // Load local record and delete it
                var proxyHost = await dbContext.ProxyHosts.FindAsync(changeEvent.EntityId);
                if (proxyHost != null)
                {
                    dbContext.ProxyHosts.Remove(proxyHost);
                    await dbContext.SaveChangesAsync();
                    logger.LogInformation("Deleted ProxyHost#{Id} from local database", changeEvent.EntityId);

                    // Record entity sync for delete operation
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                            "ProxyHost", changeEvent.EntityId, "Deleted", $"Deleted from {changeEvent.SourceInstance}");
                    }
                }
                else
                {
                    // Record skipped entity
                    if (currentOperationId.Value.HasValue)
                    {
                        // A delete for an id that does not exist locally is reported as Skipped,
                        // not as an error.
                        await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                            "ProxyHost", changeEvent.EntityId, "Skipped", "Entity already deleted locally");
                    }
                }

                // The config file is removed even when the row was already gone. The name follows
                // the id; for example, EntityId 12 gives "proxy-host-12.conf".
                await nginxConfig.DeleteConfigAsync($"proxy-host-{changeEvent.EntityId}.conf");
                logger.LogInformation("Deleted proxy host nginx config #{EntityId}", changeEvent.EntityId);
                break;
        }

        // Regenerate shared rate limit zones config after any ProxyHost change
        var allProxyHosts = await dbContext.ProxyHosts.ToListAsync();
        // The zones file is shared by all proxy hosts, so it is rebuilt from the full current list
        // after every change that reaches this point, deletes included. Only the host rows are
        // loaded, without navigations.
        await nginxConfig.GenerateRateLimitZonesConfigAsync(allProxyHosts);

        // Reload nginx after any ProxyHost change
        await nginxConfig.ReloadNginxAsync();
    }

    /// <summary>
    /// Handles Stream configuration changes (Create/Update/Delete)
    /// </summary>
    private async Task HandleStreamChangeAsync(ApplicationDbContext dbContext, INginxConfigService nginxConfig, ConfigurationChangeEvent changeEvent)
    {
        // Same flow as the proxy-host handler but without navigations. The stream row is written
        // as-is, then its config is regenerated. Streams have no shared zones file, so only the
        // reload follows.
        switch (changeEvent.Operation)
        {
            case ChangeOperation.Insert:
            case ChangeOperation.Update:
                // Deserialize Stream from ChangeData
                if (string.IsNullOrEmpty(changeEvent.ChangeData))
                {
                    logger.LogWarning("Stream change event has no ChangeData, skipping");
                    return;
                }

                StreamProxy? incomingStream;
                try
                {
                    incomingStream = System.Text.Json.JsonSerializer.Deserialize<StreamProxy>(
                        changeEvent.ChangeData,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (incomingStream == null)
                    {
                        logger.LogError("Failed to deserialize Stream from ChangeData");
                        if (currentOperationId.Value.HasValue)
                        {
                            await syncProgress.RecordErrorAsync(currentOperationId.Value.Value, "Stream", 
                                changeEvent.EntityId, "Failed to deserialize Stream from ChangeData");
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error deserializing Stream from ChangeData");
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordErrorAsync(currentOperationId.Value.Value, "Stream", 
                            changeEvent.EntityId, $"Deserialization error: {ex.Message}");
                    }
                    return;
                }

                // Load existing local Stream for merge-strategy conflict resolution
                var localStream = await dbContext.Streams
                    .FirstOrDefaultAsync(s => s.Id == changeEvent.EntityId);

                // Resolve conflicts using merge-strategy
                var conflictResult = await conflictResolution.ResolveConflictAsync(
                    localStream, incomingStream, changeEvent.SourceInstance);

                // On rejection the local stream and its config file stay unchanged, and the reload
                // at the end is skipped by the return.
                if (conflictResult.Decision == ConflictDecision.Reject)
                {
                    logger.LogInformation("Rejecting Stream#{Id} update: {Reason}", 
                        changeEvent.EntityId, conflictResult.Reason);

                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordConflictAsync(currentOperationId.Value.Value, 
                            "Stream", changeEvent.EntityId, conflictResult.Reason);
                    }
                    return;
                }

                // Apply update (entity = record state, not log of changes)
                var isStreamInsert = localStream == null;
                
                // An insert keeps the source node's id, so later events for the same EntityId
                // resolve to this row.
                if (isStreamInsert)
                {
                    // Insert new Stream
                    dbContext.Streams.Add(incomingStream!);
                }
                else
                {
                    // Update existing Stream
                    dbContext.Entry(localStream!).CurrentValues.SetValues(incomingStream!);
                }

                await dbContext.SaveChangesAsync();

                // Record entity sync
                if (currentOperationId.Value.HasValue)
                {
                    await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                        "Stream", changeEvent.EntityId, isStreamInsert ? "Inserted" : "Updated", 
                        $"Synced from {changeEvent.SourceInstance}");
                }

                // FindAsync checks the change tracker first, so after the save it normally returns
                // the instance this context is already tracking.
                var savedStream = await dbContext.Streams.FindAsync(changeEvent.EntityId);
                if (savedStream != null)
                {
                    await nginxConfig.GenerateStreamConfigAsync(savedStream);
                    logger.LogInformation("Regenerated stream config for port {Port}", savedStream.IncomingPort);
                }
                break;

            case ChangeOperation.Delete:
                // Load local record and delete it
                var stream = await dbContext.Streams.FindAsync(changeEvent.EntityId);
                if (stream != null)
                {
                    dbContext.Streams.Remove(stream);
                    await dbContext.SaveChangesAsync();

                    // Record entity sync for delete operation
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                            "Stream", changeEvent.EntityId, "Deleted", $"Deleted from {changeEvent.SourceInstance}");
                    }
                }
                else
                {
                    // Record skipped entity
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                            "Stream", changeEvent.EntityId, "Skipped", "Entity already deleted locally");
                    }
                }

                // Removed even when no local row existed. For example, EntityId 7 gives
                // "stream-7.conf".
                await nginxConfig.DeleteConfigAsync($"stream-{changeEvent.EntityId}.conf");
                logger.LogInformation("Deleted stream config #{EntityId}", changeEvent.EntityId);
                break;
        }

        // Reached by every branch that breaks, including a delete of a stream that did not exist
        // locally.
        await nginxConfig.ReloadNginxAsync();
    }

    /// <summary>
    /// Handles RedirectionHost configuration changes (Create/Update/Delete)
    /// </summary>
    private async Task HandleRedirectionHostChangeAsync(ApplicationDbContext dbContext, INginxConfigService nginxConfig, ConfigurationChangeEvent changeEvent)
    {
        // Mirrors the other host handlers. Only the Certificate navigation is loaded, both before
        // the conflict check and after the write for config generation.
        switch (changeEvent.Operation)
        {
            case ChangeOperation.Insert:
            case ChangeOperation.Update:
                // Deserialize RedirectionHost from ChangeData
                if (string.IsNullOrEmpty(changeEvent.ChangeData))
                {
                    logger.LogWarning("RedirectionHost change event has no ChangeData, skipping");
                    return;
                }

                RedirectionHost? incomingRedirection;
                try
                {
                    incomingRedirection = System.Text.Json.JsonSerializer.Deserialize<RedirectionHost>(
                        changeEvent.ChangeData,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (incomingRedirection == null)
                    {
                        logger.LogError("Failed to deserialize RedirectionHost from ChangeData");
                        if (currentOperationId.Value.HasValue)
                        {
                            await syncProgress.RecordErrorAsync(currentOperationId.Value.Value, "RedirectionHost", 
                                changeEvent.EntityId, "Failed to deserialize RedirectionHost from ChangeData");
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error deserializing RedirectionHost from ChangeData");
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordErrorAsync(currentOperationId.Value.Value, "RedirectionHost", 
                            changeEvent.EntityId, $"Deserialization error: {ex.Message}");
                    }
                    return;
                }

                // Load existing local RedirectionHost for merge-strategy conflict resolution
                var localRedirection = await dbContext.RedirectionHosts
                    .Include(r => r.Certificate)
                    .FirstOrDefaultAsync(r => r.Id == changeEvent.EntityId);

                // Resolve conflicts using merge-strategy
                var conflictResult = await conflictResolution.ResolveConflictAsync(
                    localRedirection, incomingRedirection, changeEvent.SourceInstance);

                if (conflictResult.Decision == ConflictDecision.Reject)
                {
                    logger.LogInformation("Rejecting RedirectionHost#{Id} update: {Reason}", 
                        changeEvent.EntityId, conflictResult.Reason);

                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordConflictAsync(currentOperationId.Value.Value, 
                            "RedirectionHost", changeEvent.EntityId, conflictResult.Reason);
                    }
                    return;
                }

                // Apply update (entity = record state, not log of changes)
                var isRedirectionInsert = localRedirection == null;
                
                // An insert keeps the source node's id, matching the other host handlers.
                if (isRedirectionInsert)
                {
                    // Insert new RedirectionHost
                    dbContext.RedirectionHosts.Add(incomingRedirection!);
                }
                else
                {
                    // Update existing RedirectionHost
                    dbContext.Entry(localRedirection!).CurrentValues.SetValues(incomingRedirection!);
                }

                await dbContext.SaveChangesAsync();

                // Record entity sync
                if (currentOperationId.Value.HasValue)
                {
                    await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                        "RedirectionHost", changeEvent.EntityId, isRedirectionInsert ? "Inserted" : "Updated", 
                        $"Synced from {changeEvent.SourceInstance}");
                }

                // Get fully loaded entity with navigation properties for nginx config
                var savedRedirection = await dbContext.RedirectionHosts
                    .Include(r => r.Certificate)
                    .FirstOrDefaultAsync(r => r.Id == changeEvent.EntityId);

                if (savedRedirection != null)
                {
                    await nginxConfig.GenerateRedirectionHostConfigAsync(savedRedirection);
                    logger.LogInformation("Regenerated redirection host config for {Domains}", 
                        string.Join(", ", savedRedirection.DomainNames));
                }
                break;

            case ChangeOperation.Delete:
                // Load local record and delete it
                var redirection = await dbContext.RedirectionHosts.FindAsync(changeEvent.EntityId);
                if (redirection != null)
                {
                    dbContext.RedirectionHosts.Remove(redirection);
                    await dbContext.SaveChangesAsync();

                    // Record entity sync for delete operation
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                            "RedirectionHost", changeEvent.EntityId, "Deleted", $"Deleted from {changeEvent.SourceInstance}");
                    }
                }
                else
                {
                    // Record skipped entity
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                            "RedirectionHost", changeEvent.EntityId, "Skipped", "Entity already deleted locally");
                    }
                }

                // Removed even when the row was missing. For example, EntityId 3 gives
                // "redirection-host-3.conf".
                await nginxConfig.DeleteConfigAsync($"redirection-host-{changeEvent.EntityId}.conf");
                logger.LogInformation("Deleted redirection host config #{EntityId}", changeEvent.EntityId);
                break;
        }

        // Reached after either branch breaks. The early returns above leave nginx unreloaded.
        await nginxConfig.ReloadNginxAsync();
    }

    /// <summary>
    /// Replicates an AccessList with its Authorizations and Clients, then rewrites the access-list
    /// file and every proxy host config that referenced the list. Unlike the host handlers, it
    /// consults no conflict resolution and records no progress: a readable incoming record always
    /// replaces the local one. Early returns skip the dependent regeneration and the reload.
    /// </summary>
    private async Task HandleAccessListChangeAsync(ApplicationDbContext dbContext, INginxConfigService nginxConfig, ConfigurationChangeEvent changeEvent)
    {
        // Find any local ProxyHosts that reference this AccessList — their configs
        // must be regenerated whether the AccessList was updated or deleted.
        var dependentHostIds = await dbContext.ProxyHosts
            .Where(p => p.AccessListId == changeEvent.EntityId)
            .Select(p => p.Id)
            .ToListAsync();

        // The dependent ids were collected before this switch, so a delete still knows which hosts
        // pointed at the list after its row is gone.
        switch (changeEvent.Operation)
        {
            case ChangeOperation.Insert:
            case ChangeOperation.Update:
            {
                if (string.IsNullOrEmpty(changeEvent.ChangeData))
                {
                    logger.LogWarning("AccessList change event has no ChangeData, skipping");
                    return;
                }

                AccessList? incoming;
                try
                {
                    incoming = System.Text.Json.JsonSerializer.Deserialize<AccessList>(
                        changeEvent.ChangeData,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error deserializing AccessList from ChangeData");
                    return;
                }

                // A JSON null passes the try without throwing, so it is checked afterwards.
                if (incoming == null)
                {
                    logger.LogError("Failed to deserialize AccessList from ChangeData");
                    return;
                }

                // Ensure the owning User exists locally
                var ownerExists = await dbContext.Users
                    .AnyAsync(u => u.Id == incoming.UserId);
                // The incoming UserId may name a user that exists only on the source node.
                if (!ownerExists)
                {
                    // Fall back to the local user with the lowest id
                    var fallbackUserId = await dbContext.Users
                        .OrderBy(u => u.Id)
                        .Select(u => (int?)u.Id)
                        .FirstOrDefaultAsync();
                    // The cast to int? lets an empty Users table come back as null rather than 0,
                    // which is how "no local users" is told apart from a real id.
                    if (fallbackUserId == null)
                    {
                        logger.LogError(
                            "Cannot replicate AccessList#{Id}: no local user to own it",
                            incoming.Id);
                        return;
                    }
                    // For example, an incoming UserId of 9 with no local user 9, while local users
                    // 2 and 5 exist, is replaced by 2.
                    incoming.UserId = fallbackUserId.Value;
                }

                // Load local record (with owned children) so we can replace in place
                var local = await dbContext.AccessLists
                    .Include(a => a.Authorizations)
                    .Include(a => a.Clients)
                    .FirstOrDefaultAsync(a => a.Id == changeEvent.EntityId);

                // Deep-copy the owned children before the existing ones are cleared.
                var incomingAuths = incoming.Authorizations
                    .Select(a => new AccessListAuth
                    {
                        Username = a.Username,
                        PasswordHash = a.PasswordHash,
                        CreatedAt = a.CreatedAt,
                        ModifiedAt = a.ModifiedAt
                    })
                    .ToList();

                // As with the authorizations, the copies set no Id or parent key. They become new
                // rows linked through the collection they are added to below, so ids from the
                // source node never reach this database.
                var incomingClients = incoming.Clients
                    .Select(c => new AccessListClient
                    {
                        Directive = c.Directive,
                        Address = c.Address,
                        CreatedAt = c.CreatedAt,
                        ModifiedAt = c.ModifiedAt
                    })
                    .ToList();

                // The new AccessList takes the incoming Id explicitly, keeping the source node's
                // key so later events for the same EntityId find it. Only the listed scalar fields
                // are copied.
                if (local == null)
                {
                    // Insert new AccessList with its children
                    local = new AccessList
                    {
                        Id = incoming.Id,
                        Name = incoming.Name,
                        SatisfyAny = incoming.SatisfyAny,
                        PassAuth = incoming.PassAuth,
                        ExternalRef = incoming.ExternalRef,
                        UserId = incoming.UserId,
                        CreatedAt = incoming.CreatedAt,
                        ModifiedAt = incoming.ModifiedAt,
                        LastModifiedTimestamp = incoming.LastModifiedTimestamp,
                        LastModifiedByNode = incoming.LastModifiedByNode
                    };
                    dbContext.AccessLists.Add(local);
                    logger.LogInformation("Inserted AccessList#{Id} '{Name}' from {Source}",
                        incoming.Id, incoming.Name, changeEvent.SourceInstance);
                }
                else
                {
                    // Replace existing AccessList's scalar properties + children
                    local.Name = incoming.Name;
                    // CreatedAt is not among the fields copied on update, so the local creation
                    // time is kept.
                    local.SatisfyAny = incoming.SatisfyAny;
                    local.PassAuth = incoming.PassAuth;
                    local.ExternalRef = incoming.ExternalRef;
                    local.UserId = incoming.UserId;
                    local.ModifiedAt = incoming.ModifiedAt;
                    local.LastModifiedTimestamp = incoming.LastModifiedTimestamp;
                    local.LastModifiedByNode = incoming.LastModifiedByNode;

                    // Remove old children explicitly
                    dbContext.AccessListAuths.RemoveRange(local.Authorizations);
                    dbContext.AccessListClients.RemoveRange(local.Clients);
                    // The old rows are already marked deleted above, so clearing the collections
                    // means the loops below leave exactly the incoming copies. For example, three
                    // old clients and two incoming ones end with two client rows.
                    local.Authorizations.Clear();
                    local.Clients.Clear();

                    logger.LogInformation("Updated AccessList#{Id} '{Name}' from {Source}",
                        incoming.Id, incoming.Name, changeEvent.SourceInstance);
                }

                // Runs for both insert and update, so children are attached in one place whichever
                // branch ran.
                foreach (var auth in incomingAuths)
                    local.Authorizations.Add(auth);
                foreach (var client in incomingClients)
                    local.Clients.Add(client);

                // One save writes the parent, the deleted old children and the new ones together.
                // The file is generated only after that save succeeds.
                await dbContext.SaveChangesAsync();
                // The tracked local entity, not the deserialized one, is passed, so the generator
                // sees the stored record and the copied children.
                await nginxConfig.GenerateAccessListConfigAsync(local);
                break;
            }

            case ChangeOperation.Delete:
            {
                var local = await dbContext.AccessLists
                    .FirstOrDefaultAsync(a => a.Id == changeEvent.EntityId);
                if (local != null)
                {
                    dbContext.AccessLists.Remove(local);
                    await dbContext.SaveChangesAsync();
                }
                // The file is deleted even when no local row existed.
                await nginxConfig.DeleteAccessListConfigAsync(changeEvent.EntityId);
                break;
            }
        }

        // Dependent ProxyHosts configs must be regenerated whether the AccessList
        // was deleted or updated.
        if (dependentHostIds.Count > 0)
        {
            // Hosts are loaded with every navigation the generator is given here,
            // ClientCaCertificate included, using the ids captured before the switch.
            var dependentHosts = await dbContext.ProxyHosts
                .Include(p => p.Certificate)
                .Include(p => p.AccessList)
                .Include(p => p.Locations)
                .Include(p => p.ClientCaCertificate)
                .Where(p => dependentHostIds.Contains(p.Id))
                .ToListAsync();

            foreach (var host in dependentHosts)
            {
                // After a delete the AccessList no longer exists; clear the
                // reference so the config generator stops emitting auth_basic.
                if (changeEvent.Operation == ChangeOperation.Delete)
                {
                    // Both the foreign key and the navigation are cleared, so the object handed to
                    // the generator reaches no access list by either route. No SaveChangesAsync
                    // follows in this method, so the change shapes the generated config rather
                    // than being written here.
                    host.AccessListId = null;
                    host.AccessList = null;
                }
                await nginxConfig.GenerateProxyHostConfigAsync(host);
            }
        }

        // Reached by any branch that breaks, including insert of a list that no host uses yet.
        await nginxConfig.ReloadNginxAsync();
    }

    /// <summary>
    /// Handles DeadHost configuration changes (Create/Update/Delete)
    /// </summary>
    private async Task HandleDeadHostChangeAsync(ApplicationDbContext dbContext, INginxConfigService nginxConfig, ConfigurationChangeEvent changeEvent)
    {
        // Same shape as the redirection handler: deserialize, check for conflicts, write under the
        // incoming id, re-read with Certificate, regenerate the file, reload nginx.
        switch (changeEvent.Operation)
        {
            case ChangeOperation.Insert:
            case ChangeOperation.Update:
                if (string.IsNullOrEmpty(changeEvent.ChangeData))
                {
                    logger.LogWarning("DeadHost change event has no ChangeData, skipping");
                    return;
                }

                DeadHost? incomingDeadHost;
                try
                {
                    incomingDeadHost = System.Text.Json.JsonSerializer.Deserialize<DeadHost>(
                        changeEvent.ChangeData,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (incomingDeadHost == null)
                    {
                        logger.LogError("Failed to deserialize DeadHost from ChangeData");
                        if (currentOperationId.Value.HasValue)
                        {
                            await syncProgress.RecordErrorAsync(currentOperationId.Value.Value, "DeadHost", 
                                changeEvent.EntityId, "Failed to deserialize DeadHost from ChangeData");
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error deserializing DeadHost from ChangeData");
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordErrorAsync(currentOperationId.Value.Value, "DeadHost", 
                            changeEvent.EntityId, $"Deserialization error: {ex.Message}");
                    }
                    return;
                }

                // Load existing local DeadHost for merge-strategy conflict resolution
                var localDeadHost = await dbContext.DeadHosts
                    .Include(d => d.Certificate)
                    .FirstOrDefaultAsync(d => d.Id == changeEvent.EntityId);

                // Resolve conflicts using merge-strategy
                var conflictResult = await conflictResolution.ResolveConflictAsync(
                    localDeadHost, incomingDeadHost, changeEvent.SourceInstance);

                if (conflictResult.Decision == ConflictDecision.Reject)
                {
                    logger.LogInformation("Rejecting DeadHost#{Id} update: {Reason}", 
                        changeEvent.EntityId, conflictResult.Reason);

                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordConflictAsync(currentOperationId.Value.Value, 
                            "DeadHost", changeEvent.EntityId, conflictResult.Reason);
                    }
                    return;
                }

                // Apply update (entity = record state, not log of changes)
                var isDeadHostInsert = localDeadHost == null;
                
                // An insert keeps the source node's id, so later events for the same EntityId find
                // this row.
                if (isDeadHostInsert)
                {
                    // Insert new DeadHost
                    dbContext.DeadHosts.Add(incomingDeadHost!);
                }
                else
                {
                    // Update existing DeadHost
                    dbContext.Entry(localDeadHost!).CurrentValues.SetValues(incomingDeadHost!);
                }

                await dbContext.SaveChangesAsync();

                // Record entity sync
                if (currentOperationId.Value.HasValue)
                {
                    await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                        "DeadHost", changeEvent.EntityId, isDeadHostInsert ? "Inserted" : "Updated", 
                        $"Synced from {changeEvent.SourceInstance}");
                }

                // Get fully loaded entity with navigation properties for nginx config
                var savedDeadHost = await dbContext.DeadHosts
                    .Include(d => d.Certificate)
                    .FirstOrDefaultAsync(d => d.Id == changeEvent.EntityId);

                if (savedDeadHost != null)
                {
                    await nginxConfig.GenerateDeadHostConfigAsync(savedDeadHost);
                    logger.LogInformation("Regenerated dead host config for {Domains}", 
                        string.Join(", ", savedDeadHost.DomainNames));
                }
                break;

            case ChangeOperation.Delete:
                // Load local record and delete it
                var deadHost = await dbContext.DeadHosts.FindAsync(changeEvent.EntityId);
                if (deadHost != null)
                {
                    dbContext.DeadHosts.Remove(deadHost);
                    await dbContext.SaveChangesAsync();

                    // Record entity sync for delete operation
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                            "DeadHost", changeEvent.EntityId, "Deleted", $"Deleted from {changeEvent.SourceInstance}");
                    }
                }
                else
                {
                    // Record skipped entity
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                            "DeadHost", changeEvent.EntityId, "Skipped", "Entity already deleted locally");
                    }
                }

                // Removed even when the row was missing. For example, EntityId 5 gives
                // "dead-host-5.conf".
                await nginxConfig.DeleteConfigAsync($"dead-host-{changeEvent.EntityId}.conf");
                logger.LogInformation("Deleted dead host config #{EntityId}", changeEvent.EntityId);
                break;
        }

        await nginxConfig.ReloadNginxAsync();
    }

    /// <summary>
    /// Handles Certificate configuration changes (Create/Update/Delete)
    /// </summary>
    private async Task HandleCertificateChangeAsync(ApplicationDbContext dbContext, INginxConfigService nginxConfig, ConfigurationChangeEvent changeEvent)
    {
        // Unlike the host handlers, insert and update skip conflict resolution and this event's
        // DbContext: the deserialized certificate goes straight to ICertificateService, resolved
        // from a separate scope. Hosts using the certificate are not regenerated here; only nginx
        // is reloaded.
        switch (changeEvent.Operation)
        {
            case ChangeOperation.Insert:
            case ChangeOperation.Update:
                // Deserialize Certificate from ChangeData
                if (string.IsNullOrEmpty(changeEvent.ChangeData))
                {
                    logger.LogWarning("Certificate change event has no ChangeData, skipping");
                    return;
                }

                Certificate? incomingCertificate;
                try
                {
                    incomingCertificate = System.Text.Json.JsonSerializer.Deserialize<Certificate>(
                        changeEvent.ChangeData,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (incomingCertificate == null)
                    {
                        logger.LogError("Failed to deserialize Certificate from ChangeData");
                        if (currentOperationId.Value.HasValue)
                        {
                            await syncProgress.RecordErrorAsync(currentOperationId.Value.Value, "Certificate", 
                                changeEvent.EntityId, "Failed to deserialize Certificate from ChangeData");
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error deserializing Certificate from ChangeData");
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordErrorAsync(currentOperationId.Value.Value, "Certificate", 
                            changeEvent.EntityId, $"Deserialization error: {ex.Message}");
                    }
                    return;
                }

                // Sync certificate and files from peer
                using (var certScope = scopeFactory.CreateScope())
                {
                    var certificateService = certScope.ServiceProvider.GetRequiredService<ICertificateService>();
                    // Storing the row and its files from the peer's record is left to
                    // SyncCertificateFromPeerAsync. An exception from it reaches the caller's
                    // catch as a failed change.
                    await certificateService.SyncCertificateFromPeerAsync(incomingCertificate);
                }

                // Record entity sync for certificate
                if (currentOperationId.Value.HasValue)
                {
                    await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                        "Certificate", changeEvent.EntityId, "Synced", 
                        $"Synced from {changeEvent.SourceInstance}");
                }

                logger.LogInformation("Synced certificate #{CertId} from {Source}", 
                    changeEvent.EntityId, changeEvent.SourceInstance);
                break;

            case ChangeOperation.Delete:
                // Load local record and delete it (and associated files)
                var certificate = await dbContext.Certificates.FindAsync(changeEvent.EntityId);
                // The row is removed through this event's DbContext. The files are removed
                // afterwards through the certificate service in a second scope below.
                if (certificate != null)
                {
                    dbContext.Certificates.Remove(certificate);
                    await dbContext.SaveChangesAsync();

                    // Record entity sync for delete operation
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                            "Certificate", changeEvent.EntityId, "Deleted", $"Deleted from {changeEvent.SourceInstance}");
                    }
                }
                else
                {
                    // Record skipped entity
                    if (currentOperationId.Value.HasValue)
                    {
                        await syncProgress.RecordEntitySyncedAsync(currentOperationId.Value.Value, 
                            "Certificate", changeEvent.EntityId, "Skipped", "Entity already deleted locally");
                    }
                }

                // Delete certificate files
                using (var certScope = scopeFactory.CreateScope())
                {
                    var certificateService = certScope.ServiceProvider.GetRequiredService<ICertificateService>();
                    // Runs whether or not a row was found, so files for this id are removed
                    // regardless.
                    await certificateService.DeleteCertificateFilesAsync(changeEvent.EntityId);
                }

                logger.LogInformation("Deleted certificate #{CertId} and files", changeEvent.EntityId);
                break;
        }

        // Reached after either branch breaks. The early returns in the insert and update path skip
        // it.
        await nginxConfig.ReloadNginxAsync();
    }

    /// <summary>
    /// Handles rate limit configuration changes
    /// </summary>
    private async Task HandleRateLimitChangeAsync(ApplicationDbContext dbContext, INginxConfigService nginxConfig)
    {
        // Rebuilds the shared zones file from every proxy host row in this database, then reloads
        // nginx. The event's id and data are not used.
        logger.LogInformation("Regenerating rate limit zones configuration");

        // Regenerate the shared rate limit zones file
        var proxyHosts = await dbContext.ProxyHosts.ToListAsync();
        await nginxConfig.GenerateRateLimitZonesConfigAsync(proxyHosts);

        await nginxConfig.ReloadNginxAsync();
    }

    /// <summary>
    /// Handles full sync requests (regenerate all configs)
    /// </summary>
    private async Task HandleFullSyncAsync(ApplicationDbContext dbContext, INginxConfigService nginxConfig)
    {
        // Rewrites every nginx config from the local database in this order: access lists, then
        // proxy, stream, redirection and dead hosts, then the rate-limit zones, then a single
        // reload. Per-entity failures are recorded and skipped. A failure outside those per-entity
        // catches marks the operation failed and is rethrown wrapped.
        logger.LogInformation("Performing full configuration sync");

        // Start sync operation tracking
        var operationId = await syncProgress.StartSyncOperationAsync(instanceId, "Local", "Full");
        // Set so that progress calls made from this flow share the operation id. The finally block
        // clears it whether the sync succeeds or fails.
        currentOperationId.Value = operationId;

        try
        {
            // Regenerate all configs from database
            var proxyHosts = await dbContext.ProxyHosts
                .Include(p => p.Certificate)
                .Include(p => p.AccessList)
                .Include(p => p.Locations)
                .ToListAsync();

            var streams = await dbContext.Streams.ToListAsync();
            var redirectionHosts = await dbContext.RedirectionHosts
                .Include(r => r.Certificate)
                .ToListAsync();
            var deadHosts = await dbContext.DeadHosts
                .Include(d => d.Certificate)
                .ToListAsync();

            // Access lists are not counted. For example, 3 proxy hosts, 2 streams, 0 redirections
            // and 1 dead host give totalItems 6, and progress runs from 1/6 through 6/6.
            var totalItems = proxyHosts.Count + streams.Count + redirectionHosts.Count + deadHosts.Count;
            var processedItems = 0;

            // Progress starts at 0 of the total before any file is written.
            await syncProgress.UpdateProgressAsync(operationId, 0, totalItems, $"Starting full sync of {totalItems} entities...");

            // Regenerate Access Lists before the hosts that reference them
            var accessLists = await dbContext.AccessLists
                .Include(a => a.Authorizations)
                .Include(a => a.Clients)
                .ToListAsync();

            // A failed access-list file is only logged, not recorded against the operation, and
            // the sync continues to the hosts.
            foreach (var accessList in accessLists)
            {
                try
                {
                    await nginxConfig.GenerateAccessListConfigAsync(accessList);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to write access list config #{Id} during full sync", accessList.Id);
                }
            }

            // Regenerate regular ProxyHosts
            foreach (var proxyHost in proxyHosts)
            {
                try
                {
                    // Each host is generated inside its own try, so one bad entity does not stop
                    // the rest; its error is recorded under the operation id.
                    await nginxConfig.GenerateProxyHostConfigAsync(proxyHost);
                    await syncProgress.RecordEntitySyncedAsync(operationId, "ProxyHost", proxyHost.Id, "Regenerated", $"Config regenerated for {string.Join(", ", proxyHost.DomainNames)}");
                }
                catch (Exception ex)
                {
                    await syncProgress.RecordErrorAsync(operationId, "ProxyHost", proxyHost.Id, $"Failed to regenerate config: {ex.Message}");
                }
                // Counted whether generation succeeded or failed, so the count reaches totalItems
                // once the loops finish.
                processedItems++;
                await syncProgress.UpdateProgressAsync(operationId, processedItems, totalItems, $"Regenerating proxy hosts: {processedItems}/{totalItems}");
            }

            // Regenerate Streams
            foreach (var stream in streams)
            {
                try
                {
                    await nginxConfig.GenerateStreamConfigAsync(stream);
                    await syncProgress.RecordEntitySyncedAsync(operationId, "Stream", stream.Id, "Regenerated", $"Config regenerated for port {stream.IncomingPort}");
                }
                catch (Exception ex)
                {
                    await syncProgress.RecordErrorAsync(operationId, "Stream", stream.Id, $"Failed to regenerate config: {ex.Message}");
                }
                processedItems++;
                await syncProgress.UpdateProgressAsync(operationId, processedItems, totalItems, $"Regenerating streams: {processedItems}/{totalItems}");
            }

            // Regenerate Redirection Hosts
            foreach (var redirection in redirectionHosts)
            {
                try
                {
                    await nginxConfig.GenerateRedirectionHostConfigAsync(redirection);
                    await syncProgress.RecordEntitySyncedAsync(operationId, "RedirectionHost", redirection.Id, "Regenerated", $"Config regenerated for {string.Join(", ", redirection.DomainNames)}");
                }
                catch (Exception ex)
                {
                    await syncProgress.RecordErrorAsync(operationId, "RedirectionHost", redirection.Id, $"Failed to regenerate config: {ex.Message}");
                }
                processedItems++;
                await syncProgress.UpdateProgressAsync(operationId, processedItems, totalItems, $"Regenerating redirection hosts: {processedItems}/{totalItems}");
            }

            // Regenerate Dead Hosts
            foreach (var deadHost in deadHosts)
            {
                try
                {
                    await nginxConfig.GenerateDeadHostConfigAsync(deadHost);
                    await syncProgress.RecordEntitySyncedAsync(operationId, "DeadHost", deadHost.Id, "Regenerated", $"Config regenerated for {string.Join(", ", deadHost.DomainNames)}");
                }
                catch (Exception ex)
                {
                    await syncProgress.RecordErrorAsync(operationId, "DeadHost", deadHost.Id, $"Failed to regenerate config: {ex.Message}");
                }
                processedItems++;
                await syncProgress.UpdateProgressAsync(operationId, processedItems, totalItems, $"Regenerating dead hosts: {processedItems}/{totalItems}");
            }

            // The counts stay at their final values from here on; these calls only change the
            // message.
            await syncProgress.UpdateProgressAsync(operationId, processedItems, totalItems, "Regenerating rate limit zones...");

            // Regenerate the rate limit zones config file
            await nginxConfig.GenerateRateLimitZonesConfigAsync(proxyHosts);

            // nginx is reloaded once after every file is written, rather than once per entity.
            await syncProgress.UpdateProgressAsync(operationId, processedItems, totalItems, "Reloading nginx...");

            // Reload nginx once after all configs generated
            await nginxConfig.ReloadNginxAsync();

            // Mark operation as completed
            await syncProgress.CompleteSyncOperationAsync(operationId, SyncStatus.Completed, 
                $"Full sync completed: {proxyHosts.Count} proxies, {streams.Count} streams, {redirectionHosts.Count} redirections, {deadHosts.Count} dead hosts");

            logger.LogInformation("Full configuration sync completed: {ProxyCount} proxies, {StreamCount} streams, {RedirectionCount} redirections, {DeadCount} dead hosts",
                proxyHosts.Count, streams.Count, redirectionHosts.Count, deadHosts.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during full configuration sync");

            // Mark operation as failed
            await syncProgress.CompleteSyncOperationAsync(operationId, SyncStatus.Failed, ex.Message);

            // Wrapped and rethrown after the operation is marked failed, so
            // HandleConfigurationChangeAsync's catch sends a failure acknowledgment for a
            // full-sync event.
            throw new InvalidOperationException("Error during full configuration sync", ex);
        }
        finally
        {
            currentOperationId.Value = null;
        }
    }

    /// <summary>
    /// Checks if local configuration is out of sync and requests updates
    /// </summary>
    private async Task CheckAndSyncConfigurationAsync()
    {
        // Asks the sync service whether this node is current. If not, it fetches the changes keyed
        // on the local serial and applies them one at a time through the same handler as pushed
        // events. Each event gets its own scope and raises the serial in turn, so the instance row
        // ends at the serial of the last event applied.
        try
        {
            var isCurrent = await syncService.IsConfigurationCurrentAsync();
            if (!isCurrent)
            {
                logger.LogWarning("Configuration is out of date, requesting incremental sync");

                var currentSerial = await syncService.GetCurrentSerialNumberAsync();
                var peerChanges = await syncService.RequestIncrementalSyncAsync(currentSerial);

                foreach (var changeEvent in peerChanges)
                {
                    await HandleConfigurationChangeAsync(changeEvent);
                }
            }
            else
            {
                logger.LogDebug("Configuration is up to date (periodic check)");
            }
        }
        catch (Exception ex)
        {
            // Errors here are logged only, so the caller's loop goes on to its normal 60-minute
            // wait.
            logger.LogError(ex, "Error checking configuration sync status");
        }
    }

    /// <summary>
    /// Updates the local Serial table to reflect the synchronized serial number
    /// </summary>
    private async Task UpdateLocalSerialAsync(long serialNumber)
    {
        // Records a synchronized serial in two places: through the sync service, and on this
        // node's ClusterInstances row together with the sync time. It uses its own scope and
        // DbContext. Failures are logged and not rethrown, so they never turn a successful change
        // into a failed acknowledgment.
        try
        {
            // This node's own serial, the one its heartbeat reports, is raised to the change's.
            await syncService.RaiseSerialNumberAsync(serialNumber);

            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Looked up by this node's instanceId. If no ClusterInstances row matches, only the
            // serial above is stored.
            var instance = await dbContext.ClusterInstances
                .FirstOrDefaultAsync(i => i.InstanceId == instanceId);

            if (instance != null)
            {
                // Assigned, not compared: the row ends at the serial of whichever event was
                // applied last.
                instance.ConfigSerialNumber = serialNumber;
                // Stored in UTC, so times from different nodes compare directly.
                instance.LastSuccessfulSync = DateTime.UtcNow;
                await dbContext.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to update local serial number");
        }
    }

    /// <summary>
    /// Sends a sync acknowledgment back to the cluster
    /// </summary>
    private async Task SendSyncAcknowledgmentAsync(
        Guid syncOperationId,
        string entityType,
        int entityId,
        long serialNumber,
        bool success,
        string? errorMessage = null)
    {
        // Sends the acknowledgment through the SignalR peer manager resolved in a fresh scope.
        // GetService returns null when the manager is not registered. With no manager or no
        // connection, the acknowledgment is dropped with a warning rather than queued. All errors
        // are logged and swallowed.
        try
        {
            logger.LogInformation(
                "Sending sync acknowledgment to cluster: SyncOp={SyncOpId}, Entity={EntityType}#{EntityId}, Success={Success}",
                syncOperationId, entityType, entityId, success);

            // Get SignalR peer manager to send acknowledgment
            using var scope = scopeFactory.CreateScope();
            var signalRPeerManager = scope.ServiceProvider.GetService<GARVIRIO.NET.Infrastructure.Services.SignalRPeerManager>();
            
            // The connection is checked before sending, so a disconnected node loses the
            // acknowledgment instead of waiting for a connection.
            if (signalRPeerManager == null || !signalRPeerManager.IsConnected)
            {
                logger.LogWarning("Cannot send sync acknowledgment - not connected to cluster peers");
                return;
            }

            // Send acknowledgment via SignalR
            await signalRPeerManager.SendSyncAcknowledgmentAsync(
                syncOperationId, instanceId, entityType, entityId, serialNumber, success, errorMessage);

            logger.LogInformation("Sync acknowledgment sent successfully: SyncOp={SyncOpId}", syncOperationId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send sync acknowledgment for SyncOp={SyncOpId}", syncOperationId);
        }
    }
}
