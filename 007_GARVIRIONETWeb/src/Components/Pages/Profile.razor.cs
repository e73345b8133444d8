/*
 * Backs a profile page that loads the signed-in user through the injected user service and copies
 * the name into a form model. Saving the profile sends an update carrying only the name, with
 * password, disabled flag and roles set to null, and reloads the user on success. Changing the
 * password checks the entries on the client before calling the service. Outcomes and caught
 * exceptions are shown as Radzen notifications. Each operation sets its busy flag while it runs
 * and clears it in a finally block.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

public partial class Profile
{
    [Inject]
    private NotificationService NotificationService { get; set; } = default!;

    [Inject]
    private IUserClientService UserService { get; set; } = default!;

    /// <summary>
    /// Starts true so the page counts as loading from the first render until the first
    /// LoadCurrentUser call finishes.
    /// </summary>
    private bool isLoading = true;
    private UserDto? currentUser;
    /// <summary>
    /// Readonly and changed in place, unlike passwordModel, which is replaced to clear its fields.
    /// </summary>
    private readonly EditProfileModel editModel = new();
    private ChangePasswordModel passwordModel = new();
    private bool isSavingProfile;
    private bool isSavingPassword;

    private sealed class EditProfileModel
    {
        public string? Name { get; set; }
    }

    private sealed class ChangePasswordModel
    {
        public string? CurrentPassword { get; set; }
        public string? NewPassword { get; set; }
        public string? ConfirmPassword { get; set; }
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadCurrentUser();
    }

    /// <summary>
    /// Also called after a successful profile save, so the loading flag goes true again while the
    /// data refreshes.
    /// </summary>
    private async Task LoadCurrentUser()
    {
        isLoading = true;

        try
        {
            currentUser = await UserService.GetCurrentUserAsync();
            // A null result leaves editModel.Name unchanged and raises no notification.
            if (currentUser != null)
            {
                editModel.Name = currentUser.Name;
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Failed to load profile: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task HandleUpdateProfile()
    {
        isSavingProfile = true;

        try
        {
            // Returning inside the try still runs the finally block, so isSavingProfile is reset
            // even when no user is loaded.
            if (currentUser == null)
            {
                return;
            }

            var updateUserDto = new UpdateUserDto(
                Name: editModel.Name,
                Password: null,
                IsDisabled: null,
                Roles: null
            );

            var success = await UserService.UpdateAsync(currentUser.Id, updateUserDto);
            if (success)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Saved",
                    Detail = "Profile updated successfully",
                    Duration = 3000
                });
                // Reloading replaces currentUser and overwrites editModel.Name with the value the
                // service now returns.
                await LoadCurrentUser();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to update profile",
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
                Detail = $"Error: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isSavingProfile = false;
        }
    }

    /// <summary>
    /// The match check runs before the length check, so two null entries pass the first check and
    /// are rejected by the second. For example, "abc" and "abc" match but fail because 3 is less
    /// than 8, while "password1" and "password2" fail the match check.
    /// </summary>
    private async Task HandleChangePassword()
    {
        // Validate passwords match
        if (passwordModel.NewPassword != passwordModel.ConfirmPassword)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Validation Error",
                Detail = "New passwords do not match",
                Duration = 4000
            });
            return;
        }

        // Validate password length
        if (string.IsNullOrWhiteSpace(passwordModel.NewPassword) || passwordModel.NewPassword.Length < 8)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Validation Error",
                Detail = "New password must be at least 8 characters long",
                Duration = 4000
            });
            return;
        }

        // Set only after both checks pass, so a rejected entry never toggles the saving state.
        isSavingPassword = true;

        try
        {
            var changePasswordDto = new ChangePasswordDto(
                CurrentPassword: passwordModel.CurrentPassword!,
                NewPassword: passwordModel.NewPassword
            );

            var success = await UserService.ChangePasswordAsync(changePasswordDto);
            if (success)
            {
                // On success the whole model is replaced, which clears all three fields. On a
                // false result or an exception, the entered values stay in place.
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = "Password changed successfully",
                    Duration = 3000
                });

                // Clear password fields
                passwordModel = new ChangePasswordModel();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to change password. Please check your current password.",
                    Duration = 5000
                });
            }
        }
        catch (Exception ex)
        {
            // The exception's message is shown to the user as it is.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Error: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isSavingPassword = false;
        }
    }
}
