/*
 * Renders a dialog that sets a new password for the user passed in and sends it through the user
 * client service. The password field binds to newPassword, which also feeds a strength meter on
 * each render. HandleSubmit checks the length and sends the password change for User.Id. It closes
 * the dialog with true after success, while Cancel closes it with false. Failed results and
 * exceptions keep the dialog open and show their text as a closable alert.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;
using Radzen.Blazor;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GARVIRIO.NET.Web.Components.Shared;

public class UserResetPasswordDialog : ComponentBase
{
    /// <summary>
    /// Stylesheet appended as raw markup after the root element on each render.
    /// </summary>
    private const string DialogStyles = "<style>\n    .password-dialog {\n        padding: 0.5rem;\n    }\n\n    .user-info {\n        display: flex;\n        align-items: center;\n        gap: 0.5rem;\n        padding: 0.75rem 1rem;\n        background: rgba(255, 255, 255, 0.03);\n        border: 1px solid rgba(255, 255, 255, 0.1);\n        border-radius: 6px;\n        margin-bottom: 1.25rem;\n        font-weight: 500;\n    }\n\n    .form-group {\n        margin-bottom: 1.25rem;\n    }\n\n    .password-dialog ::deep .rz-password {\n        background: rgba(255, 255, 255, 0.05) !important;\n        border: 1px solid rgba(255, 255, 255, 0.15) !important;\n        border-radius: 6px !important;\n    }\n\n    .password-dialog ::deep .rz-password:focus-within {\n        border-color: #FF9800 !important;\n        box-shadow: 0 0 0 2px rgba(255, 152, 0, 0.15) !important;\n    }\n\n    .dialog-buttons {\n        display: flex;\n        justify-content: flex-end;\n        gap: 0.75rem;\n        margin-top: 1.5rem;\n        padding-top: 1rem;\n        border-top: 1px solid rgba(255, 255, 255, 0.1);\n    }\n\n    .mb-3 {\n        margin-bottom: 1rem;\n    }\n</style>";

    [Inject]
    private NotificationService NotificationService { get; set; } = null!;

    [Inject]
    private DialogService DialogService { get; set; } = null!;

    [Inject]
    private IUserClientService UserService { get; set; } = null!;

    /// <summary>
    /// Must be supplied by the opener: every render reads Email, and HandleSubmit reads Id and
    /// Email, with no null check.
    /// </summary>
    [Parameter]
    public UserDto User { get; set; } = null!;

    /// <summary>
    /// Held only in this component. It is not cleared after a failed attempt, so the user can retry
    /// without retyping.
    /// </summary>
    private string? newPassword;
    private string? errorMessage;
    /// <summary>
    /// True while the reset request runs. It disables both buttons and shows the busy text on the
    /// reset button.
    /// </summary>
    private bool isSaving;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "password-dialog");

        // Shown only while an error is set; closing the alert clears errorMessage so it disappears
        // on the next render.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            RenderFragment alertContent = content => content.AddContent(9, errorMessage);

            builder.OpenComponent<RadzenAlert>(2);
            builder.AddComponentParameter(3, "AlertStyle", AlertStyle.Danger);
            builder.AddComponentParameter(4, "Shade", Shade.Darker);
            builder.AddComponentParameter(5, "AllowClose", true);
            builder.AddComponentParameter(6, "Close", EventCallback.Factory.Create(this, () => { errorMessage = null; }));
            builder.AddComponentParameter(7, "class", "mb-3");
            builder.AddAttribute(8, "ChildContent", alertContent);
            builder.CloseComponent();
        }

        // User being changed
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "user-info");
        builder.OpenComponent<RadzenIcon>(12);
        builder.AddComponentParameter(13, "Icon", "person");
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\n        ");
        builder.OpenElement(15, "span");
        // The email only identifies whose password changes; it is display only and is not sent.
        builder.AddContent(16, User.Email);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n    ");

        // New password
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "form-group");
        builder.OpenComponent<RadzenLabel>(20);
        builder.AddComponentParameter(21, "Text", "New Password *");
        builder.AddComponentParameter(22, "Component", "password");
        builder.CloseComponent();
        builder.AddMarkupContent(23, "\n        ");
        builder.OpenComponent<RadzenPassword>(24);
        builder.AddComponentParameter(25, "id", "password");
        builder.AddComponentParameter(26, "Placeholder", "Minimum 8 characters");
        builder.AddComponentParameter(27, "Style", "width: 100%;");
        builder.AddComponentParameter(28, "Value", newPassword);
        // ValueChanged stores each edit in newPassword, and ValueExpression names the same field,
        // completing the two-way binding.
        builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { newPassword = value; }));
        builder.AddComponentParameter(30, "ValueExpression", (Expression<Func<string>>)(() => newPassword!));
        builder.CloseComponent();
        builder.AddMarkupContent(31, "\n        ");
        builder.OpenComponent<PasswordStrengthMeter>(32);
        // Null is replaced with an empty string, so the meter always receives a string, including
        // before anything is typed.
        builder.AddComponentParameter(33, "Password", newPassword ?? string.Empty);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n\n    ");

        // Buttons
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "dialog-buttons");
        builder.OpenComponent<RadzenButton>(37);
        builder.AddComponentParameter(38, "Text", "Cancel");
        builder.AddComponentParameter(39, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(40, "Variant", Variant.Flat);
        builder.AddComponentParameter(41, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        // Both buttons are disabled during a request, so a double click cannot send two resets or
        // close the dialog mid-call.
        builder.AddComponentParameter(42, "Disabled", isSaving);
        builder.CloseComponent();
        builder.AddMarkupContent(43, "\n        ");
        builder.OpenComponent<RadzenButton>(44);
        builder.AddComponentParameter(45, "Text", isSaving ? "Resetting..." : "Reset Password");
        builder.AddComponentParameter(46, "Icon", isSaving ? "" : "key");
        builder.AddComponentParameter(47, "ButtonStyle", ButtonStyle.Warning);
        builder.AddComponentParameter(48, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
        builder.AddComponentParameter(49, "Disabled", isSaving);
        builder.AddComponentParameter(50, "IsBusy", isSaving);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(51, "\n\n");
        builder.AddMarkupContent(52, DialogStyles);
    }

    /// <summary>
    /// Closing with false tells the opener no password was changed.
    /// </summary>
    private void Cancel()
    {
        DialogService.Close(false);
    }

    private async Task HandleSubmit()
    {
        // Clears the previous message so a new attempt starts clean.
        errorMessage = null;

        // Validate
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 8)
        {
            errorMessage = "Password must be at least 8 characters.";
            return;
        }

        isSaving = true;
        // Renders now so the busy button shows before the awaited call yields.
        StateHasChanged();

        try
        {
            // Only the new password goes into the request body; the user is identified by User.Id,
            // passed alongside it.
            var dto = new AdminChangePasswordDto(newPassword);

            // A false result leaves the dialog open with a retry message; true notifies and closes
            // it with true.
            if (await UserService.AdminResetPasswordAsync(User.Id, dto))
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Password Reset",
                    Detail = $"Password for '{User.Email}' has been reset",
                    Duration = 3000
                });
                DialogService.Close(true);
            }
            else
            {
                errorMessage = "Failed to reset password. Please try again.";
            }
        }
        catch (Exception ex)
        {
            // Exceptions are caught and their message shown in the alert instead of propagating
            // out of the click handler.
            errorMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs on every path so the buttons re-enable after success, failure or exception.
            isSaving = false;
        }
    }
}
