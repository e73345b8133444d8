/*
 * Code-behind for a Blazor page that lists access lists and lets the user open the create or edit
 * page, or delete a list. On first render it loads all lists through the client service, then
 * reads the cascaded authentication state to set a viewer-only flag. A delete first asks through a
 * Radzen confirm dialog, then calls the service and shows a notification. After a successful
 * delete it reloads the list.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

public partial class AccessLists : ComponentBase
{
    /// <summary>
    /// May be null when no authentication state is cascaded; CheckViewerRole then leaves isViewer
    /// false.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
    [Inject] private NotificationService NotificationService { get; set; } = default!;
    [Inject] private DialogService DialogService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IAccessListClientService AccessListService { get; set; } = default!;

    private IEnumerable<AccessListDto>? accessLists;
    private bool isLoading = true;
    /// <summary>
    /// Becomes true only for a user in "viewer" who is in neither "admin" nor "user"; roles
    /// {viewer, user} give false.
    /// </summary>
    private bool isViewer = false;

    protected override async Task OnInitializedAsync()
    {
        // Runs before the role check, so if GetAllAsync throws, CheckViewerRole is never reached.
        await LoadData();
        await CheckViewerRole();
    }

    private async Task CheckViewerRole()
    {
        if (AuthenticationStateTask != null)
        {
            var authState = await AuthenticationStateTask;
            var user = authState.User;
            isViewer = user.IsInRole("viewer") && !user.IsInRole("admin") && !user.IsInRole("user");
        }
    }

    private async Task LoadData()
    {
        isLoading = true;
        accessLists = await AccessListService.GetAllAsync();
        isLoading = false;
    }

    private void CreateNew()
    {
        Navigation.NavigateTo("/access-lists/create");
    }

    private void Edit(int id)
    {
        Navigation.NavigateTo($"/access-lists/edit/{id}");
    }

    private async Task ConfirmDelete(AccessListDto list)
    {
        var confirmed = await DialogService.Confirm(
            $"Are you sure you want to delete access list '{list.Name}'?",
            "Delete Access List",
            new ConfirmOptions { OkButtonText = "Delete", CancelButtonText = "Cancel", CloseDialogOnEsc = true });

        // Confirm yields a nullable bool; closing the dialog, for example with Esc, gives null and
        // counts as cancel.
        if (confirmed == true)
        {
            try
            {
                await AccessListService.DeleteAsync(list.Id);
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Deleted",
                    Detail = $"Access list '{list.Name}' deleted successfully",
                    Duration = 3000
                });
                // Reloads only after a successful delete, so the shown list matches the service;
                // on failure the current list stays.
                await LoadData();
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
