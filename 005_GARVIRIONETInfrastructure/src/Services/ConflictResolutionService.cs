/*
 * Decides whether a replicated entity arriving from another cluster node is inserted, applied over
 * the local copy or rejected. ResolveConflictAsync runs its checks in a fixed order: a missing
 * local copy first, then primary-node priority, then last-modified timestamps, then a
 * case-insensitive node-ID comparison as the final tiebreak. The primary node ID is stored as the
 * "PrimaryNodeId" row in ClusterConfigurations. GetPrimaryNodeIdAsync caches that value in
 * instance fields for 60 seconds, and SetPrimaryNodeIdAsync writes the row and refreshes the same
 * cache. Each database access opens its own DI scope and DbContext instead of holding one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Conflict resolution service using timestamp-based strategy with primary node priority
/// </summary>
public class ConflictResolutionService : IConflictResolutionService
{
    /// <summary>
    /// Used to open a fresh scope, and with it a fresh ApplicationDbContext, for each database read
    /// or write.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ConflictResolutionService> _logger;
    /// <summary>
    /// Cached primary node ID. Null means nothing is cached, which includes the case where the
    /// configuration row is missing.
    /// </summary>
    private string? _cachedPrimaryNodeId;
    /// <summary>
    /// Starting at MinValue means no cached value can count as fresh before the first database
    /// read.
    /// </summary>
    private DateTime _lastCacheUpdate = DateTime.MinValue;

    public ConflictResolutionService(
        IServiceScopeFactory scopeFactory,
        ILogger<ConflictResolutionService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Resolve conflict between local and incoming entities
    /// Strategy:
    /// 1. If local entity doesn't exist -> Insert
    /// 2. If incoming is from primary node -> Apply
    /// 3. If local is from primary node -> Reject
    /// 4. Compare timestamps: newer wins
    /// 5. If timestamps identical: use NodeId as tiebreaker
    /// </summary>
    public async Task<ConflictResolution> ResolveConflictAsync(
        BaseEntity? localEntity,
        BaseEntity incomingEntity,
        string sourceNodeId)
    {
        // Case 1: Local entity doesn't exist -> Insert
        if (localEntity == null)
        {
            // With no local copy there is nothing to compare. WasConflict is false, and the local
            // timestamp and node fields stay unset.
            return new ConflictResolution
            {
                Decision = ConflictDecision.Insert,
                Reason = "Local entity does not exist, inserting new entity",
                WasConflict = false,
                IncomingTimestamp = incomingEntity.LastModifiedTimestamp,
                IncomingNodeId = sourceNodeId
            };
        }

        // Every later path starts from this record and fills in only Decision and Reason.
        var resolution = new ConflictResolution
        {
            WasConflict = true,
            LocalTimestamp = localEntity.LastModifiedTimestamp,
            LocalNodeId = localEntity.LastModifiedByNode,
            IncomingTimestamp = incomingEntity.LastModifiedTimestamp,
            IncomingNodeId = sourceNodeId
        };

        // Case 2-3: Check primary node priority
        var primaryNodeId = await GetPrimaryNodeIdAsync();
        // With no primary configured, both priority checks are skipped and the timestamp rules
        // decide.
        if (!string.IsNullOrEmpty(primaryNodeId))
        {
            // Incoming is from primary node -> Accept
            if (incomingEntity.LastModifiedByNode == primaryNodeId)
            {
                // The incoming side is judged by the entity's own LastModifiedByNode, not by
                // sourceNodeId, so a change made on the primary and relayed by another node still
                // wins. Because this check runs first, the incoming copy is applied when both
                // copies were last changed by the primary.
                resolution.Decision = ConflictDecision.ApplyIncoming;
                resolution.Reason = $"Primary node ({primaryNodeId}) takes priority - accepting incoming change";
                _logger.LogInformation(
                    "Conflict resolved: Primary node {Primary} wins over local node {Local}",
                    primaryNodeId,
                    localEntity.LastModifiedByNode);
                return resolution;
            }

            // Local is from primary node -> Reject
            if (localEntity.LastModifiedByNode == primaryNodeId)
            {
                // Reached only when the incoming change was not made by the primary.
                resolution.Decision = ConflictDecision.KeepLocal;
                resolution.Reason = $"Primary node ({primaryNodeId}) takes priority - rejecting incoming change";
                _logger.LogInformation(
                    "Conflict resolved: Primary node {Primary} wins, rejecting from {Incoming}",
                    primaryNodeId,
                    sourceNodeId);
                return resolution;
            }
        }

        // Case 4: Compare timestamps
        if (incomingEntity.LastModifiedTimestamp > localEntity.LastModifiedTimestamp)
        {
            // Only a strictly newer incoming timestamp wins here; equal timestamps fall past both
            // comparisons to the node-ID tiebreak.
            resolution.Decision = ConflictDecision.ApplyIncoming;
            resolution.Reason = $"Incoming entity is newer ({incomingEntity.LastModifiedTimestamp:O} > {localEntity.LastModifiedTimestamp:O})";
            _logger.LogInformation(
                "Conflict resolved: Incoming entity is newer, accepting change from {Node}",
                sourceNodeId);
            return resolution;
        }

        if (incomingEntity.LastModifiedTimestamp < localEntity.LastModifiedTimestamp)
        {
            resolution.Decision = ConflictDecision.KeepLocal;
            resolution.Reason = $"Local entity is newer ({localEntity.LastModifiedTimestamp:O} > {incomingEntity.LastModifiedTimestamp:O})";
            _logger.LogInformation(
                "Conflict resolved: Local entity is newer, rejecting change from {Node}",
                sourceNodeId);
            return resolution;
        }

        // Case 5: Timestamps are identical - use NodeId as tiebreaker
        // Convention: Higher NodeId wins (deterministic tiebreaker)
        if (string.Compare(incomingEntity.LastModifiedByNode, localEntity.LastModifiedByNode, StringComparison.OrdinalIgnoreCase) > 0)
        {
            // Example: incoming "node-b" against local "Node-A" compares as greater when case is
            // ignored, so incoming is applied. Identical IDs compare as 0 and keep the local copy.
            resolution.Decision = ConflictDecision.ApplyIncoming;
            resolution.Reason = $"Identical timestamps, incoming node ID ({incomingEntity.LastModifiedByNode}) > local ({localEntity.LastModifiedByNode})";
        }
        else
        {
            resolution.Decision = ConflictDecision.KeepLocal;
            resolution.Reason = $"Identical timestamps, local node ID ({localEntity.LastModifiedByNode}) >= incoming ({incomingEntity.LastModifiedByNode})";
        }

        // Only the tiebreak path logs at warning level; every other decision logs as information.
        _logger.LogWarning(
            "Conflict with identical timestamps resolved using node ID: {Decision}",
            resolution.Decision);

        return resolution;
    }

    /// <summary>
    /// Get the configured primary node ID from database
    /// Cached for 60 seconds to reduce database queries
    /// </summary>
    public async Task<string?> GetPrimaryNodeIdAsync()
    {
        // Return cached value if still valid
        if (_cachedPrimaryNodeId != null &&
            DateTime.UtcNow - _lastCacheUpdate < TimeSpan.FromSeconds(60))
        {
            // Example: a value cached at t = 0 s is returned for calls up to just under t = 60 s.
            // At t = 60 s the difference is no longer below 60 seconds, so the database is read
            // again.
            return _cachedPrimaryNodeId;
        }

        // Create a scope to resolve scoped services
        using var scope = _scopeFactory.CreateScope();
        // The context comes from the scope and is disposed with it when the method returns.
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var config = await context.ClusterConfigurations
            .FirstOrDefaultAsync(c => c.Key == "PrimaryNodeId");

        // A missing row stores null, so the cache check above fails and every call queries the
        // database until the row exists.
        _cachedPrimaryNodeId = config?.Value;

        _lastCacheUpdate = DateTime.UtcNow;
        return _cachedPrimaryNodeId;
    }

    /// <summary>
    /// Set the primary node ID (admin operation)
    /// </summary>
    public async Task SetPrimaryNodeIdAsync(string nodeId, string modifiedBy)
    {
        // Create a scope to resolve scoped services
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var config = await context.ClusterConfigurations
            .FirstOrDefaultAsync(c => c.Key == "PrimaryNodeId");

        // Upsert on the fixed key. The first call creates the row; later calls overwrite Value and
        // the audit fields.
        if (config == null)
        {
            config = new Core.Entities.ClusterConfiguration
            {
                Key = "PrimaryNodeId",
                Value = nodeId,
                Description = "The node ID designated as the primary node (takes priority in conflicts)",
                ModifiedBy = modifiedBy,
                ModifiedAt = DateTime.UtcNow
            };
            context.ClusterConfigurations.Add(config);
        }
        else
        {
            config.Value = nodeId;
            config.ModifiedBy = modifiedBy;
            config.ModifiedAt = DateTime.UtcNow;
        }

        // Changes are saved before the cache is touched, so if SaveChangesAsync throws, the cached
        // value stays as it was.
        await context.SaveChangesAsync();

        // Update cache
        _cachedPrimaryNodeId = nodeId;
        // Only this instance's cache is refreshed. The new value is then served from it for 60
        // seconds without a database read.
        _lastCacheUpdate = DateTime.UtcNow;

        _logger.LogInformation(
            "Primary node set to {NodeId} by {ModifiedBy}",
            nodeId,
            modifiedBy);
    }
}
