/*
 * Backs a Blazor page that loads one stream by its route Id, copies its fields into a local form
 * model, and saves edits back to it. OnInitializedAsync fills the model through the stream client
 * service. HandleSubmit checks the ports and host locally, sends an update DTO for the same Id,
 * then shows a toast and returns to the stream list. Both methods catch exceptions and report
 * failures through errorMessage, while isLoading and isSubmitting track each step.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;

namespace GARVIRIO.NET.Web.Components.Pages;

/// <summary>
/// Stream Edit Page
/// Form to edit an existing TCP/UDP stream with port forwarding configuration.
/// </summary>
[Authorize]
public partial class StreamEdit
{
    [Parameter]
    public int Id { get; set; }

    [Inject] private NotificationService NotificationService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IStreamClientService StreamService { get; set; } = default!;

    private bool isLoading = true;
    private bool isSubmitting;
    private string? errorMessage;

    /// <summary>
    /// Stays null when the service returns no stream or loading throws; HandleSubmit then returns
    /// at once.
    /// </summary>
    private StreamFormModel? model;

    private readonly List<ProtocolOption> protocolOptions = new()
    {
        new ProtocolOption("tcp", "TCP"),
        new ProtocolOption("udp", "UDP")
    };

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var stream = await StreamService.GetByIdAsync(Id);
            if (stream != null)
            {
                model = new StreamFormModel
                {
                    IncomingPort = stream.IncomingPort,
                    ForwardingHost = stream.ForwardingHost,
                    ForwardingPort = stream.ForwardingPort,
                    Protocol = stream.Protocol,
                    Enabled = stream.Enabled
                };
            }
        }
        catch (Exception ex)
        {
            errorMessage = $"Failed to load stream: {ex.Message}";
        }
        finally
        {
            // Sits in finally so the loading flag clears even when the fetch throws or finds
            // nothing.
            isLoading = false;
        }
    }

    private async Task HandleSubmit()
    {
        if (model == null) return;

        isSubmitting = true;
        // Clears an earlier message so a stale error does not remain after a retry.
        errorMessage = null;

        try
        {
            // Validate ports
            if (model.IncomingPort < 1 || model.IncomingPort > 65535)
            {
                // Ports outside 1–65535, such as 0 or 70000, stop here before the service is
                // called.
                errorMessage = "Incoming port must be between 1 and 65535";
                // Returning inside try still runs finally, so isSubmitting is reset.
                return;
            }

            if (string.IsNullOrWhiteSpace(model.ForwardingHost))
            {
                errorMessage = "Forwarding host is required";
                return;
            }

            if (model.ForwardingPort < 1 || model.ForwardingPort > 65535)
            {
                errorMessage = "Forwarding port must be between 1 and 65535";
                return;
            }

            var updateData = new UpdateStreamDto(
                IncomingPort: model.IncomingPort,
                ForwardingHost: model.ForwardingHost,
                ForwardingPort: model.ForwardingPort,
                Protocol: model.Protocol,
                Enabled: model.Enabled
            );

            // A false result is handled as an API failure that did not throw, separate from the
            // exception path below.
            if (!await StreamService.UpdateAsync(Id, updateData))
            {
                errorMessage = "Failed to update stream: the API returned an error. Check the API logs.";
                return;
            }

            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Saved",
                Detail = $"Stream on port {model.IncomingPort} updated successfully",
                Duration = 3000
            });

            // Reached only after a successful update; on any error the user stays on the form with
            // errorMessage set.
            Navigation.NavigateTo("/streams");
        }
        catch (Exception ex)
        {
            errorMessage = $"Failed to update stream: {ex.Message}";
        }
        finally
        {
            isSubmitting = false;
        }
    }

    private void Cancel()
    {
        Navigation.NavigateTo("/streams");
    }

    /// <summary>
    /// Mutable holder the form edits; changes reach the service only when HandleSubmit builds an
    /// UpdateStreamDto.
    /// </summary>
    private sealed class StreamFormModel
    {
        public int IncomingPort { get; set; }
        public string ForwardingHost { get; set; } = "";
        public int ForwardingPort { get; set; }
        public string Protocol { get; set; } = "tcp";
        public bool Enabled { get; set; } = true;
    }

    private sealed class ProtocolOption
    {
        public string Value { get; set; }
        public string Label { get; set; }

        public ProtocolOption(string value, string label)
        {
            Value = value;
            Label = label;
        }
    }
}
