/*
 * Dialog that fetches the Nginx configuration for one proxy host through the proxy host service
 * and holds the loading flag and response for its markup. Failed loads are turned into a response
 * that carries only an error message, so the view has something to show either way.
 */
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Shared;

public partial class NginxConfigViewerDialog : ComponentBase
{
    [Inject]
    private DialogService DialogService { get; set; } = null!;

    [Inject]
    private IProxyHostService ProxyHostService { get; set; } = null!;

    [Parameter]
    public int ProxyHostId { get; set; }

    private NginxConfigResponse? configResponse;
    /// <summary>
    /// Starts true so the first render, before the fetch finishes, already shows the loading state.
    /// </summary>
    private bool isLoading = true;

    protected override async Task OnInitializedAsync()
    {
        await LoadConfig();
    }

    private async Task LoadConfig()
    {
        isLoading = true;
        // Re-renders at once so a repeated load shows the loading state before the await.
        StateHasChanged();

        try
        {
            configResponse = await ProxyHostService.GetNginxConfigAsync(ProxyHostId);
        }
        catch (Exception ex)
        {
            // Wraps the error text in a response so the view shows the message rather than
            // nothing.
            configResponse = new NginxConfigResponse
            {
                Message = $"Failed to load: {ex.Message}"
            };
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    private void Close()
    {
        // Closes the open dialog without returning a result.
        DialogService.Close();
    }
}
