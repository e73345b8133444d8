/*
 * Shows an Nginx configuration taken from a parent-supplied response, with optional refresh and
 * copy-to-clipboard actions. The parent owns loading and refreshing: it passes the response and
 * loading flag in and handles OnRefresh, while this component only reads them. Copying goes
 * through the browser clipboard API over JS interop and reports the outcome with a Radzen
 * notification.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Shared;

public partial class NginxConfigDisplay : ComponentBase
{
    [Parameter]
    public NginxConfigResponse? ConfigResponse { get; set; }

    [Parameter]
    public bool IsLoading { get; set; }

    [Parameter]
    public bool ShowRefresh { get; set; }

    [Parameter]
    public EventCallback OnRefresh { get; set; }

    /// <summary>
    /// CSS length that caps the height of the shown content; defaults to 500px.
    /// </summary>
    [Parameter]
    public string ContentMaxHeight { get; set; } = "500px";

    [Inject]
    private NotificationService NotificationService { get; set; } = null!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    /// <summary>
    /// Does nothing when there is no text to copy, so an empty or missing response never triggers a
    /// notification.
    /// </summary>
    private async Task CopyToClipboard()
    {
        if (ConfigResponse == null || string.IsNullOrEmpty(ConfigResponse.Content))
        {
            return;
        }

        try
        {
            await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", ConfigResponse.Content);
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Info,
                Summary = "Copied",
                Detail = "Nginx configuration copied to clipboard",
                Duration = 2000
            });
        }
        catch
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Warning,
                Summary = "Copy Failed",
                Detail = "Clipboard API not available. Select and copy manually.",
                Duration = 3000
            });
        }
    }
}
