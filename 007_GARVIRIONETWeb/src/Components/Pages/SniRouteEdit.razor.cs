/*
 * Backs a Blazor page that edits one SNI route, identified by the Id route parameter. On
 * initialization it fetches that route and every certificate, copying the route into a mutable
 * form model. On submit it validates the model, builds an update DTO, sends it, and on success
 * shows a notification and returns to the route list. The isLoading and isSubmitting flags wrap
 * these async calls, and errorMessage carries any failure back to the markup.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

[Authorize]
[Route("/sni-routes/edit/{id:int}")]
public partial class SniRouteEdit
{
    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ICertificateClientService CertificateService { get; set; } = null!;
    [Inject] private IHaProxyClientService HaProxyService { get; set; } = null!;

    [Parameter] public int Id { get; set; }

    /// <summary>
    /// Stays null if the lookup finds no route, and HandleSubmit then does nothing.
    /// </summary>
    private RouteFormModel? model;
    private bool isLoading = true;
    private bool isSubmitting;
    private string? errorMessage;
    private IEnumerable<CertificateDto>? certificates;

    /// <summary>
    /// Each Value is the string stored in BackendProtocol; each Label is display text.
    /// </summary>
    private readonly List<OptionItem> protocolOptions = new()
    {
        new("tcp", "TCP (Raw)"),
        new("tls-passthrough", "TLS Passthrough"),
        new("ssh", "SSH over TLS")
    };

    /// <summary>
    /// Each Value is the string stored in HealthCheckType.
    /// </summary>
    private readonly List<OptionItem> healthCheckOptions = new()
    {
        new("tcp", "TCP Connect"),
        new("ssl-hello", "SSL Hello")
    };

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // If this call throws, the certificate load below is skipped, and errorMessage is set
            // instead. The finally block still clears isLoading, so the page leaves its loading
            // state on success and on failure.
            var route = await HaProxyService.GetRouteByIdAsync(Id);
            if (route != null)
            {
                model = new RouteFormModel
                {
                    ListenPort = route.ListenPort,
                    SniHostname = route.SniHostname,
                    BackendHost = route.BackendHost,
                    BackendPort = route.BackendPort,
                    BackendProtocol = route.BackendProtocol,
                    TerminateTls = route.TerminateTls,
                    CertificateId = route.CertificateId,
                    IsDefault = route.IsDefault,
                    MaxConnections = route.MaxConnections,
                    ConnectTimeoutSeconds = route.ConnectTimeoutSeconds,
                    TimeoutSeconds = route.TimeoutSeconds,
                    HealthCheckIntervalSeconds = route.HealthCheckIntervalSeconds,
                    HealthCheckType = route.HealthCheckType,
                    Label = route.Label,
                    Enabled = route.Enabled
                };
            }

            // The certificates load even when the route is not found.
            certificates = await CertificateService.GetAllAsync();
        }
        catch (Exception ex)
        {
            errorMessage = $"Failed to load route: {ex.Message}";
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task HandleSubmit()
    {
        if (model == null) return;

        isSubmitting = true;
        // Clears any message left from an earlier attempt so a new failure is not mixed with an
        // old one.
        errorMessage = null;

        try
        {
            // The checks run in order, and the first failure sets its message and returns. The
            // finally block still resets isSubmitting. A hostname made only of spaces fails here,
            // because IsNullOrWhiteSpace rejects it before any trimming.
            if (model.ListenPort < 1 || model.ListenPort > 65535)
            {
                errorMessage = "Listen port must be between 1 and 65535";
                return;
            }

            if (string.IsNullOrWhiteSpace(model.SniHostname))
            {
                errorMessage = "SNI hostname is required";
                return;
            }

            if (string.IsNullOrWhiteSpace(model.BackendHost))
            {
                errorMessage = "Backend host is required";
                return;
            }

            if (model.BackendPort < 1 || model.BackendPort > 65535)
            {
                errorMessage = "Backend port must be between 1 and 65535";
                return;
            }

            // A certificate is sent only when TLS is terminated. For example, TerminateTls false
            // with CertificateId 5 sends null. A blank Label also becomes null, and other text
            // fields are trimmed.
            var dto = new UpdateSniRouteDto(
                ListenPort: model.ListenPort,
                SniHostname: model.SniHostname.Trim(),
                BackendHost: model.BackendHost.Trim(),
                BackendPort: model.BackendPort,
                BackendProtocol: model.BackendProtocol,
                TerminateTls: model.TerminateTls,
                CertificateId: model.TerminateTls ? model.CertificateId : null,
                IsDefault: model.IsDefault,
                MaxConnections: model.MaxConnections,
                ConnectTimeoutSeconds: model.ConnectTimeoutSeconds,
                TimeoutSeconds: model.TimeoutSeconds,
                HealthCheckIntervalSeconds: model.HealthCheckIntervalSeconds,
                HealthCheckType: model.HealthCheckType,
                Label: string.IsNullOrWhiteSpace(model.Label) ? null : model.Label.Trim(),
                Enabled: model.Enabled
            );

            // A false result keeps the user on the page with the form intact so they can retry.
            if (!await HaProxyService.UpdateRouteAsync(Id, dto))
            {
                errorMessage = "Failed to update route: the API returned an error. Check the API logs.";
                return;
            }

            // The success notification shows for 3000 ms, and only then does the page navigate
            // away.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Saved",
                Detail = $"Route '{model.SniHostname}' updated successfully",
                Duration = 3000
            });

            Navigation.NavigateTo("/sni-routes");
        }
        catch (Exception ex)
        {
            errorMessage = $"Failed to update route: {ex.Message}";
        }
        finally
        {
            isSubmitting = false;
        }
    }

    /// <summary>
    /// Leaves without saving; any edits to the model are discarded.
    /// </summary>
    private void Cancel()
    {
        Navigation.NavigateTo("/sni-routes");
    }

    /// <summary>
    /// A mutable copy of the route that the form binds to, filled only from the fetched route.
    /// Nullable ints are optional limits that pass into the DTO unchanged.
    /// </summary>
    private sealed class RouteFormModel
    {
        public int ListenPort { get; set; }
        public string SniHostname { get; set; } = "";
        public string BackendHost { get; set; } = "";
        public int BackendPort { get; set; }
        public string BackendProtocol { get; set; } = "tcp";
        public bool TerminateTls { get; set; }
        public int? CertificateId { get; set; }
        public bool IsDefault { get; set; }
        public int? MaxConnections { get; set; }
        public int? ConnectTimeoutSeconds { get; set; }
        public int? TimeoutSeconds { get; set; }
        public int? HealthCheckIntervalSeconds { get; set; }
        public string HealthCheckType { get; set; } = "tcp";
        public string? Label { get; set; }
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// A value and label pair used as dropdown data.
    /// </summary>
    private sealed class OptionItem
    {
        public string Value { get; set; }
        public string Label { get; set; }
        public OptionItem(string value, string label) { Value = value; Label = label; }
    }
}
