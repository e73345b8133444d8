/*
 * Creates a stream from an incoming port, a forwarding host and port, and a protocol. HandleSubmit
 * checks the form model, builds a CreateStreamDto, sends it through the injected stream service,
 * shows a success notification and navigates to /streams. Failed checks and thrown exceptions set
 * errorMessage and stay on the page.
 */
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Web.Services;
using GARVIRIO.NET.Shared.DTOs;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

public partial class StreamCreate : ComponentBase
{
    private readonly StreamFormModel model = new();
    /// <summary>
    /// Value is the string stored in model.Protocol; Label is the display text.
    /// </summary>
    private readonly List<ProtocolOption> protocolOptions = new()
    {
        new("tcp", "TCP"),
        new("udp", "UDP")
    };
    /// <summary>
    /// Stays true for the whole of HandleSubmit and is cleared in the finally block.
    /// </summary>
    private bool isSubmitting;
    private string? errorMessage;

    [Inject]
    private NotificationService NotificationService { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IStreamClientService StreamService { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Repeats the property's own "tcp" default.
        model.Protocol = "tcp";
    }

    private async Task HandleSubmit()
    {
        isSubmitting = true;
        errorMessage = null;

        try
        {
            // Valid ports are 1–65535, so the int default of 0 fails here; for example, an
            // incoming port of 70000 sets the message and returns before any call.
            if (model.IncomingPort < 1 || model.IncomingPort > 65535)
            {
                errorMessage = "Incoming port must be between 1 and 65535";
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

            var dto = new CreateStreamDto(
                model.IncomingPort,
                model.ForwardingHost,
                model.ForwardingPort,
                model.Protocol);

            // If this throws, the notification and navigation are skipped and the exception
            // message is shown instead.
            await StreamService.CreateAsync(dto);
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Created",
                Detail = $"Stream on port {model.IncomingPort} created successfully",
                Duration = 3000
            });
            Navigation.NavigateTo("/streams");
        }
        catch (Exception ex)
        {
            errorMessage = $"Failed to create stream: {ex.Message}";
        }
        finally
        {
            // Runs on the early validation returns as well.
            isSubmitting = false;
        }
    }

    private void Cancel()
    {
        Navigation.NavigateTo("/streams");
    }

    private sealed class StreamFormModel
    {
        /// <summary>
        /// Starts at 0, which the range checks reject until a port is entered.
        /// </summary>
        public int IncomingPort { get; set; }
        public string ForwardingHost { get; set; } = "";
        public int ForwardingPort { get; set; }
        public string Protocol { get; set; } = "tcp";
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
