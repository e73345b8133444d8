using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// The Generate methods write config files, but nginx serves nothing new until ReloadNginxAsync
/// runs. After a failed test, RollbackPendingChangesAsync discards the pending changes.
/// </summary>
public interface INginxConfigService
{
    Task GenerateProxyHostConfigAsync(ProxyHost proxyHost);
    Task GenerateRedirectionHostConfigAsync(RedirectionHost redirectionHost);
    Task GenerateDeadHostConfigAsync(DeadHost deadHost);
    Task GenerateStreamConfigAsync(StreamProxy stream);
    /// <summary>
    /// This takes the whole set of proxy hosts, not a single host.
    /// </summary>
    Task GenerateRateLimitZonesConfigAsync(IEnumerable<ProxyHost> proxyHosts);
    Task GenerateDefaultServerConfigAsync();
    Task DeleteConfigAsync(string configFileName);
    Task GenerateAccessListConfigAsync(AccessList accessList);
    Task DeleteAccessListConfigAsync(int accessListId);
    Task ReloadNginxAsync();
    /// <summary>
    /// Unlike TestNginxConfigKeepingPendingChangesAsync, this test may roll back pending changes.
    /// Use the keeping variant when testing one host so other pending edits survive.
    /// </summary>
    Task TestNginxConfigAsync();
    /// <summary>
    /// Validate config without rolling back pending changes. Used for individual host testing.
    /// </summary>
    Task TestNginxConfigKeepingPendingChangesAsync();
    /// <summary>
    /// Rollback any pending nginx config changes if test failed.
    /// </summary>
    Task RollbackPendingChangesAsync();
    
    // Read generated configs (from FileSystem, for UI viewing)
    Task<string> ReadProxyHostConfigAsync(int proxyHostId);
    
    // Read any config file by filename
    Task<string> ReadConfigFileAsync(string fileName);

    /// <summary>
    /// List proxy-host .conf files currently present in Nginx's sites-available.
    /// Used for reconciliation / orphan pruning on startup.
    /// </summary>
    Task<IEnumerable<string>> ListConfigFilesOnDiskAsync();

    /// <summary>
    /// Remove proxy-host .conf files on disk whose IDs are no longer present in the DB.
    /// Returns the number of files removed.
    /// </summary>
    Task<int> RemoveOrphanProxyHostConfigsAsync(IReadOnlyCollection<int> knownProxyHostIds);

    /// <summary>
    /// Iteratively test each expected proxy-host config individually.
    /// Any host whose config fails (incl. referencing a missing cert) is
    /// updated to Status="Failed" + LastError, replaced with an HTTP-only
    /// stub so the remaining hosts can still load, and the process loops
    /// until the combined config passes. Returns the list of config file
    /// names that were quarantined so callers can log the problem hosts.
    /// </summary>
    Task<IReadOnlyList<int>> QuarantineInvalidProxyHostConfigsAsync(int maxRounds = 5);
    /// <summary>
    /// Clear quarantine marker when host is successfully enabled.
    /// </summary>
    Task ClearQuarantineMarkerAsync(int proxyHostId);
}
