/*
 * Backs a Blazor form that creates a 404 host from newline-separated domain names and an optional
 * certificate. On initialization it loads the certificates and turns them into dropdown options
 * whose value is the certificate id as a string. On submit that string is parsed back to an int
 * and sent with the parsed domain names to the dead-host service. On success it shows a
 * notification and navigates to the list, while isSubmitting and errorMessage carry the submit
 * state.
 */
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

public partial class DeadHostCreate
{
    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ICertificateClientService CertificateService { get; set; } = null!;
    [Inject] private IDeadHostClientService DeadHostService { get; set; } = null!;

    private readonly DeadHostFormModel model = new();
    private IEnumerable<CertificateDto>? certificates;
    private string domainNamesText = "";

    private List<CertificateOption> certificateOptions = new();

    private bool isSubmitting;
    private string? errorMessage;

    protected override async Task OnInitializedAsync()
    {
        // A null result falls back to an empty option list. Labels show at most two domains, so a
        // certificate "x" with domains a, b, c is labelled "x (a, b...)".
        certificates = await CertificateService.GetAllAsync();

        // Build certificate options
        certificateOptions = certificates?.Select(c => new CertificateOption(
            c.Id.ToString(),
            $"{c.Name} ({string.Join(", ", c.DomainNames.Take(2))}{(c.DomainNames.Count() > 2 ? "..." : "")})"
        )).ToList() ?? new List<CertificateOption>();
    }

    private async Task HandleSubmit()
    {
        isSubmitting = true;
        errorMessage = null;

        try
        {
            // Parse domain names from textarea
            var domainNames = domainNamesText
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();

            // TrimEntries also strips the carriage return of Windows line endings, so
            // "a.com\r\n\r\nb.com" yields two names and the blank line is dropped.
            if (domainNames.Length == 0)
            {
                errorMessage = "At least one domain name is required";
                return;
            }

            // An empty selection means no certificate; otherwise the value is the id string built
            // in OnInitializedAsync, which int.Parse reads back.
            var dto = new CreateDeadHostDto(
                domainNames,
                CertificateId: !string.IsNullOrEmpty(model.CertificateId) ? int.Parse(model.CertificateId) : null
            );

            await DeadHostService.CreateAsync(dto);

            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Created",
                Detail = "404 host created successfully",
                Duration = 3000
            });

            Navigation.NavigateTo("/dead-hosts");
        }
        catch (Exception ex)
        {
            // Failures from parsing or the service are shown on the page instead of propagating,
            // and no navigation happens.
            errorMessage = "Failed to create 404 host: " + ex.Message;
        }
        finally
        {
            // Runs on every path, including the early return when no domain is given.
            isSubmitting = false;
        }
    }

    private void Cancel()
    {
        Navigation.NavigateTo("/dead-hosts");
    }

    private sealed class DeadHostFormModel
    {
        public string? CertificateId { get; set; }
    }

    private sealed class CertificateOption
    {
        public string Value { get; set; }
        public string Label { get; set; }

        public CertificateOption(string value, string label)
        {
            Value = value;
            Label = label;
        }
    }
}
