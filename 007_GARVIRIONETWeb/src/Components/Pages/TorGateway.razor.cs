/*
 * Code-behind for an authorized page that shows Tor gateway status and its circuits, lets the user
 * switch gateway mode or start Tor, and copies ready-made proxy snippets. On first load it fetches
 * status and circuits through the Tor service, then opens a SignalR hub whose messages patch
 * circuits in the loaded list in place. The toggle and start actions wait briefly and reload
 * everything through the same refresh routine. The snippets take host and port from the last
 * loaded status and fall back to fixed defaults when it is absent.
 */
using Microsoft.AspNetCore.SignalR.Client;
using GARVIRIO.NET.Web.Components.Shared;
using Radzen;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using GARVIRIO.NET.Web.Services;

namespace GARVIRIO.NET.Web.Components.Pages;

/// <summary>
/// Tor Gateway management page.
/// Controls gateway mode and shows circuit SOCKS5 endpoints for global Tor routing.
/// </summary>
[Authorize]
public partial class TorGateway : IAsyncDisposable
{
    [Inject] private ITorClientService TorService { get; set; } = default!;
    [Inject] private DialogService DialogService { get; set; } = default!;
    [Inject] private NotificationService NotificationService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Read once while building the hub URL, under the "ApiBaseUrl" key.
    /// </summary>
    [Inject] private IConfiguration Configuration { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Null until the first load succeeds, and also when the service returns no status; snippet
    /// builders and gatewayEnabled fall back to defaults in that case.
    /// </summary>
    private TorGatewayStatusDto? gatewayStatus;
    /// <summary>
    /// Replaced as a whole on each refresh, while hub handlers change the entries of whichever list
    /// is current.
    /// </summary>
    private List<TorCircuitDto> circuits = new();
    private bool isLoading = true;
    /// <summary>
    /// Set while a toggle or start call is running, including its wait and refresh.
    /// </summary>
    private bool isActioning;
    /// <summary>
    /// Mirrors the gateway switch, and is set back to the opposite of the requested value when a
    /// toggle fails.
    /// </summary>
    private bool gatewayEnabled;
    private HubConnection? hubConnection;

    protected override async Task OnInitializedAsync()
    {
        // Loading runs first so the list already holds the circuits that hub messages refer to.
        await RefreshAsync();
        await InitializeSignalRAsync();
    }

    private async Task InitializeSignalRAsync()
    {
        // Any failure here is only written to the console, so the page keeps working without live
        // updates.
        try
        {
            // Get API base URL from configuration
            var apiBaseUrl = Configuration["ApiBaseUrl"] ?? "http://localhost:5000";

            hubConnection = new HubConnectionBuilder()
                .WithUrl($"{apiBaseUrl.TrimEnd('/')}/hubs/tor")
                .WithAutomaticReconnect()
                .Build();

            // The third (metrics) argument is received but not used.
            hubConnection.On<string, string, object>("ReceiveCircuitStatusChanged",
                async (circuitId, newStatus, metrics) =>
                {
                    // Messages for an id not in the current list are ignored.
                    var circuit = circuits.FirstOrDefault(c => c.Id == circuitId);
                    if (circuit != null)
                    {
                        circuit.Status = newStatus;
                        // Hub callbacks run outside the render context, so the re-render is sent
                        // through InvokeAsync.
                        await InvokeAsync(StateHasChanged);
                    }
                });

            // Overwrites latency and failure count with the values from the message rather than
            // adding to them.
            hubConnection.On<string, double, int>("ReceiveCircuitHealthUpdate",
                async (circuitId, latencyMs, failureCount) =>
                {
                    var circuit = circuits.FirstOrDefault(c => c.Id == circuitId);
                    if (circuit != null)
                    {
                        circuit.LastLatencyMs = latencyMs;
                        circuit.FailureCount = failureCount;
                        await InvokeAsync(StateHasChanged);
                    }
                });

            await hubConnection.StartAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"SignalR connection failed: {ex.Message}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Null when the page is disposed before the hub was built, or when building it failed.
        if (hubConnection != null)
        {
            await hubConnection.DisposeAsync();
        }
    }

    private async Task RefreshAsync()
    {
        // Resets to false in finally, even when a load fails.
        isLoading = true;
        try
        {
            // If this call throws, circuits keeps its earlier contents and only an error
            // notification is shown.
            gatewayStatus = await TorService.GetGatewayStatusAsync();
            circuits = await TorService.GetCircuitsAsync();
            // A null status reads as disabled.
            gatewayEnabled = gatewayStatus?.GatewayEnabled ?? false;
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Failed to load gateway status: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Expects enabled to be the value the switch is moving to, so a failure sets it back to
    /// !enabled.
    /// </summary>
    private async Task OnGatewayToggle(bool enabled)
    {
        isActioning = true;
        try
        {
            var result = await TorService.SetGatewayModeAsync(enabled);
            // A null result counts as a failure, just like an exception.
            if (result != null)
            {
                gatewayStatus = result;
                gatewayEnabled = result.GatewayEnabled;
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = enabled
                        ? "Gateway mode enabled. Tor service will restart to apply changes."
                        : "Gateway mode disabled.",
                    Duration = 4000
                });
                // Wait for Tor to restart then refresh
                await Task.Delay(2000);
                // Reloads status and circuits after the delay so the page shows the state that
                // applies after the change.
                await RefreshAsync();
            }
            else
            {
                // Revert the toggle
                gatewayEnabled = !enabled;
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to change gateway mode",
                    Duration = 5000
                });
            }
        }
        catch (Exception ex)
        {
            gatewayEnabled = !enabled;
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Error: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isActioning = false;
        }
    }

    /// <summary>
    /// There is no catch here: an exception from the service reaches the caller after isActioning
    /// is reset.
    /// </summary>
    private async Task StartTorAsync()
    {
        isActioning = true;
        try
        {
            if (await TorService.StartTorAsync())
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = "Tor service started",
                    Duration = 4000
                });
                // Uses the same 2000 ms wait before reloading as the gateway toggle.
                await Task.Delay(2000);
                await RefreshAsync();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to start Tor service",
                    Duration = 5000
                });
            }
        }
        finally
        {
            isActioning = false;
        }
    }

    private async Task ShowCircuitDetailsAsync(TorCircuitDto circuit)
    {
        // The dictionary key must match the parameter name the dialog component declares, or the
        // circuit is not passed in.
        await DialogService.OpenAsync<CircuitDetailDialog>("Circuit Details",
            new Dictionary<string, object> { { "Circuit", circuit } },
            new DialogOptions
            {
                Width = "550px",
                CloseDialogOnOverlayClick = true,
                ShowClose = true
            });
    }

    /// <summary>
    /// Only a JSException from the browser clipboard call is caught; the "Copied" notice is shown
    /// in either case.
    /// </summary>
    private async Task CopyToClipboard(string text)
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
        }
        catch (JSException)
        {
        }
        NotificationService.Notify(new NotificationMessage
        {
            Severity = NotificationSeverity.Info,
            Summary = "Copied",
            Detail = "Copied to clipboard",
            Duration = 2000
        });
    }

    private void CopyDockerComposeExample()
    {
        var hostname = gatewayStatus?.Hostname ?? "garvirio-net";
        // A lifted comparison is false when gatewayStatus is null, giving 9050; PrimaryPort 0 also
        // gives 9050, and 9150 stays 9150.
        var port = gatewayStatus?.PrimaryPort > 0 ? gatewayStatus.PrimaryPort : 9050;
        var example = $@"# Your service that needs Tor
myservice:
  image: myimage:latest
  environment:
    - HTTP_PROXY=socks5://{hostname}:{port}
    - HTTPS_PROXY=socks5://{hostname}:{port}
    - ALL_PROXY=socks5://{hostname}:{port}
  networks:
    - garvirio-net-network

networks:
  garvirio-net-network:
    external: true";
        // The returned task is not awaited, so this method ends before the copy finishes.
        CopyToClipboard(example);
    }

    private void CopyCurlExample()
    {
        var hostname = gatewayStatus?.Hostname ?? "garvirio-net";
        var port = gatewayStatus?.PrimaryPort > 0 ? gatewayStatus.PrimaryPort : 9050;
        // --socks5-hostname has the proxy resolve the target name instead of the local machine.
        var example = $"curl --socks5-hostname {hostname}:{port} https://check.torproject.org/api/ip";
        CopyToClipboard(example);
    }

    private void CopyPythonExample()
    {
        var hostname = gatewayStatus?.Hostname ?? "garvirio-net";
        var port = gatewayStatus?.PrimaryPort > 0 ? gatewayStatus.PrimaryPort : 9050;
        // Doubled braces in this interpolated verbatim string produce single literal braces in the
        // Python dict.
        var example = $@"import requests

proxies = {{
    'http': 'socks5h://{hostname}:{port}',
    'https': 'socks5h://{hostname}:{port}'
}}

response = requests.get('https://check.torproject.org/api/ip', proxies=proxies)
print(response.json())";
        CopyToClipboard(example);
    }

    private void CopyNodeExample()
    {
        var hostname = gatewayStatus?.Hostname ?? "garvirio-net";
        var port = gatewayStatus?.PrimaryPort > 0 ? gatewayStatus.PrimaryPort : 9050;
        // The doubled braces write literal braces for the JavaScript destructuring and the options
        // object.
        var example = $@"const {{ SocksProxyAgent }} = require('socks-proxy-agent');
const fetch = require('node-fetch');

const agent = new SocksProxyAgent('socks5h://{hostname}:{port}');

const response = await fetch('https://check.torproject.org/api/ip', {{ agent }});
const data = await response.json();
console.log(data);";
        CopyToClipboard(example);
    }

    /// <summary>
    /// Exact, case-sensitive match: "Degraded" maps to Warning, while "active" or any other unknown
    /// text maps to Light.
    /// </summary>
    private static BadgeStyle GetCircuitBadgeStyle(string status) => status switch
    {
        "Active" => BadgeStyle.Success,
        "Starting" => BadgeStyle.Warning,
        "Degraded" => BadgeStyle.Warning,
        "Failed" => BadgeStyle.Danger,
        _ => BadgeStyle.Light
    };
}
