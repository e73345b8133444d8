/*
 * Drives a sync history page for signed-in users. On initialization it loads up to 50 past sync
 * records, then the current sync operations, from the cluster client service. After that it starts
 * a timer that reloads only the current operations every five seconds. Load errors are logged, but
 * only a history failure produces a message for the page. Dispose stops the timer.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Radzen;
using System.Text.Json;
using GARVIRIO.NET.Web.Services;

namespace GARVIRIO.NET.Web.Components.Pages
{
    [Authorize]
    public partial class SyncHistory : IDisposable
    {
        [Inject] private ILogger<SyncHistory> Logger { get; set; } = default!;
        [Inject] private NotificationService NotificationService { get; set; } = default!;
        [Inject] private IClusterClientService ClusterService { get; set; } = default!;

        /// <summary>
        /// Rows are dynamic, so their properties are resolved at runtime by name.
        /// </summary>
        private List<dynamic>? syncHistory;
        private List<dynamic>? currentOperations;
        /// <summary>
        /// Starts true so the page shows a loading state before the first fetch completes.
        /// </summary>
        private bool isLoading = true;
        private string? errorMessage;
        private Timer? refreshTimer;

        protected override async Task OnInitializedAsync()
        {
            await LoadSyncHistory();
            await LoadCurrentOperations();
            // Started only after both initial loads, so the first poll comes five seconds later.
            StartAutoRefresh();
        }

        private async Task LoadSyncHistory()
        {
            try
            {
                isLoading = true;
                errorMessage = null;
                
                syncHistory = await ClusterService.GetSyncHistoryAsync(limit: 50);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error loading sync history");
                errorMessage = $"Error loading sync history: {ex.Message}";
            }
            finally
            {
                // Runs on success and failure alike, so the loading flag never stays set.
                isLoading = false;
            }
        }

        private async Task LoadCurrentOperations()
        {
            try
            {
                currentOperations = await ClusterService.GetCurrentSyncOperationsAsync();
            }
            catch (Exception ex)
            {
                // The previous list is kept and no error message is set, so a failed poll goes
                // unseen on the page.
                Logger.LogError(ex, "Error loading current operations");
            }
        }

        private async Task RefreshHistory()
        {
            await LoadSyncHistory();
            await LoadCurrentOperations();
        }

        private void StartAutoRefresh()
        {
            refreshTimer = new Timer(async _ =>
            {
                // The timer fires on a thread-pool thread; InvokeAsync moves the work onto the
                // component's dispatcher so StateHasChanged can run.
                await InvokeAsync(async () =>
                {
                    await LoadCurrentOperations();
                    StateHasChanged();
                });
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        private static BadgeStyle GetSyncTypeBadgeStyle(string syncType)
        {
            // For example "Incremental" gives Info; any unlisted value, null included, falls to
            // Light.
            return syncType switch
            {
                "Full" => BadgeStyle.Primary,
                "Incremental" => BadgeStyle.Info,
                "Manual" => BadgeStyle.Secondary,
                _ => BadgeStyle.Light
            };
        }

        private static BadgeStyle GetStatusBadgeStyle(string status)
        {
            return status switch
            {
                "Completed" => BadgeStyle.Success,
                "InProgress" => BadgeStyle.Info,
                "Failed" => BadgeStyle.Danger,
                "CompletedWithErrors" => BadgeStyle.Warning,
                _ => BadgeStyle.Secondary
            };
        }

        public void Dispose()
        {
            // The null check covers disposal before the timer was ever created.
            refreshTimer?.Dispose();
        }
    }
}
