/*
 * Elects a cluster leader by scoring the healthy instances stored in the database and saving the
 * winner through the conflict resolution service, which also supplies the current primary id when
 * leader health is checked. Each public method opens its own DI scope for a fresh
 * ApplicationDbContext, so the only state kept between calls is the in-memory time of the last
 * election. A "PrimaryNodeId" configuration row whose ModifiedBy is not "auto-election" counts as
 * a manual override: elections are skipped, leader info reports it, and ClearManualOverrideAsync
 * resets the marker. Failures are logged and become null, false or no-leader results, except when
 * clearing the override, which rethrows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.Services;

public class LeaderElectionService : ILeaderElectionService
{
    /// <summary>
    /// Every call creates its own scope and DbContext from this factory, so no context is shared
    /// across calls.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<LeaderElectionService> _logger;
    /// <summary>
    /// Writes the elected primary id and is the source read by IsLeaderHealthyAsync.
    /// </summary>
    private readonly IConflictResolutionService _conflictResolution;

    // Election cooldown: prevent thrashing by enforcing a minimum gap between elections
    private static readonly TimeSpan ElectionCooldown = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Kept only in memory on this service instance. MinValue lets the first call pass the cooldown
    /// check. It is set only after a winner is persisted, so skipped or failed elections never
    /// start a cooldown.
    /// </summary>
    private DateTime _lastElectionTime = DateTime.MinValue;

    // Heartbeat staleness threshold for leader health checks
    private static readonly TimeSpan HeartbeatStaleThreshold = TimeSpan.FromMinutes(2);

    // Uptime beyond this no longer increases a candidate's score
    private static readonly TimeSpan MaxUptimeCap = TimeSpan.FromHours(24);

    public LeaderElectionService(
        IServiceScopeFactory scopeFactory,
        ILogger<LeaderElectionService> logger,
        IConflictResolutionService conflictResolution)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _conflictResolution = conflictResolution;
    }

    /// <summary>
    /// Evaluates all healthy candidates and elects a new leader.
    /// Respects election cooldown and manual override locks.
    /// </summary>
    public async Task<string?> EvaluateAndElectLeaderAsync()
    {
        // Enforce election cooldown to prevent thrashing
        if (DateTime.UtcNow - _lastElectionTime < ElectionCooldown)
        {
            _logger.LogDebug(
                "Election cooldown active (last election: {LastElection}), skipping",
                _lastElectionTime);
            return null;
        }

        try
        {
            // The scope, and the DbContext it resolved, are disposed when the method returns.
            using var scope = _scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Check for manual override
            var config = await dbContext.ClusterConfigurations
                .FirstOrDefaultAsync(c => c.Key == "PrimaryNodeId");

            // An empty Value counts as no leader, so election goes ahead whoever set it. For
            // example, Value "node-a" with ModifiedBy "admin" returns null, while the same Value
            // with ModifiedBy "auto-election" proceeds.
            if (config != null && !string.IsNullOrEmpty(config.Value))
            {
                var lockedBy = config.ModifiedBy;
                if (lockedBy != "auto-election")
                {
                    _logger.LogDebug(
                        "Manual override active (set by {ModifiedBy}), suppressing auto-election",
                        lockedBy);
                    return null; // Manual override — don't auto-elect
                }
            }

            // Query healthy candidates
            var candidates = await dbContext.ClusterInstances
                .Where(i => i.IsHealthy)
                .ToListAsync();

            // If no instance is marked healthy, the current primary stays as it is and null is
            // returned.
            if (candidates.Count == 0)
            {
                _logger.LogWarning("No healthy instances found for leader election");
                return null;
            }

            // Score and sort candidates
            var scored = candidates
                .Select(i => new { Instance = i, Score = CalculateScore(i) })
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Instance.InstanceId, StringComparer.Ordinal) // Deterministic tie-breaker
                .ToList();

            // Indexing is safe because the empty case returned above. On equal scores, the ordinal
            // tie-breaker makes "node-a" win over "node-b".
            var winner = scored[0];

            _logger.LogInformation(
                "Leader election completed. Winner: {WinnerId} ({WinnerName}) with score {Score}. " +
                "Candidates: {CandidateCount}",
                winner.Instance.InstanceId,
                winner.Instance.InstanceName,
                winner.Score,
                scored.Count);

            // The uptime logged here is not capped, whereas the score caps it at 24 hours.
            foreach (var candidate in scored)
            {
                _logger.LogDebug(
                    "  Candidate: {Id} ({Name}) - Score: {Score}, Uptime: {Uptime}, " +
                    "SignalR: {SignalR}, Writes: {Writes}, FailedSyncs: {FailedSyncs}",
                    candidate.Instance.InstanceId,
                    candidate.Instance.InstanceName,
                    candidate.Score,
                    DateTime.UtcNow - candidate.Instance.JoinedAt,
                    candidate.Instance.IsSignalRConnected,
                    candidate.Instance.AcceptingWrites,
                    candidate.Instance.FailedSyncCount);
            }

            // Persist the new leader
            await _conflictResolution.SetPrimaryNodeIdAsync(winner.Instance.InstanceId, "auto-election");
            // Only reached if SetPrimaryNodeIdAsync succeeds. If it throws, the catch returns null
            // and the next call may retry at once. The winner is written even when it is already
            // the primary.
            _lastElectionTime = DateTime.UtcNow;

            return winner.Instance.InstanceId;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to evaluate and elect leader");
            return null;
        }
    }

    /// <summary>
    /// Gets the current leader information including node details and health status.
    /// </summary>
    public async Task<LeaderInfo> GetCurrentLeaderAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            var config = await dbContext.ClusterConfigurations
                .FirstOrDefaultAsync(c => c.Key == "PrimaryNodeId");

            // A missing row or an empty value both report that no leader exists.
            if (config == null || string.IsNullOrEmpty(config.Value))
            {
                return new LeaderInfo { HasLeader = false };
            }

            var leaderInstance = await dbContext.ClusterInstances
                .FirstOrDefaultAsync(i => i.InstanceId == config.Value);

            // If the id has no matching instance, HasLeader is still true, but name and IP are
            // null and IsHealthy is false. ElectedAt and ElectedBy reflect the row's last change,
            // which after ClearManualOverrideAsync is the clear rather than an election.
            return new LeaderInfo
            {
                HasLeader = true,
                LeaderNodeId = config.Value,
                LeaderNodeName = leaderInstance?.InstanceName,
                LeaderIpAddress = leaderInstance?.IpAddress,
                IsManualOverride = config.ModifiedBy != "auto-election",
                IsHealthy = leaderInstance?.IsHealthy ?? false,
                ElectedAt = config.ModifiedAt,
                ElectedBy = config.ModifiedBy
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get current leader info");
            return new LeaderInfo { HasLeader = false };
        }
    }

    /// <summary>
    /// Checks if the current leader is healthy (exists, marked healthy, recent heartbeat).
    /// </summary>
    public async Task<bool> IsLeaderHealthyAsync()
    {
        try
        {
            // The primary id is read through the conflict resolution service rather than the
            // configuration row that GetCurrentLeaderAsync reads.
            var primaryNodeId = await _conflictResolution.GetPrimaryNodeIdAsync();
            if (string.IsNullOrEmpty(primaryNodeId))
            {
                return false;
            }

            using var scope = _scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            var leader = await dbContext.ClusterInstances
                .FirstOrDefaultAsync(i => i.InstanceId == primaryNodeId);

            if (leader == null)
            {
                _logger.LogWarning("Leader node {LeaderId} not found in cluster instances", primaryNodeId);
                return false;
            }

            if (!leader.IsHealthy)
            {
                _logger.LogWarning("Leader node {LeaderId} is marked unhealthy", primaryNodeId);
                return false;
            }

            // The comparison is strict. A heartbeat 3 minutes old fails, while one exactly 2
            // minutes old still passes.
            var heartbeatAge = DateTime.UtcNow - leader.LastHeartbeat;
            if (heartbeatAge > HeartbeatStaleThreshold)
            {
                _logger.LogWarning(
                    "Leader node {LeaderId} heartbeat is stale ({Age} old, threshold: {Threshold})",
                    primaryNodeId,
                    heartbeatAge,
                    HeartbeatStaleThreshold);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check leader health");
            return false;
        }
    }

    /// <summary>
    /// Clears manual override, allowing the next evaluation cycle to auto-elect.
    /// </summary>
    public async Task ClearManualOverrideAsync(string clearedBy)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            var config = await dbContext.ClusterConfigurations
                .FirstOrDefaultAsync(c => c.Key == "PrimaryNodeId");

            // When no configuration row exists, nothing is saved and nothing is logged.
            if (config != null)
            {
                // Set ModifiedBy to "auto-election" to indicate override is cleared
                config.ModifiedBy = "auto-election";
                config.ModifiedAt = DateTime.UtcNow;
                config.Description = $"Manual override cleared by {clearedBy} at {DateTime.UtcNow:u}. Auto-election re-enabled.";

                // Value is left unchanged, so the current leader remains until the next election
                // that passes the cooldown replaces it.
                await dbContext.SaveChangesAsync();

                _logger.LogInformation(
                    "Manual override cleared by {ClearedBy}. Auto-election re-enabled.",
                    clearedBy);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear manual override");
            // Unlike the other methods, failures are rethrown, so callers learn that the override
            // may still be in force.
            throw new InvalidOperationException("Failed to clear manual override", ex);
        }
    }

    /// <summary>
    /// Calculates a composite score for leader election based on multiple health signals.
    /// Higher score = better candidate for leadership.
    /// </summary>
    private static double CalculateScore(ClusterInstance instance)
    {
        // The score ranges up to 275 (100 + 100 + 50 + 25). Because the failure penalty is
        // unbounded, it can go below zero. Example: joined 6 hours ago gives 360/1440*100 = 25, a
        // serial of 3 adds 100, SignalR adds 50, not accepting writes adds nothing, and 2 failed
        // syncs subtract 20, for a total of 155.
        double score = 0;

        // Uptime component: 0-100 points, capped at 24 hours
        var uptime = DateTime.UtcNow - instance.JoinedAt;
        // Once an instance has been up 24 hours, longer uptime adds nothing, so long-running nodes
        // tie on this component.
        var cappedUptime = uptime > MaxUptimeCap ? MaxUptimeCap : uptime;
        score += (cappedUptime.TotalMinutes / MaxUptimeCap.TotalMinutes) * 100;

        // Config sync advantage: +100 points if node has config (non-zero serial number)
        if (instance.ConfigSerialNumber > 0)
        {
            score += 100;
        }

        // SignalR connected: +50 points
        if (instance.IsSignalRConnected)
        {
            score += 50;
        }

        // Accepting writes: +25 points
        if (instance.AcceptingWrites)
        {
            score += 25;
        }

        // Failed syncs penalty: -10 points per failure
        score -= instance.FailedSyncCount * 10;

        return score;
    }
}
