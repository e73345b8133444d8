/*
 * Code-behind for an admin-only Blazor page that shows and edits cluster settings through the
 * cluster and audit-log client services. On first render it loads the primary node, leader
 * election info and stored cluster configuration, then the live cluster status, which it turns
 * into options for the primary-node dropdown. Most settings are kept twice: an editable field
 * bound to the form and a "current" copy of the last value loaded from or saved to the server,
 * which later logic compares against. The save, cleanup, election and override actions each set a
 * busy flag inside try and reset it in finally, and they report results only through Radzen
 * notifications.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Radzen;
using GARVIRIO.NET.Web.Services;

namespace GARVIRIO.NET.Web.Components.Pages
{
    [Authorize(Roles = "admin")]
    public partial class ClusterConfiguration
    {
        /// <summary>
        /// These are set by the framework's property injection before OnInitializedAsync runs; the
        /// null-forgiving initializers only silence nullable warnings.
        /// </summary>
        [Inject] private ILogger<ClusterConfiguration> Logger { get; set; } = null!;
        [Inject] private NotificationService NotificationService { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private IClusterClientService ClusterService { get; set; } = null!;
        [Inject] private IAuditLogClientService AuditLogService { get; set; } = null!;

        /// <summary>
        /// Starts true so the page renders its loading state before the first load finishes;
        /// LoadConfiguration resets it in finally even when a call throws.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Stays null until a status call returns instances, and becomes null again if the status
        /// or its Instances is null.
        /// </summary>
        private List<ClusterInstanceStatusDto>? clusterNodes;

        // Cluster configuration
        private string currentNodeId = "";
        /// <summary>
        /// Edited only in memory by AddPeerNode and RemovePeerNode.
        /// </summary>
        private List<string> peerNodes = new List<string>();
        private string newPeerNode = "";
        private bool isSaving = false;

        // Primary node configuration
        private string primaryNodeId = "";
        /// <summary>
        /// Last primary node known to the server; SaveConfiguration uses it to tell "cleared the
        /// selection" apart from "never had a primary".
        /// </summary>
        private string currentPrimaryNodeId = "";
        /// <summary>
        /// Rebuilt from scratch on every LoadClusterNodes call, so it only reflects the latest
        /// status response.
        /// </summary>
        private List<NodeOption> primaryNodeOptions = new List<NodeOption>();

        // Audit log retention
        private int auditLogRetentionDays = 90;
        /// <summary>
        /// Mirrors the retention last loaded or successfully saved; it is not touched when a save
        /// fails.
        /// </summary>
        private int currentAuditLogRetention = 90;
        /// <summary>
        /// Independent of the retention setting and passed as-is to the cleanup call, so the two
        /// can differ.
        /// </summary>
        private int manualCleanupDays = 90;
        private bool isCleaning = false;
        private readonly string oldestLogDate = "N/A";

        // Sync settings
        private int heartbeatInterval = 30;
        private int syncCheckInterval = 60;
        private bool autoSyncEnabled = true;
        /// <summary>
        /// Also the fallback LoadConfiguration applies when the server returns a null strategy; it
        /// matches the first entry of conflictStrategyOptions.
        /// </summary>
        private string conflictStrategy = "primary_then_timestamp";
        private int maxSyncRetries = 3;

        /// <summary>
        /// Each Value is the string stored in conflictStrategy and sent in the configuration DTO;
        /// Label is only display text.
        /// </summary>
        private readonly List<StrategyOption> conflictStrategyOptions = new()
        {
            new StrategyOption("primary_then_timestamp", "Primary Node -> Timestamp (Recommended)"),
            new StrategyOption("timestamp_only", "Timestamp Only (Last Write Wins)"),
            new StrategyOption("manual", "Manual Resolution Required")
        };

        // Leader election state
        private LeaderInfoResponse? leaderInfo;
        /// <summary>
        /// Busy flags for the election and override buttons, cleared in finally whatever the
        /// outcome.
        /// </summary>
        private bool isElecting = false;
        private bool isClearingOverride = false;

        // Toggle for cluster enabled
        private bool clusteringEnabled = false;

        // Audit log stats
        private readonly int totalAuditLogs = 0;

        /// <summary>
        /// LoadClusterNodes still runs when loading the configuration fails, because
        /// LoadConfiguration catches its own exceptions instead of rethrowing.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadConfiguration();
            await LoadClusterNodes();
        }

        private async Task LoadConfiguration()
        {
            try
            {
                isLoading = true;
                // Load primary node first
                var primaryNode = await ClusterService.GetPrimaryNodeAsync();
                
                // A null response leaves both primary ids empty, which SaveConfiguration later
                // reads as "no primary set".
                if (primaryNode != null)
                {
                    currentPrimaryNodeId = primaryNode.PrimaryNodeId ?? string.Empty;
                    // Copying into the editable field makes the dropdown start at the server's
                    // value.
                    primaryNodeId = currentPrimaryNodeId;
                }

                // Load leader election info
                leaderInfo = await ClusterService.GetLeaderInfoAsync();

                // The three calls run in order inside one try, so an exception from an earlier
                // call skips the later ones; for example, a failing leader-info call leaves the
                // configuration fields at their previous values.
                var clusterConfig = await ClusterService.GetClusterConfigurationAsync();
                // When no configuration comes back, every sync and retention field keeps its
                // initializer or earlier value, such as 90 days retention and 3 retries.
                if (clusterConfig != null)
                {
                    auditLogRetentionDays = clusterConfig.AuditLogRetentionDays;
                    currentAuditLogRetention = clusterConfig.AuditLogRetentionDays;
                    heartbeatInterval = clusterConfig.HeartbeatInterval;
                    syncCheckInterval = clusterConfig.SyncCheckInterval;
                    autoSyncEnabled = clusterConfig.AutoSyncEnabled;
                    conflictStrategy = clusterConfig.ConflictStrategy ?? "primary_then_timestamp";
                    maxSyncRetries = clusterConfig.MaxSyncRetries;
                }
            }
            catch (Exception ex)
            {
                // Any failure here is both logged and shown to the user, unlike LoadClusterNodes,
                // which only logs.
                Logger.LogError(ex, "Error loading configuration");
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = $"Error loading configuration: {ex.Message}",
                    Duration = 5000
                });
            }
            finally
            {
                isLoading = false;
            }
        }

        private async Task LoadClusterNodes()
        {
            try
            {
                // A null status or null Instances sets clusterNodes to null and leaves the options
                // list empty after the clear below.
                var status = await ClusterService.GetClusterStatusAsync();
                clusterNodes = status?.Instances?.ToList();
                
                // Populate primary node options
                primaryNodeOptions.Clear();
                if (clusterNodes != null)
                {
                    foreach (var node in clusterNodes)
                    {
                        // The option value is the instance id and the label combines name, id and
                        // health; for example, a healthy node named alpha with id n1 shows as
                        // "alpha (n1) (Healthy)".
                        var healthStatus = node.IsHealthy ? " (Healthy)" : " (Unhealthy)";
                        primaryNodeOptions.Add(new NodeOption(node.InstanceId, $"{node.InstanceName} ({node.InstanceId}){healthStatus}"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logged, with no notification; if the status call itself throws,
                // clusterNodes and the options keep their earlier contents.
                Logger.LogError(ex, "Error loading cluster nodes");
            }
        }

        /// <summary>
        /// Writes the primary node first and the configuration second, stopping at the first
        /// failure, so a failed primary update never sends the configuration.
        /// </summary>
        private async Task SaveConfiguration()
        {
            try
            {
                isSaving = true;
                
                // Save primary node if changed
                if (!string.IsNullOrEmpty(primaryNodeId))
                {
                    // Called whenever a primary is selected, even if it equals the current one;
                    // the clear branch below runs only when the selection is empty and the server
                    // had a primary, and when both are empty neither call is made.
                    var primarySuccess = await ClusterService.SetPrimaryNodeAsync(primaryNodeId);
                    if (!primarySuccess)
                    {
                        NotificationService.Notify(new NotificationMessage
                        {
                            Severity = NotificationSeverity.Error,
                            Summary = "Error",
                            Detail = "Failed to set primary node",
                            Duration = 5000
                        });
                        // Returning here still runs the finally block, so isSaving is reset and
                        // the form can be submitted again.
                        return;
                    }
                }
                else if (!string.IsNullOrEmpty(currentPrimaryNodeId))
                {
                    // Clear primary node
                    var clearSuccess = await ClusterService.ClearPrimaryNodeAsync();
                    if (!clearSuccess)
                    {
                        NotificationService.Notify(new NotificationMessage
                        {
                            Severity = NotificationSeverity.Error,
                            Summary = "Error",
                            Detail = "Failed to clear primary node",
                            Duration = 5000
                        });
                        return;
                    }
                }
                
                // Updated before the configuration save, so a later configuration failure still
                // records the primary change as applied, which matches the server after the
                // successful call above.
                currentPrimaryNodeId = primaryNodeId;
                
                // Save cluster configuration
                var clusterConfig = new ClusterConfigurationDto
                {
                    AuditLogRetentionDays = auditLogRetentionDays,
                    HeartbeatInterval = heartbeatInterval,
                    SyncCheckInterval = syncCheckInterval,
                    AutoSyncEnabled = autoSyncEnabled,
                    ConflictStrategy = conflictStrategy,
                    MaxSyncRetries = maxSyncRetries
                };
                
                // The DTO carries every sync and retention field together, so any of them edited
                // on the page is overwritten on the server at once.
                var success = await ClusterService.SaveClusterConfigurationAsync(clusterConfig);
                if (!success)
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Error,
                        Summary = "Error",
                        Detail = "Failed to save cluster configuration",
                        Duration = 5000
                    });
                    return;
                }
                
                // Only reached after the configuration save succeeds, keeping the "current"
                // retention in step with the server.
                currentAuditLogRetention = auditLogRetentionDays;

                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Saved",
                    Detail = "Configuration saved successfully!",
                    Duration = 4000
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error saving configuration");
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = $"Error saving configuration: {ex.Message}",
                    Duration = 5000
                });
            }
            finally
            {
                isSaving = false;
            }
        }

        private async Task ManualCleanup()
        {
            try
            {
                isCleaning = true;

                // The service's returned text is shown unchanged as the success notification's
                // detail.
                var message = await AuditLogService.CleanupOldLogsAsync(manualCleanupDays);

                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Cleanup Complete",
                    Detail = message,
                    Duration = 4000
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error during manual cleanup");
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = $"Error during cleanup: {ex.Message}",
                    Duration = 5000
                });
            }
            finally
            {
                isCleaning = false;
            }
        }

        private void AddPeerNode()
        {
            // Whitespace-only input is rejected, and duplicates are checked with the list's
            // default string equality, so "Node1" and "node1" are both accepted.
            if (!string.IsNullOrWhiteSpace(newPeerNode) && !peerNodes.Contains(newPeerNode))
            {
                peerNodes.Add(newPeerNode);
                // The input is cleared only after a successful add; rejected text stays in the box
                // for editing.
                newPeerNode = "";
            }
        }

        private void RemovePeerNode(int index)
        {
            // Out-of-range indexes, such as a stale index after a removal, are ignored instead of
            // throwing.
            if (index >= 0 && index < peerNodes.Count)
            {
                peerNodes.RemoveAt(index);
            }
        }

        private async Task TriggerElection()
        {
            try
            {
                isElecting = true;
                // A null result is treated as the election not being triggered and produces a
                // warning, not an error.
                var result = await ClusterService.TriggerElectionAsync();
                
                // The notification uses the server's message when present and otherwise falls back
                // to the winner id, after which the leader info is reloaded so the page shows the
                // new leader.
                if (result != null)
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Success,
                        Summary = "Election Complete",
                        Detail = result.Message ?? $"Leader elected: {result.WinnerId}",
                        Duration = 5000
                    });
                    
                    // Refresh leader info
                    leaderInfo = await ClusterService.GetLeaderInfoAsync();
                }
                else
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Warning,
                        Summary = "Election Failed",
                        Detail = "Could not trigger election. Check API connectivity.",
                        Duration = 5000
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error triggering election");
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = $"Error triggering election: {ex.Message}",
                    Duration = 5000
                });
            }
            finally
            {
                isElecting = false;
            }
        }

        private async Task ClearLeaderOverride()
        {
            try
            {
                isClearingOverride = true;
                // A false result produces an error notification, and the leader info is reloaded
                // only when the call succeeds.
                var success = await ClusterService.ClearLeaderOverrideAsync();
                
                if (success)
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Success,
                        Summary = "Override Cleared",
                        Detail = "Manual override cleared. Auto-election will run on next heartbeat.",
                        Duration = 5000
                    });
                    
                    // Refresh leader info
                    leaderInfo = await ClusterService.GetLeaderInfoAsync();
                }
                else
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Error,
                        Summary = "Error",
                        Detail = "Failed to clear leader override",
                        Duration = 5000
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error clearing leader override");
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = $"Error clearing override: {ex.Message}",
                    Duration = 5000
                });
            }
            finally
            {
                isClearingOverride = false;
            }
        }

        private void Cancel()
        {
            // forceLoad is false, so this is client-side routing within the running app with no
            // full page reload.
            Navigation.NavigateTo("/", forceLoad: false);
        }

        // Helper classes for dropdowns
        private sealed class NodeOption
        {
            /// <summary>
            /// Value holds the instance id bound to primaryNodeId, and Label is the display text
            /// built in LoadClusterNodes.
            /// </summary>
            public string Value { get; set; }
            public string Label { get; set; }

            public NodeOption(string value, string label)
            {
                Value = value;
                Label = label;
            }
        }

        private sealed class StrategyOption
        {
            /// <summary>
            /// Value must be one of the strategy strings the configuration DTO carries, and Label
            /// is what the dropdown shows.
            /// </summary>
            public string Value { get; set; }
            public string Label { get; set; }

            public StrategyOption(string value, string label)
            {
                Value = value;
                Label = label;
            }
        }
    }
}
