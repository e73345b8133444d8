using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

/// <summary>
/// Creates a certificate: a provider request for the entered domains, or pasted PEMs for the
/// "custom" provider.
/// </summary>
public partial class CertificateCreate
{
    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ICertificateClientService CertificateService { get; set; } = null!;

    private readonly string[] providers = ["letsencrypt", "valravik", "custom"];
    private string name = "";
    private string provider = "letsencrypt";
    private string domainNamesText = "";
    private string acmeEmail = "";
    private bool isAutoRenew = true;
    private string? certificatePem;
    private string? certificateKeyPem;
    private string? intermediatePem;
    private bool isSubmitting;
    private string? errorMessage;

    private async Task HandleSubmit()
    {
        // Every path clears this in the finally block, including the early return on empty input.
        isSubmitting = true;
        errorMessage = null;

        try
        {
            // There is one domain per line. Blank lines and surrounding spaces are dropped, and
            // TrimEntries also strips a trailing \r from Windows line endings. For example,
            // "a.com\n\n b.com " gives [a.com, b.com].
            var domainNames = domainNamesText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (domainNames.Length == 0)
            {
                errorMessage = "At least one domain name is required";
                // Returning inside the try still runs the finally block, which resets
                // isSubmitting.
                return;
            }

            // PEM fields are sent only for the custom provider; a blank name falls back to the
            // first domain, as on the proxy host page.
            var isCustom = provider == "custom";
            var certificate = await CertificateService.CreateAsync(new CreateCertificateDto(
                string.IsNullOrWhiteSpace(name) ? $"Certificate for {domainNames[0]}" : name,
                provider,
                domainNames,
                acmeEmail,
                isAutoRenew,
                isCustom ? certificatePem : null,
                isCustom ? certificateKeyPem : null,
                isCustom ? intermediatePem : null));

            // If CreateAsync returns null, the message shows an empty name.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Created",
                Detail = $"Certificate '{certificate?.Name}' created successfully",
                Duration = 3000
            });
            Navigation.NavigateTo("/certificates");
        }
        catch (Exception ex)
        {
            errorMessage = $"Failed to create certificate: {ex.Message}";
        }
        finally
        {
            isSubmitting = false;
        }
    }

    private void Cancel()
    {
        Navigation.NavigateTo("/certificates");
    }
}
