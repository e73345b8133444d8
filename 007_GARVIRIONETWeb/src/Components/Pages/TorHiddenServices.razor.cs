/*
 * Blazor page code-behind that loads Tor status and the hidden-service list from the injected Tor
 * client service, and lets the user disable a service or regenerate its onion address. Both
 * actions ask for confirmation, set a busy flag while the service call runs, and report the result
 * as a toast. They reload the data only after success. Copying an address goes through the browser
 * clipboard API via JS interop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

/// <summary>
/// Tor Hidden Services management page
/// </summary>
public partial class TorHiddenServices : ComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private DialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ITorClientService TorService { get; set; } = null!;

    /// <summary>
    /// Stays null until a status call succeeds.
    /// </summary>
    private TorStatusDto? torStatus;
    private List<HiddenServiceDto> hiddenServices = new();
    private bool isLoading = true;
    private bool isActioning = false;

    protected override async Task OnInitializedAsync()
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Also set when an action triggers a reload, so the loading state shows again after each
        // successful change.
        isLoading = true;
        // The two calls run one after the other. If the second throws, torStatus is already
        // updated while hiddenServices keeps its previous contents.
        try
        {
            torStatus = await TorService.GetStatusAsync();
            hiddenServices = await TorService.GetHiddenServicesAsync();
        }
        catch (Exception ex)
        {
            // Any exception from either call ends up here and is shown for 5000 ms instead of
            // being rethrown.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Failed to load hidden services: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            // Runs on success and failure alike, so the page never stays stuck in the loading
            // state.
            isLoading = false;
        }
    }

    private async Task DisableHiddenServiceAsync(int proxyHostId)
    {
        var confirmed = await DialogService.Confirm(
            "This will disable the hidden service and remove the .onion address. The onion address cannot be recovered if you haven't backed up the keys.",
            "Disable Hidden Service",
            new ConfirmOptions { OkButtonText = "Disable", CancelButtonText = "Cancel" });

        // Confirm returns bool?, so a dismissed dialog (null) is handled the same as Cancel.
        if (confirmed != true) return;

        // Set only after confirmation. There is no catch, so a service exception propagates once
        // finally has cleared the flag.
        isActioning = true;
        try
        {
            var success = await TorService.DisableHiddenServiceAsync(proxyHostId);
            if (success)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = "Hidden service disabled",
                    Duration = 4000
                });
                // Reloading only on success keeps the list unchanged when the service reports
                // false.
                await RefreshAsync();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to disable hidden service",
                    Duration = 5000
                });
            }
        }
        finally
        {
            isActioning = false;
        }
    }

    private async Task RegenerateOnionAsync(int proxyHostId)
    {
        var confirmed = await DialogService.Confirm(
            "This will generate a new .onion address for this service. The old address will no longer work and cannot be recovered.",
            "Regenerate Onion Address",
            new ConfirmOptions { OkButtonText = "Regenerate", CancelButtonText = "Cancel" });

        if (confirmed != true) return;

        isActioning = true;
        try
        {
            var newAddress = await TorService.RegenerateOnionAddressAsync(proxyHostId);
            // A null result signals failure. The new address is not shown in the toast and only
            // appears through the following refresh.
            if (newAddress != null)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = $"New onion address generated",
                    Duration = 4000
                });
                await RefreshAsync();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to regenerate onion address",
                    Duration = 5000
                });
            }
        }
        finally
        {
            isActioning = false;
        }
    }

    private async Task CopyToClipboard(string text)
    {
        // Null or empty text returns early, so no JS call is made and no toast is shown.
        if (string.IsNullOrEmpty(text)) return;

        try
        {
            // The browser can reject writeText, for example without clipboard permission. The
            // catch below then drops the error, and the "Copied" toast is skipped.
            await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", text);
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Info,
                Summary = "Copied",
                Detail = "Onion address copied to clipboard",
                Duration = 2000
            });
        }
        catch
        {
            // Clipboard access failed, ignore silently
        }
    }
}
