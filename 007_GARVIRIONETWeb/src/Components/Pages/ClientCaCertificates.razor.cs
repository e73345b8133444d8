/*
 * Backs a page that lists client CA certificates and lets a user add one, from an uploaded file or
 * pasted PEM text, or delete one. On start it loads the list through CaService and then reads the
 * auth state to decide whether the user is only a viewer. The create fields are reset each time
 * the dialog opens and are sent together on save. A successful create or delete reloads the list,
 * and every outcome is reported through NotificationService.
 */
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

[Authorize]
public partial class ClientCaCertificates
{
    private IEnumerable<ClientCaCertificateDto>? cas;
    private bool isLoading = true;
    
    private bool isViewer = false;

    private bool showCreateDialog = false;
    private string? newName;
    private string? newDescription;
    private string uploadMode = "file";
    private string newPem = string.Empty;
    private string? selectedFileName;

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private DialogService DialogService { get; set; } = null!;
    [Inject] private IClientCaCertificateClientService CaService { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // The list loads before the role check, so isViewer stays false until the certificates
        // have arrived.
        await LoadCas();
        await CheckViewerRole();
    }

    private async Task CheckViewerRole()
    {
        if (AuthenticationStateTask != null)
        {
            var authState = await AuthenticationStateTask;
            var user = authState.User;
            // A user who is a viewer and also an admin or user is not treated as a viewer. For
            // example, roles viewer+user give false.
            isViewer = user.IsInRole("viewer") && !user.IsInRole("admin") && !user.IsInRole("user");
        }
    }

    private async Task LoadCas()
    {
        // isLoading is set back to false only when GetAllAsync returns normally.
        isLoading = true;
        cas = await CaService.GetAllAsync();
        isLoading = false;
    }

    private void OpenCreateDialog()
    {
        // Clearing every field keeps a name, PEM or file name from an earlier attempt out of a new
        // create.
        newName = null;
        newDescription = null;
        newPem = string.Empty;
        selectedFileName = null;
        uploadMode = "file";
        showCreateDialog = true;
    }

    private void CloseCreateDialog()
    {
        showCreateDialog = false;
    }

    private void UploadModeChanged(string mode)
    {
        // Switching modes leaves newPem unchanged, so text read from a file still shows when the
        // user moves to paste mode, and the other way round.
        uploadMode = mode;
    }

    private void OnUploadModeChanged()
    {
        UploadModeChanged("file");
    }

    private void OnPasteModeChanged()
    {
        UploadModeChanged("paste");
    }

    private async Task OnFileSelected(InputFileChangeEventArgs e)
    {
        var file = e.File;
        selectedFileName = file.Name;

        // Reads at most 1024 * 1024 = 1,048,576 bytes. A larger file makes the read fail.
        using var reader = new StreamReader(file.OpenReadStream(maxAllowedSize: 1024 * 1024), Encoding.UTF8);
        // Trimming strips whitespace at both ends, so a file of only whitespace leaves newPem
        // empty and saving stays disabled.
        newPem = (await reader.ReadToEndAsync()).Trim();
    }

    /// <summary>
    /// Saving needs both a non-blank name and non-blank PEM text.
    /// </summary>
    private bool saveDisabled => string.IsNullOrWhiteSpace(newName) || string.IsNullOrWhiteSpace(newPem);

    private async Task SaveClientCa()
    {
        // Only the PEM is checked again here, while saveDisabled also covers the name that is
        // trimmed below.
        if (string.IsNullOrWhiteSpace(newPem))
        {
            return;
        }

        // A blank description is sent as null rather than as an empty string.
        var success = await CaService.CreateAsync(new CreateClientCaCertificateDto(
            newName.Trim(),
            string.IsNullOrWhiteSpace(newDescription) ? null : newDescription.Trim(),
            newPem));

        if (success)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Saved",
                Detail = $"Client CA certificate '{newName}' created successfully",
                Duration = 3000
            });
            showCreateDialog = false;
            await LoadCas();
        }
        else
        {
            // The dialog stays open and keeps its input, so the user can correct the PEM and
            // retry.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Failed",
                Detail = "Could not create the client CA certificate. Check the PEM content and try again.",
                Duration = 5000
            });
        }
    }

    private async Task ConfirmDelete(ClientCaCertificateDto ca)
    {
        var message = $"Are you sure you want to delete the client CA certificate '{ca.Name}'?";
        // The warning is added only for a CA in use. For example, UsedByProxyHosts = 2 gives "used
        // by 2 proxy host(s)".
        if (ca.UsedByProxyHosts > 0)
        {
            message += $"\n\nWarning: This CA is used by {ca.UsedByProxyHosts} proxy host(s). mTLS client verification will be disabled on those hosts.";
        }

        var result = await DialogService.Confirm(
            message,
            "Delete Client CA Certificate",
            new ConfirmOptions
            {
                OkButtonText = "Delete",
                CancelButtonText = "Cancel",
                CloseDialogOnEsc = true
            });

        // Confirm returns a nullable bool, so closing the dialog with Esc gives null and counts as
        // cancel.
        if (result == true)
        {
            await DeleteCa(ca);
        }
    }

    private async Task DeleteCa(ClientCaCertificateDto ca)
    {
        try
        {
            var deleted = await CaService.DeleteAsync(ca.Id);
            NotificationService.Notify(new NotificationMessage
            {
                Severity = deleted ? NotificationSeverity.Success : NotificationSeverity.Error,
                Summary = deleted ? "Deleted" : "Error",
                Detail = deleted ? "Client CA certificate deleted successfully" : "Failed to delete: the API returned an error",
                Duration = 3000
            });
            // The list reloads only after a delete succeeds. A false result or an exception leaves
            // the shown list unchanged.
            if (deleted) await LoadCas();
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
