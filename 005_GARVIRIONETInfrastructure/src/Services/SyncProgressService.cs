/*
 * Records the lifecycle of one configuration sync operation as a persisted SyncOperation row and
 * pushes progress snapshots to every connected SignalR client. A caller starts an operation to get
 * its OperationId, then reports progress, per-entity outcomes, conflicts and errors against that
 * id, and finally completes it. Each public method opens its own DI scope and DbContext, reloads
 * the row by OperationId, changes it and saves it, so no tracked entity is carried between calls.
 * Per-entity details and error texts are kept as JSON arrays in string columns and rewritten on
 * every append.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.SignalR;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Infrastructure.Hubs;
using System.Text.Json;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Service for tracking configuration sync operation progress
/// </summary>
public class SyncProgressService : ISyncProgressService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<SyncProgressService> logger;
    private readonly IHubContext<ConfigurationSyncHub, IConfigurationSyncClient> hubContext;
    public SyncProgressService(
        IServiceScopeFactory scopeFactory,
        ILogger<SyncProgressService> logger,
        IHubContext<ConfigurationSyncHub, IConfigurationSyncClient> hubContext
    )
    {
        this.scopeFactory = scopeFactory;
        this.logger = logger;
        this.hubContext = hubContext;
    }

    public async Task<Guid> StartSyncOperationAsync(
        string nodeId,
        string peerNodeId,
        string syncType = "Manual",
        int? userId = null
    )
    {
        // The scope and its DbContext are disposed when the method returns, so the returned id is
        // the only link to the row for later calls.
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        try
        {
            // Every counter starts at zero, and StartedAt is the baseline for DurationSeconds when
            // the operation is completed.
            var operation = new SyncOperation
            {
                OperationId = Guid.NewGuid(),
                NodeId = nodeId,
                PeerNodeId = peerNodeId,
                SyncType = syncType,
                StartedAt = DateTime.UtcNow,
                Status = SyncStatus.InProgress,
                UserId = userId,
                TotalEntities = 0,
                SyncedEntities = 0,
                SkippedEntities = 0,
                ConflictedEntities = 0,
                FailedEntities = 0,
            };

            dbContext.SyncOperations.Add(operation);
            // The row is saved before the broadcast, so clients never see an operation that does
            // not yet exist in the database.
            await dbContext.SaveChangesAsync();

            logger.LogInformation(
                "Started sync operation {OperationId}: {NodeId} -> {PeerNodeId} ({SyncType})",
                operation.OperationId,
                nodeId,
                peerNodeId,
                syncType
            );

            // The broadcast helper catches and logs its own failures, so a hub error cannot undo
            // or fail a start that is already saved.
            await BroadcastSyncProgressAsync(operation, "Sync operation started");

            return operation.OperationId;
        }
        finally { }
    }

    public async Task UpdateProgressAsync(
        Guid operationId,
        int current,
        int total,
        string message
    )
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        try
        {
            // The row is looked up by OperationId, not by primary key; an unknown id is logged and
            // ignored rather than thrown.
            var operation = await dbContext.SyncOperations.FirstOrDefaultAsync(o =>
                o.OperationId == operationId
            );

            if (operation == null)
            {
                logger.LogWarning(
                    "Sync operation {OperationId} not found for progress update",
                    operationId
                );
                return;
            }

            // Only total and message are stored. The current argument is just logged, and the
            // broadcast works out Current from the four outcome counters.
            operation.TotalEntities = total;
            operation.ProgressMessage = message;

            await dbContext.SaveChangesAsync();

            await BroadcastSyncProgressAsync(operation, message);

            logger.LogDebug(
                "Sync {OperationId} progress: {Current}/{Total} - {Message}",
                operationId,
                current,
                total,
                message
            );
        }
        finally { }
    }

    public async Task RecordEntitySyncedAsync(
        Guid operationId,
        string entityType,
        int entityId,
        string action,
        string? details = null
    )
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        try
        {
            var operation = await dbContext.SyncOperations.FirstOrDefaultAsync(o =>
                o.OperationId == operationId
            );

            if (operation == null)
            {
                return;
            }

            // The action match is exact and case-sensitive. Any other action string increments no
            // counter but is still appended as a detail with Result "Success".
            if (action == "Inserted" || action == "Updated")
            {
                operation.SyncedEntities++;
            }
            else if (action == "Skipped")
            {
                operation.SkippedEntities++;
            }

            var detail = new
            {
                EntityType = entityType,
                EntityId = entityId,
                Action = action,
                Result = "Success",
                Details = details,
                Timestamp = DateTime.UtcNow,
            };

            // The detail goes into the JSON column before the single save. This method does not
            // broadcast, so clients see new counts only on the next progress update or on
            // completion.
            await AppendSyncDetailAsync(operation, detail);

            await dbContext.SaveChangesAsync();
        }
        finally { }
    }

    public async Task RecordConflictAsync(
        Guid operationId,
        string entityType,
        int entityId,
        string reason
    )
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        try
        {
            var operation = await dbContext.SyncOperations.FirstOrDefaultAsync(o =>
                o.OperationId == operationId
            );

            if (operation == null)
            {
                return;
            }

            operation.ConflictedEntities++;

            var detail = new
            {
                EntityType = entityType,
                EntityId = entityId,
                Action = "Conflict",
                Result = "Rejected",
                Details = reason,
                Timestamp = DateTime.UtcNow,
            };

            await AppendSyncDetailAsync(operation, detail);
            // The conflict is also added to ErrorMessages as "type#id: reason", for example
            // "Device#7: newer on peer", so both columns are written by the one save below.
            await AppendErrorMessageAsync(operation, $"{entityType}#{entityId}: {reason}");

            await dbContext.SaveChangesAsync();

            logger.LogInformation(
                "Sync {OperationId} conflict: {EntityType}#{EntityId} - {Reason}",
                operationId,
                entityType,
                entityId,
                reason
            );
        }
        finally { }
    }

    public async Task RecordErrorAsync(
        Guid operationId,
        string entityType,
        int entityId,
        string error
    )
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        try
        {
            var operation = await dbContext.SyncOperations.FirstOrDefaultAsync(o =>
                o.OperationId == operationId
            );

            if (operation == null)
            {
                return;
            }

            // This follows the same pattern as a conflict but counts into FailedEntities and logs
            // at error level.
            operation.FailedEntities++;

            var detail = new
            {
                EntityType = entityType,
                EntityId = entityId,
                Action = "Failed",
                Result = "Error",
                Details = error,
                Timestamp = DateTime.UtcNow,
            };

            await AppendSyncDetailAsync(operation, detail);
            await AppendErrorMessageAsync(operation, $"{entityType}#{entityId}: {error}");

            await dbContext.SaveChangesAsync();

            logger.LogError(
                "Sync {OperationId} error: {EntityType}#{EntityId} - {Error}",
                operationId,
                entityType,
                entityId,
                error
            );
        }
        finally { }
    }

    public async Task<SyncOperation> CompleteSyncOperationAsync(
        Guid operationId,
        SyncStatus status,
        string? summary = null
    )
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        try
        {
            // Unlike the recording methods, which return quietly when the id is unknown,
            // completion throws, because the caller expects an operation back.
            var operation =
                await dbContext.SyncOperations.FirstOrDefaultAsync(o =>
                    o.OperationId == operationId
                ) ?? throw new InvalidOperationException($"Sync operation {operationId} not found");
            operation.CompletedAt = DateTime.UtcNow;
            operation.Status = status;
            // For example, a start at 10:00:00.0 and a completion at 10:00:12.5 give 12.5 seconds.
            operation.DurationSeconds = (
                operation.CompletedAt.Value - operation.StartedAt
            ).TotalSeconds;

            // Without a summary the message is built from the counters, for example "Sync
            // completed: 8 synced, 1 conflicts, 0 errors". Skipped entities are not mentioned in
            // it.
            operation.ProgressMessage =
                summary
                ?? $"Sync completed: {operation.SyncedEntities} synced, {operation.ConflictedEntities} conflicts, {operation.FailedEntities} errors";

            await dbContext.SaveChangesAsync();

            await BroadcastSyncProgressAsync(operation, operation.ProgressMessage);

            logger.LogInformation(
                "Completed sync operation {OperationId}: {Status} in {Duration:F2}s - {Synced} synced, {Conflicts} conflicts, {Errors} errors",
                operationId,
                status,
                operation.DurationSeconds,
                operation.SyncedEntities,
                operation.ConflictedEntities,
                operation.FailedEntities
            );

            return operation;
        }
        finally { }
    }

    /// <summary>
    /// The User navigation is loaded eagerly because the context is disposed once the scope ends
    /// and cannot load it later.
    /// </summary>
    public async Task<SyncOperation?> GetSyncOperationAsync(Guid operationId)
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        return await dbContext
            .SyncOperations.Include(o => o.User)
            .FirstOrDefaultAsync(o => o.OperationId == operationId);
    }

    /// <summary>
    /// Results are newest first. The limit is applied in the query, so a limit of 0 returns an
    /// empty list.
    /// </summary>
    public async Task<IEnumerable<SyncOperation>> GetRecentSyncOperationsAsync(
        string nodeId,
        int limit = 50
    )
    {
        using var scope = scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        return await dbContext
            .SyncOperations.Where(o => o.NodeId == nodeId)
            .OrderByDescending(o => o.StartedAt)
            .Take(limit)
            .Include(o => o.User)
            .ToListAsync();
    }

    private async Task AppendSyncDetailAsync(SyncOperation operation, object detail)
    {
        // The whole array is read back, extended and written out again on each call. Deserialized
        // entries come back as JsonElement values, which serialize back unchanged, so the existing
        // entries keep their shape.
        var details = string.IsNullOrEmpty(operation.SyncDetails)
            ? new List<object>()
            : JsonSerializer.Deserialize<List<object>>(operation.SyncDetails) ?? new List<object>();

        details.Add(detail);
        operation.SyncDetails = JsonSerializer.Serialize(
            details,
            new JsonSerializerOptions { WriteIndented = false }
        );

        await Task.CompletedTask;
    }

    private static async Task AppendErrorMessageAsync(SyncOperation operation, string error)
    {
        // This works like the detail append but on a list of strings. A null deserialization
        // result, such as from the JSON text "null", restarts the list empty.
        var errors = string.IsNullOrEmpty(operation.ErrorMessages)
            ? new List<string>()
            : JsonSerializer.Deserialize<List<string>>(operation.ErrorMessages) ?? new List<string>();

        errors.Add(error);
        operation.ErrorMessages = JsonSerializer.Serialize(errors);

        await Task.CompletedTask;
    }

    private async Task BroadcastSyncProgressAsync(SyncOperation operation, string message)
    {
        try
        {
            // Current adds up every recorded outcome. For example, 5 synced, 2 skipped, 1
            // conflicted and 0 failed give Current 8, shown against TotalEntities.
            await hubContext.Clients.All.ReceiveSyncProgress(
                new
                {
                    OperationId = operation.OperationId,
                    NodeId = operation.NodeId,
                    PeerNodeId = operation.PeerNodeId,
                    Status = operation.Status.ToString(),
                    Current = operation.SyncedEntities
                        + operation.SkippedEntities
                        + operation.ConflictedEntities
                        + operation.FailedEntities,
                    Total = operation.TotalEntities,
                    Message = message,
                    SyncedEntities = operation.SyncedEntities,
                    SkippedEntities = operation.SkippedEntities,
                    ConflictedEntities = operation.ConflictedEntities,
                    FailedEntities = operation.FailedEntities,
                }
            );
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so callers never see broadcast failures, and
            // state already saved stays saved.
            logger.LogError(
                ex,
                "Failed to broadcast sync progress for operation {OperationId}",
                operation.OperationId
            );
        }
    }
}
