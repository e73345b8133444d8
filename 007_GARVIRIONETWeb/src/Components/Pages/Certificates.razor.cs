/*
 * Code-behind for the certificates list page. On init it loads all certificates through the
 * certificate client service, then decides whether the signed-in user is view-only. The renew and
 * delete handlers call the same service, report the outcome as toast notifications, and reload the
 * list on success so the grid shows fresh data. Create and edit only navigate to other routes. The
 * renewingIds set is shared with the render code, which disables a row's renew button while its id
 * is in the set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using GARVIRIO.NET.Shared.DTOs;
using Radzen;
using Radzen.Blazor;
using System.Security.Claims;
using GARVIRIO.NET.Web.Services;

namespace GARVIRIO.NET.Web.Components.Pages
{
    [Authorize]
    [Route("/certificates")]
    public partial class Certificates : ComponentBase
    {
        [Inject] private NotificationService NotificationService { get; set; } = default!;
        [Inject] private DialogService DialogService { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private ICertificateClientService CertificateService { get; set; } = default!;

        private IEnumerable<CertificateDto>? certificates;
        private bool isLoading = true;
        private bool isViewer;
        /// <summary>
        /// Ids of certificates whose renewal call is in flight. ActionsTemplate reads this set to
        /// disable that row's renew button.
        /// </summary>
        private readonly HashSet<int> renewingIds = new();

        protected override async Task OnInitializedAsync()
        {
            // isViewer keeps its default of false until the role check that follows has finished.
            await LoadCertificates();
            await CheckViewerRole();
        }

        private async Task CheckViewerRole()
        {
            // When no authentication state is cascaded, the property is null and isViewer stays
            // false.
            if (AuthenticationStateTask != null)
            {
                var authState = await AuthenticationStateTask;
                var user = authState.User;
                // Only a pure viewer is restricted. For example, roles {viewer, user} give false,
                // so editing stays enabled.
                isViewer = user.IsInRole("viewer") && !user.IsInRole("admin") && !user.IsInRole("user");
            }
        }

        private async Task LoadCertificates()
        {
            isLoading = true;
            // certificates is replaced with whatever GetAllAsync returns. A null result renders
            // the empty state rather than the grid.
            certificates = await CertificateService.GetAllAsync();
            isLoading = false;
        }

        private void CreateNewCertificate()
        {
            Navigation.NavigateTo("/certificates/create");
        }

        private void EditCertificate(int id)
        {
            Navigation.NavigateTo($"/certificates/edit/{id}");
        }

        private async Task RenewCertificate(CertificateDto cert)
        {
            renewingIds.Add(cert.Id);
            // Re-renders before the awaited call so the renew button is disabled straight away,
            // which blocks a second click on the same row.
            StateHasChanged();

            try
            {
                // RenewAsync answers null when the API refused or could not be reached.
                if (await CertificateService.RenewAsync(cert.Id) == null)
                {
                    // Throwing sends the null-result case into the same catch as real exceptions,
                    // so both show "Renewal Failed" with a message.
                    throw new InvalidOperationException($"Certificate '{cert.Name}' was not renewed");
                }

                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Renewed",
                    Detail = $"Certificate '{cert.Name}' renewed successfully",
                    Duration = 3000
                });
                // Reloads so the new expiry date and day count appear in the grid.
                await LoadCertificates();
            }
            catch (Exception ex)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Renewal Failed",
                    Detail = ex.Message,
                    Duration = 5000
                });
            }
            finally
            {
                // Runs on success and on failure, after any reload. The event callback's re-render
                // after the handler completes is what re-enables the button.
                renewingIds.Remove(cert.Id);
            }
        }

        private async Task ConfirmDelete(CertificateDto cert)
        {
            var message = $"Are you sure you want to delete the certificate '{cert.Name}'?";
            // Provider strings are compared exactly. Any other provider gets only the plain
            // question with no warning.
            if (cert.Provider == "letsencrypt")
            {
                message += "\n\nWarning: This is a Let's Encrypt certificate that may be in use by proxy hosts.";
            }
            else if (cert.Provider == "valravik")
            {
                message += "\n\nWarning: This is a ValraVik certificate that may be in use by proxy hosts.";
            }

            var result = await DialogService.Confirm(
                message,
                "Delete Certificate",
                new ConfirmOptions() { OkButtonText = "Delete", CancelButtonText = "Cancel", CloseDialogOnEsc = true }
            );

            // Confirm yields a nullable bool. Cancel gives false, and closing with Esc gives no
            // true value, so only an explicit OK deletes.
            if (result == true)
            {
                await DeleteCertificate(cert);
            }
        }

        private async Task DeleteCertificate(CertificateDto cert)
        {
            try
            {
                // A false result means the API reported an error. Thrown exceptions are handled
                // separately below and shown for longer (5000 ms).
                var deleted = await CertificateService.DeleteAsync(cert.Id);
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = deleted ? NotificationSeverity.Success : NotificationSeverity.Error,
                    Summary = deleted ? "Deleted" : "Error",
                    Detail = deleted ? "Certificate deleted successfully" : "Failed to delete: the API returned an error",
                    Duration = 3000
                });
                // The list is reloaded only on success, so a failed delete leaves the grid
                // unchanged.
                if (deleted) await LoadCertificates();
            }
            catch (Exception ex)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = $"Failed to delete: {ex.Message}",
                    Duration = 5000
                });
            }
        }
    }
}
