/*
 * Code-behind for an authorized Blazor page that shows the cluster status fetched from the cluster
 * client service and lets the user request a full sync or a config regeneration. The status is
 * loaded once on initialization, and then a one-second timer counts down and reloads it every
 * autoRefreshSeconds. A successful sync or regeneration waits two seconds and then reloads the
 * status. The shared isLoading flag marks work in progress, and timer ticks are skipped while it
 * is set. Outcomes are reported through Radzen notifications, and Dispose stops the timer.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

[Authorize]
public partial class ClusterStatus : IDisposable
{
    [Inject]
    private ILogger<ClusterStatus> Logger { get; set; } = default!;

    [Inject]
    private NotificationService NotificationService { get; set; } = default!;

    [Inject]
    private IClusterClientService ClusterService { get; set; } = default!;

    /// <summary>
    /// Set to null when the service returns null. It keeps its previous value when the fetch
    /// throws.
    /// </summary>
    private ClusterStatusResponse? clusterStatus;
    /// <summary>
    /// Starts true so the first render, before the initial load completes, shows the loading state.
    /// </summary>
    private bool isLoading = true;
    private DateTime lastUpdated = DateTime.Now;
    private System.Threading.Timer? refreshTimer;
    private readonly bool autoRefreshEnabled = true;
    private readonly int autoRefreshSeconds = 10;
    /// <summary>
    /// Seconds left until the next automatic reload. It drops by one on each timer tick and is
    /// reset after each load.
    /// </summary>
    private int nextRefreshIn = 10;

    protected override async Task OnInitializedAsync()
    {
        await LoadClusterStatus();
        // The timer starts only after the first load has finished, so the first countdown begins
        // from fresh data.
        StartAutoRefresh();
    }

    private async Task LoadClusterStatus()
    {
        try
        {
            isLoading = true;
            clusterStatus = await ClusterService.GetClusterStatusAsync();
            lastUpdated = DateTime.Now;
            // Resetting here means a manual refresh or action also restarts the full countdown.
            nextRefreshIn = autoRefreshSeconds;

            if (clusterStatus == null)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Warning,
                    Summary = "Warning",
                    Detail = "Failed to load cluster status. Please ensure Redis is connected.",
                    Duration = 5000
                });
            }
        }
        catch (Exception ex)
        {
            // On an exception, lastUpdated and nextRefreshIn are not updated, so the countdown
            // keeps running from where it was.
            Logger.LogError(ex, "Error loading cluster status");
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Error loading cluster status: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task RefreshStatus()
    {
        await LoadClusterStatus();
        // This notice follows the load unconditionally, so it appears alongside any warning or
        // error raised inside LoadClusterStatus.
        NotificationService.Notify(new NotificationMessage
        {
            Severity = NotificationSeverity.Info,
            Summary = "Refreshed",
            Detail = "Cluster status refreshed successfully.",
            Duration = 2000
        });
    }

    private async Task RequestFullSync()
    {
        try
        {
            // While this is true, timer ticks are skipped. This covers the two-second delay below
            // as well as the service call.
            isLoading = true;
            var success = await ClusterService.RequestFullSyncAsync();

            if (success)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Info,
                    Summary = "Sync Requested",
                    Detail = "Full synchronization requested. All instances will regenerate their configurations.",
                    Duration = 4000
                });
                // Wait a moment then refresh
                await Task.Delay(2000);
                // The nested load's finally clears isLoading before this method's own finally
                // runs.
                await LoadClusterStatus();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Failed",
                    Detail = "Failed to request full synchronization.",
                    Duration = 5000
                });
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error requesting full sync");
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Error requesting full sync: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task RegenerateConfigs()
    {
        try
        {
            isLoading = true;
            var success = await ClusterService.RegenerateConfigsAsync();

            if (success)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Info,
                    Summary = "Regenerated",
                    Detail = "Configuration regeneration completed on this instance.",
                    Duration = 4000
                });
                // The countdown stays paused during this delay because isLoading is still true.
                await Task.Delay(2000);
                await LoadClusterStatus();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Failed",
                    Detail = "Failed to regenerate configurations.",
                    Duration = 5000
                });
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error regenerating configs");
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Error regenerating configs: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isLoading = false;
        }
    }

    private void StartAutoRefresh()
    {
        // Timer callbacks run on thread-pool threads. InvokeAsync moves the field updates and
        // StateHasChanged onto the component's dispatcher.
        refreshTimer = new System.Threading.Timer(async _ =>
        {
            await InvokeAsync(async () =>
            {
                // A tick that arrives during a load or action is dropped without decrementing,
                // which pauses the countdown.
                if (isLoading)
                    return;
                nextRefreshIn--;
                // Starting from 10, ticks take the value down to 9 and onward, and the tenth tick
                // reaches 0 and reloads. LoadClusterStatus already resets the value, and the line
                // after it sets it again.
                if (nextRefreshIn <= 0)
                {
                    await LoadClusterStatus();
                    StateHasChanged();
                    nextRefreshIn = autoRefreshSeconds;
                }
                else
                {
                    StateHasChanged();
                }
            });
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// The value is truncated rather than rounded. For example, 90 seconds gives "1 min", 59.9
    /// seconds gives "59 sec", and 25 hours gives "1 days". A negative span falls into the seconds
    /// branch.
    /// </summary>
    private static string FormatTimeSpan(TimeSpan ts)
    {
        if (ts.TotalSeconds < 60)
            return $"{(int)ts.TotalSeconds} sec";
        if (ts.TotalMinutes < 60)
            return $"{(int)ts.TotalMinutes} min";
        if (ts.TotalHours < 24)
            return $"{(int)ts.TotalHours} hr";
        return $"{(int)ts.TotalDays} days";
    }

    public void Dispose()
    {
        // This stops further ticks. The null-conditional covers disposal before StartAutoRefresh
        // has run.
        refreshTimer?.Dispose();
    }
}
