/*
 * Decides whether this node should act as primary: yes when clustering is disabled in
 * configuration, when no primary node id is recorded, or when the recorded id equals instanceId.
 */
using GARVIRIO.NET.Core.Interfaces;

namespace GARVIRIO.NET.Api.Controllers;

public static class ClusterPrimaryHelper
{
    public static async Task<bool> IsCurrentNodePrimaryAsync(IConfiguration configuration, IConflictResolutionService conflictResolution, string instanceId)
    {
        if (!configuration.GetValue<bool>("Clustering:Enabled", false))
        {
            return true;
        }

        var primaryNodeId = await conflictResolution.GetPrimaryNodeIdAsync();
        return string.IsNullOrEmpty(primaryNodeId) || primaryNodeId == instanceId;
    }
}
