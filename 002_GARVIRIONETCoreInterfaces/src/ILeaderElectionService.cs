using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// EvaluateAndElectLeaderAsync returns null when no leader could be elected, so callers must handle
/// a cluster without a leader.
/// </summary>
public interface ILeaderElectionService
{
    /// <summary>
    /// Evaluate all nodes and elect/validate leader.
    /// Returns the node ID of the elected leader, or null if election failed.
    /// </summary>
    Task<string?> EvaluateAndElectLeaderAsync();

    /// <summary>
    /// Get the current leader information including health status.
    /// </summary>
    Task<LeaderInfo> GetCurrentLeaderAsync();

    /// <summary>
    /// Check if the current leader is healthy.
    /// </summary>
    Task<bool> IsLeaderHealthyAsync();

    /// <summary>
    /// Clear manual override and let automatic election run.
    /// </summary>
    Task ClearManualOverrideAsync(string clearedBy);
}
