using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

/// <summary>
/// Shows one certificate and saves the fields of UpdateCertificateDto. Empty PEM fields are sent
/// as null, which leaves the stored PEM unchanged.
/// </summary>
public partial class CertificateEdit
{
    [Parameter]
    public int Id { get; set; }

    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ICertificateClientService CertificateService { get; set; } = null!;

    private CertificateDto? certificate;
    private string name = "";
    private bool isAutoRenew;
    private string? certificatePem;
    private string? certificateKeyPem;
    private string? intermediatePem;
    private bool isLoading = true;
    private bool isSubmitting;
    private string? errorMessage;

    protected override async Task OnInitializedAsync()
    {
        // GetByIdAsync gives null on any failure, which shows the not-found alert.
        certificate = await CertificateService.GetByIdAsync(Id);
        if (certificate != null)
        {
            // Only the name and auto-renew are prefilled. The PEM fields start empty, so they are
            // sent as null unless re-entered.
            name = certificate.Name;
            isAutoRenew = certificate.IsAutoRenew;
        }
        // This is set even when the certificate is null, so the page leaves its loading state.
        isLoading = false;
    }

    private async Task HandleSubmit()
    {
        isSubmitting = true;
        errorMessage = null;

        // Whitespace-only PEM text also counts as empty and is sent as null.
        var success = await CertificateService.UpdateAsync(Id, new UpdateCertificateDto(
            name,
            isAutoRenew,
            string.IsNullOrWhiteSpace(certificatePem) ? null : certificatePem,
            string.IsNullOrWhiteSpace(certificateKeyPem) ? null : certificateKeyPem,
            string.IsNullOrWhiteSpace(intermediatePem) ? null : intermediatePem));

        // This is reset before the check, so it is false whether the save failed or succeeded.
        isSubmitting = false;
        if (!success)
        {
            errorMessage = "Failed to save the certificate";
            return;
        }

        NotificationService.Notify(new NotificationMessage
        {
            Severity = NotificationSeverity.Success,
            Summary = "Saved",
            Detail = $"Certificate '{name}' updated successfully",
            Duration = 3000
        });
        Navigation.NavigateTo("/certificates");
    }

    private void Cancel()
    {
        Navigation.NavigateTo("/certificates");
    }
}
