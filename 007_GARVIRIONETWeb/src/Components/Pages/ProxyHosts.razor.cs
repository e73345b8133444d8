/*
 * Blazor page code-behind that lists proxy hosts in a Radzen data grid for signed-in users. On
 * startup it loads every host through the proxy host service and then works out whether the user
 * is viewer-only. After the first render it restores the page size from browser localStorage and
 * jumps to the page given in the query string. Editing passes the current page on as returnPage so
 * the list can be reopened where it was left. Delete and regenerate-all each go through a confirm
 * dialog, call the service, show a notification and reload the list only on success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;
using Radzen.Blazor;
using System.Linq.Expressions;
using System.Security.Claims;

namespace GARVIRIO.NET.Web.Components.Pages
{
    [Authorize]
    public partial class ProxyHosts : ComponentBase
    {
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private NotificationService NotificationService { get; set; } = null!;
        [Inject] private DialogService DialogService { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private IProxyHostService ProxyHostService { get; set; } = null!;
        [Inject] private ICertificateClientService CertificateService { get; set; } = null!;

        /// <summary>
        /// Bound from the "page" query value. It stays 0 when the value is absent, and only values
        /// above 0 move the grid in OnAfterRenderAsync.
        /// </summary>
        [SupplyParameterFromQuery(Name = "page")]
        public int InitialPage { get; set; }

        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        /// <summary>
        /// Set by the component reference only after rendering, so it is still null during
        /// OnInitializedAsync. That is why the page restore waits for the first render.
        /// </summary>
        private RadzenDataGrid<ProxyHostDto>? grid;
        private IEnumerable<ProxyHostDto>? proxyHosts;
        private bool isLoading = true;
        private bool isViewer;
        private bool isRegeneratingAll;

        /// <summary>
        /// Starts at 10 and is replaced only by a stored value of 10, 25, 50 or 100.
        /// </summary>
        private int pageSize = 10;
        private const string PageSizeStorageKey = "proxy-hosts-page-size";

        /// <summary>
        /// Hosts load before the role check. isLoading starts true, so the loading state holds
        /// until GetAllAsync returns.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadProxyHosts();
            await CheckViewerRole();
        }

        /// <summary>
        /// localStorage is reached through JS interop, so the restore runs only once, after the
        /// first render.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Restore saved page size
                var saved = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", PageSizeStorageKey);
                // A stored "25" gives pageSize 25, while "30", a non-number or a missing key
                // leaves it at 10. StateHasChanged is needed because this code runs after
                // rendering and would not otherwise show the new size.
                if (int.TryParse(saved, out var savedSize) && savedSize is 10 or 25 or 50 or 100)
                {
                    pageSize = savedSize;
                    StateHasChanged();
                }

                // Restore page from URL query param
                if (InitialPage > 0 && grid != null)
                {
                    // The grid must exist here. The number round-trips from the returnPage that
                    // EditHost builds from grid.CurrentPage.
                    await grid.GoToPage(InitialPage);
                }
            }
        }

        private async Task OnPageSizeChanged()
        {
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", PageSizeStorageKey, pageSize.ToString());
        }

        private async Task CheckViewerRole()
        {
            if (AuthenticationStateTask != null)
            {
                var authState = await AuthenticationStateTask;
                var user = authState.User;
                // A user with both "viewer" and "user" roles is not a viewer. Without a cascaded
                // authentication state, isViewer stays false.
                isViewer = user.IsInRole("viewer") && !user.IsInRole("admin") && !user.IsInRole("user");
            }
        }

        private async Task LoadProxyHosts()
        {
            isLoading = true;
            proxyHosts = await ProxyHostService.GetAllAsync();
            isLoading = false;
        }

        private void CreateNewHost()
        {
            Navigation.NavigateTo("/proxy-hosts/create");
        }

        private void EditHost(int id)
        {
            // Falls back to page 0 when the grid reference is not set yet.
            var currentPage = grid?.CurrentPage ?? 0;
            Navigation.NavigateTo($"/proxy-hosts/edit/{id}?returnPage={currentPage}");
        }

        private void OpenDomain(string domain, bool hasSsl)
        {
            var protocol = hasSsl ? "https" : "http";
            // forceLoad makes the browser do a full navigation to the host's own address instead
            // of routing inside the app.
            Navigation.NavigateTo($"{protocol}://{domain}", forceLoad: true);
        }

        private async Task ConfirmDelete(ProxyHostDto host)
        {
            // For five domains, the first three are joined and " (+2 more)" is appended.
            var domainList = string.Join(", ", host.DomainNames.Take(3));
            if (host.DomainNames.Count() > 3)
                domainList += $" (+{host.DomainNames.Count() - 3} more)";

            var result = await DialogService.Confirm(
                $"Are you sure you want to delete the proxy host for:\n\n{domainList}?" +
                (host.CertificateId.HasValue ? $"\n\nThis host uses SSL certificate: {host.CertificateName}" : ""),
                "Delete Proxy Host",
                new ConfirmOptions { OkButtonText = "Delete", CancelButtonText = "Cancel", CloseDialogOnEsc = true });

            // Confirm returns a nullable bool. Closing with Esc gives no true value and counts as
            // cancel.
            if (result == true)
            {
                await DeleteHost(host);
            }
        }

        private async Task DeleteHost(ProxyHostDto host)
        {
            try
            {
                // A false result and a thrown exception produce different error notifications. The
                // list reloads only when the delete returns true.
                var deleted = await ProxyHostService.DeleteAsync(host.Id);
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = deleted ? NotificationSeverity.Success : NotificationSeverity.Error,
                    Summary = deleted ? "Deleted" : "Error",
                    Detail = deleted ? "Proxy host deleted successfully" : "Failed to delete: the API returned an error",
                    Duration = 3000
                });
                if (deleted) await LoadProxyHosts();
            }
            catch (Exception ex)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = $"Failed to delete: {ex.Message}",
                    Duration = 5000
                });
            }
        }

        private async Task ConfirmRegenerateAll()
        {
            var result = await DialogService.Confirm(
                "This will regenerate nginx configurations for ALL proxy hosts, test the configuration, and reload nginx.\n\n" +
                "Any hosts with configuration errors will be automatically disabled.\n\nContinue?",
                "Regenerate All Configurations",
                new ConfirmOptions { OkButtonText = "Regenerate All", CancelButtonText = "Cancel", CloseDialogOnEsc = true });

            if (result == true)
            {
                await RegenerateAllConfigs();
            }
        }

        private async Task RegenerateAllConfigs()
        {
            // StateHasChanged shows the busy flag before the long-running await starts.
            isRegeneratingAll = true;
            StateHasChanged();

            try
            {
                var (success, message) = await ProxyHostService.RegenerateAllConfigsAsync();
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = success ? NotificationSeverity.Success : NotificationSeverity.Error,
                    Summary = success ? "Regenerated" : "Error",
                    Detail = message,
                    Duration = success ? 4000 : 6000
                });

                // On failure the service's message is still shown, but the current list is kept.
                if (success)
                {
                    await LoadProxyHosts();
                }
            }
            catch (Exception ex)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = $"Failed to regenerate: {ex.Message}",
                    Duration = 5000
                });
            }
            finally
            {
                // Running in finally clears the busy flag whether regeneration succeeds, fails or
                // throws.
                isRegeneratingAll = false;
                StateHasChanged();
            }
        }
    }
}
