/*
 * Code-behind for a Blazor page that shows and controls a Tor client service: its status, editable
 * settings, circuit list and diagnostics. On initialization it loads all four through
 * ITorClientService, then opens a SignalR hub connection whose handlers patch the in-memory status
 * and circuit list and re-render through InvokeAsync. User actions (save settings, start, stop,
 * restart, create or close a circuit) call the service, report the outcome with Radzen
 * notifications, and on success re-fetch status and circuits. The hub connection lives as long as
 * the component and is disposed with it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using GARVIRIO.NET.Web.Components.Shared;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

public partial class TorSettings : IAsyncDisposable
{
    /// <summary>
    /// Supplies ApiBaseUrl, the base address the hub URL is built from in InitializeSignalRAsync.
    /// </summary>
    [Inject]
    private IConfiguration Configuration { get; set; } = default!;

    [Inject]
    private DialogService DialogService { get; set; } = default!;

    [Inject]
    private NotificationService NotificationService { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Source of every load and action on this page; the hub handlers never call it and only edit
    /// the fields it filled.
    /// </summary>
    [Inject]
    private ITorClientService TorService { get; set; } = default!;

    // SignalR DTOs
    private sealed record TorServiceStatusUpdateDto(
        bool Enabled,
        bool IsRunning,
        int ActiveCircuits,
        int HealthyCircuits,
        int HiddenServices,
        double AverageLatencyMs,
        TimeSpan Uptime);

    /// <summary>
    /// Metrics sent with ReceiveCircuitStatusChanged; the handler copies them onto the matching
    /// entry in circuits.
    /// </summary>
    private sealed record CircuitMetricsUpdateDto(
        int BootstrapProgress,
        double LastLatencyMs,
        int FailureCount,
        long TotalRequests,
        long TotalBytesTransferred,
        DateTime LastHealthCheck);

    /// <summary>
    /// Payload of ReceiveCircuitCreated, turned into a TorCircuitDto and appended to circuits.
    /// </summary>
    private sealed record TorCircuitCreatedDto(
        string Id,
        int SocksPort,
        int ControlPort,
        string Status,
        bool IsActive,
        DateTime? StartedAt);

    /// <summary>
    /// Stays null until a status load succeeds; the created and removed handlers update
    /// ActiveCircuits only when it is not null.
    /// </summary>
    private TorStatusDto? status;
    private TorSettingsDto? settings;
    /// <summary>
    /// Starts empty so it can be enumerated before any load; RefreshAllAsync and RefreshStatusAsync
    /// replace the whole list, so hub handlers always edit whichever list is current.
    /// </summary>
    private List<TorCircuitDto> circuits = new();
    private TorBondDiagnosticsDto? diagnostics;
    /// <summary>
    /// Starts true because the first render can happen while RefreshAllAsync is still awaiting the
    /// service.
    /// </summary>
    private bool isLoading = true;
    private bool isSaving;
    /// <summary>
    /// Shared by start, stop, restart and create; CloseCircuitAsync does not set it.
    /// </summary>
    private bool isActioning;
    private bool isLoadingDiagnostics;
    private HubConnection? hubConnection;

    protected override async Task OnInitializedAsync()
    {
        // Loading comes first, so circuits is already filled when the hub starts and its events
        // can find entries by Id.
        await RefreshAllAsync();
        await InitializeSignalRAsync();
    }

    private async Task InitializeSignalRAsync()
    {
        try
        {
            var baseUrl = Configuration["ApiBaseUrl"] ?? "http://localhost:5000";
            hubConnection = new HubConnectionBuilder()
                .WithUrl(new Uri(baseUrl.TrimEnd('/') + "/hubs/tor"))
                .WithAutomaticReconnect()
                .Build();

            // Handle service status updates
            hubConnection.On<TorServiceStatusUpdateDto>("ReceiveServiceStatusChanged", async (statusUpdate) =>
            {
                // Replaces the whole status object rather than editing it, so every field is taken
                // from the push.
                status = new TorStatusDto
                {
                    Enabled = statusUpdate.Enabled,
                    IsRunning = statusUpdate.IsRunning,
                    ActiveCircuits = statusUpdate.ActiveCircuits,
                    HealthyCircuits = statusUpdate.HealthyCircuits,
                    HiddenServices = statusUpdate.HiddenServices,
                    AverageLatencyMs = statusUpdate.AverageLatencyMs,
                    Uptime = statusUpdate.Uptime
                };

                // Hub callbacks do not run on the renderer's synchronization context, so the
                // re-render is marshalled through InvokeAsync.
                await InvokeAsync(StateHasChanged);
            });

            // Handle circuit status changes
            hubConnection.On<string, string, CircuitMetricsUpdateDto>("ReceiveCircuitStatusChanged", async (circuitId, newStatus, metrics) =>
            {
                // An Id not in the list is ignored: no entry is added and no re-render happens.
                var circuit = circuits.FirstOrDefault(c => c.Id == circuitId);
                if (circuit != null)
                {
                    circuit.Status = newStatus;
                    circuit.BootstrapProgress = metrics.BootstrapProgress;
                    circuit.LastLatencyMs = metrics.LastLatencyMs;
                    circuit.FailureCount = metrics.FailureCount;
                    circuit.TotalRequests = metrics.TotalRequests;
                    circuit.LastHealthCheck = metrics.LastHealthCheck;

                    await InvokeAsync(StateHasChanged);
                }
            });

            // Handle circuit health updates
            hubConnection.On<string, double, int>("ReceiveCircuitHealthUpdate", async (circuitId, latencyMs, failureCount) =>
            {
                var circuit = circuits.FirstOrDefault(c => c.Id == circuitId);
                if (circuit != null)
                {
                    circuit.LastLatencyMs = latencyMs;
                    circuit.FailureCount = failureCount;
                    // The hub sends no timestamp for this event, so the client's own UTC clock
                    // marks the check.
                    circuit.LastHealthCheck = DateTime.UtcNow;

                    await InvokeAsync(StateHasChanged);
                }
            });

            // Handle new circuit created
            hubConnection.On<TorCircuitCreatedDto>("ReceiveCircuitCreated", async (newCircuit) =>
            {
                var circuit = new TorCircuitDto
                {
                    Id = newCircuit.Id,
                    SocksPort = newCircuit.SocksPort,
                    ControlPort = newCircuit.ControlPort,
                    Status = newCircuit.Status,
                    IsActive = newCircuit.IsActive,
                    StartedAt = newCircuit.StartedAt
                };

                // Appended without looking for an existing entry with the same Id; ActiveCircuits
                // then mirrors the list length, e.g. three entries give 3.
                circuits.Add(circuit);
                if (status != null) status.ActiveCircuits = circuits.Count;

                await InvokeAsync(StateHasChanged);
            });

            // Handle circuit removed
            hubConnection.On<string>("ReceiveCircuitRemoved", async (circuitId) =>
            {
                // RemoveAll drops every entry with that Id; an unknown Id removes nothing but the
                // page still re-renders.
                circuits.RemoveAll(c => c.Id == circuitId);
                if (status != null) status.ActiveCircuits = circuits.Count;

                await InvokeAsync(StateHasChanged);
            });

            // Any failure building or starting the connection is only written to the console, so
            // the page keeps working on the data loaded through the service.
            await hubConnection.StartAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"SignalR connection failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Disposing the connection stops it, so no handler runs against a disposed component.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (hubConnection != null)
        {
            await hubConnection.DisposeAsync();
        }
    }

    private async Task RefreshAllAsync()
    {
        isLoading = true;
        try
        {
            // The four loads run one after another; the first exception skips the rest, leaving
            // those fields at their earlier values, which is null on the first load.
            status = await TorService.GetStatusAsync();
            settings = await TorService.GetSettingsAsync();
            circuits = await TorService.GetCircuitsAsync();
            diagnostics = await TorService.GetDiagnosticsAsync();
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Failed to load Tor status: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            // No StateHasChanged here; in the shown code this runs only from OnInitializedAsync,
            // after which Blazor renders by itself.
            isLoading = false;
        }
    }

    private async Task RefreshDiagnosticsAsync()
    {
        isLoadingDiagnostics = true;
        try
        {
            diagnostics = await TorService.GetDiagnosticsAsync();
            // Re-renders with the new diagnostics as soon as they arrive.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Failed to refresh diagnostics: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isLoadingDiagnostics = false;
        }
    }

    private async Task ShowCircuitDetailsAsync(TorCircuitDto circuit)
    {
        // The dictionary key "Circuit" is matched to a parameter of the same name on
        // CircuitDetailDialog, so the key must stay in step with that component.
        await DialogService.OpenAsync<CircuitDetailDialog>("Circuit Details",
            new Dictionary<string, object>
            {
                { "Circuit", circuit }
            },
            new DialogOptions
            {
                Width = "550px",
                CloseDialogOnOverlayClick = true,
                ShowClose = true
            });
    }

    /// <summary>
    /// Used after successful actions; errors are swallowed so a failed refresh does not hide the
    /// success notice already shown.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        try
        {
            status = await TorService.GetStatusAsync();
            circuits = await TorService.GetCircuitsAsync();
            StateHasChanged();
        }
        catch
        {
            // Ignore refresh errors
        }
    }

    private async Task HandleSubmit()
    {
        // Settings is null when loading failed, so there is nothing to send.
        if (settings == null) return;

        isSaving = true;
        try
        {
            // Builds the update from the current settings object, copying only the fields listed
            // here.
            var updateDto = new TorSettingsUpdateDto
            {
                Enabled = settings.Enabled,
                DefaultCircuitCount = settings.DefaultCircuitCount,
                BootstrapTimeoutSeconds = settings.BootstrapTimeoutSeconds,
                HealthCheckIntervalSeconds = settings.HealthCheckIntervalSeconds,
                MaxLatencyMs = settings.MaxLatencyMs,
                MaxFailures = settings.MaxFailures,
                AutoRestartOnFailure = settings.AutoRestartOnFailure,
                VerboseLogging = settings.VerboseLogging
            };

            var result = await TorService.UpdateSettingsAsync(updateDto);
            if (result != null)
            {
                // The server's response replaces the local copy, so the page shows what was
                // actually stored.
                settings = result;
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Saved",
                    Detail = "Tor settings saved successfully",
                    Duration = 4000
                });
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to save settings",
                    Duration = 5000
                });
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Error saving settings: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isSaving = false;
        }
    }

    /// <summary>
    /// There is no catch here, so an exception from the service reaches the caller once finally has
    /// cleared isActioning; stop, restart and create behave the same.
    /// </summary>
    private async Task StartTorAsync()
    {
        isActioning = true;
        try
        {
            var result = await TorService.StartTorAsync();
            if (result)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = "Tor service started",
                    Duration = 4000
                });
                // Status and circuits are re-fetched only after a successful start; on failure the
                // page keeps its last data.
                await RefreshStatusAsync();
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

    private async Task StopTorAsync()
    {
        var confirmed = await DialogService.Confirm(
            "Are you sure you want to stop the Tor service?",
            "Stop Tor",
            new ConfirmOptions { OkButtonText = "Stop", CancelButtonText = "Cancel" });

        // Confirm yields a nullable bool, null when the dialog is dismissed, so only an explicit
        // true goes on.
        if (confirmed != true) return;

        isActioning = true;
        try
        {
            var result = await TorService.StopTorAsync();
            if (result)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = "Tor service stopped",
                    Duration = 4000
                });
                await RefreshStatusAsync();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to stop Tor service",
                    Duration = 5000
                });
            }
        }
        finally
        {
            isActioning = false;
        }
    }

    private async Task RestartTorAsync()
    {
        isActioning = true;
        try
        {
            var result = await TorService.RestartTorAsync();
            if (result)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = "Tor service restarted",
                    Duration = 4000
                });
                await RefreshStatusAsync();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to restart Tor service",
                    Duration = 5000
                });
            }
        }
        finally
        {
            isActioning = false;
        }
    }

    private async Task CreateCircuitAsync()
    {
        isActioning = true;
        try
        {
            // A null result counts as failure, and the message points to the circuit limit as the
            // likely cause.
            var result = await TorService.CreateCircuitAsync();
            if (result != null)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = "New circuit created",
                    Duration = 4000
                });
                await RefreshStatusAsync();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to create circuit. Maximum circuit count may have been reached.",
                    Duration = 5000
                });
            }
        }
        finally
        {
            isActioning = false;
        }
    }

    /// <summary>
    /// Confirms first; unlike the other actions it leaves isActioning untouched and swallows
    /// exceptions with no notification.
    /// </summary>
    private async Task CloseCircuitAsync(string circuitId)
    {
        var confirmed = await DialogService.Confirm(
            "Are you sure you want to close this circuit?",
            "Close Circuit",
            new ConfirmOptions { OkButtonText = "Close", CancelButtonText = "Cancel" });

        if (confirmed != true) return;

        try
        {
            var result = await TorService.CloseCircuitAsync(circuitId);
            if (result)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = "Circuit closed",
                    Duration = 4000
                });
                await RefreshStatusAsync();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to close circuit",
                    Duration = 5000
                });
            }
        }
        catch
        {
            // Ignore errors on close
        }
    }

    /// <summary>
    /// Shows the two largest units: 1 day 2 hours 30 minutes gives "1d 2h", 90 minutes gives "1h
    /// 30m", 5 minutes gives "5m", and anything under a minute gives "--".
    /// </summary>
    private static string FormatUptime(TimeSpan uptime)
    {
        if (uptime.TotalDays >= 1)
            return $"{(int)uptime.TotalDays}d {uptime.Hours}h";
        if (uptime.TotalHours >= 1)
            return $"{(int)uptime.TotalHours}h {uptime.Minutes}m";
        if (uptime.TotalMinutes >= 1)
            return $"{(int)uptime.TotalMinutes}m";
        return "--";
    }

    /// <summary>
    /// Matching is exact and case-sensitive; Starting and Degraded share the warning style, and any
    /// other string, including an unknown status, falls back to Light.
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
