/*
 * Renders an edit form for one user inside a Radzen dialog and saves the changes through the user
 * client service. OnInitialized copies the User parameter's name, one role and disabled flag into
 * private fields. The render tree binds the text box, dropdown and checkbox to those fields
 * through value and change callbacks. HandleSubmit validates the name and builds an update with a
 * single role and no password. It closes the dialog with true on success, while Cancel closes it
 * with false; failures keep the dialog open and show their text in a closable alert at the top.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;
using Radzen.Blazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GARVIRIO.NET.Web.Components.Shared;

public class UserEditDialog : ComponentBase
{
    /// <summary>
    /// Inline stylesheet added as raw markup after the dialog's root element on every render, so
    /// the dialog carries its own styling wherever it is opened.
    /// </summary>
    private const string DialogStyles = "<style>\n    .user-dialog {\n        padding: 0.5rem;\n    }\n\n    .form-group {\n        margin-bottom: 1.25rem;\n    }\n\n    .form-hint {\n        display: block;\n        font-size: 0.75rem;\n        opacity: 0.6;\n        margin-top: 0.25rem;\n    }\n\n    .checkbox-label {\n        font-weight: normal;\n        cursor: pointer;\n    }\n\n    .readonly-field {\n        display: flex;\n        align-items: center;\n        padding: 0.5rem 0.75rem;\n        background: rgba(255, 255, 255, 0.03);\n        border: 1px solid rgba(255, 255, 255, 0.1);\n        border-radius: 6px;\n        font-size: 0.9rem;\n    }\n\n    .user-dialog ::deep .rz-textbox,\n    .user-dialog ::deep .rz-dropdown {\n        background: rgba(255, 255, 255, 0.05) !important;\n        border: 1px solid rgba(255, 255, 255, 0.15) !important;\n        border-radius: 6px !important;\n    }\n\n    .user-dialog ::deep .rz-textbox:focus,\n    .user-dialog ::deep .rz-dropdown:focus-within {\n        border-color: #2196F3 !important;\n        box-shadow: 0 0 0 2px rgba(33, 150, 243, 0.15) !important;\n    }\n\n    .dialog-buttons {\n        display: flex;\n        justify-content: flex-end;\n        gap: 0.75rem;\n        margin-top: 1.5rem;\n        padding-top: 1rem;\n        border-top: 1px solid rgba(255, 255, 255, 0.1);\n    }\n\n    .mb-3 { margin-bottom: 1rem; }\n    .ms-2 { margin-left: 0.5rem; }\n    .ms-4 { margin-left: 1.5rem; }\n    .me-2 { margin-right: 0.5rem; }\n    .d-block { display: block; }\n</style>";

    [Inject]
    private NotificationService NotificationService { get; set; } = null!;

    [Inject]
    private DialogService DialogService { get; set; } = null!;

    [Inject]
    private IUserClientService UserService { get; set; } = null!;

    /// <summary>
    /// Must be supplied by whoever opens the dialog: OnInitialized and every render read its Name,
    /// Roles, IsDisabled, Email and Id without a null check.
    /// </summary>
    [Parameter]
    public UserDto User { get; set; } = null!;

    /// <summary>
    /// Form state lives in these fields rather than in User, so edits stay local until HandleSubmit
    /// sends them, and Cancel discards them.
    /// </summary>
    private string? name;
    /// <summary>
    /// This starting value is replaced in OnInitialized with one of the three option values.
    /// </summary>
    private string selectedRole = "user";
    private bool isDisabled;
    private string? errorMessage;
    /// <summary>
    /// True while an update request is in flight. It disables both buttons and switches the save
    /// button to its busy text.
    /// </summary>
    private bool isSaving;

    /// <summary>
    /// Sequence numbers identify each call site for render diffing, so they stay constant literals.
    /// The 9 is used inside the alert's child fragment, which is rendered by its own builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "user-dialog");

        // The alert is rendered only while an error is set. Its close button clears errorMessage,
        // and the re-render that follows the callback removes the alert.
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

        // Email (read-only)
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "form-group");
        builder.OpenComponent<RadzenLabel>(12);
        builder.AddComponentParameter(13, "Text", "Email");
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\n        ");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "readonly-field");
        builder.OpenComponent<RadzenIcon>(17);
        builder.AddComponentParameter(18, "Icon", "email");
        builder.AddComponentParameter(19, "class", "me-2");
        builder.CloseComponent();
        builder.AddMarkupContent(20, "\n            ");
        builder.OpenElement(21, "span");
        // Email is shown as plain text, never bound to an input, and is not part of the update
        // sent on save.
        builder.AddContent(22, User.Email);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n        ");
        builder.AddMarkupContent(24, "<small class=\"form-hint\">Email cannot be changed</small>");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n\n    ");

        // Name
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "form-group");
        builder.OpenComponent<RadzenLabel>(28);
        builder.AddComponentParameter(29, "Text", "Name *");
        builder.AddComponentParameter(30, "Component", "name");
        builder.CloseComponent();
        builder.AddMarkupContent(31, "\n        ");
        builder.OpenComponent<RadzenTextBox>(32);
        builder.AddComponentParameter(33, "id", "name");
        builder.AddComponentParameter(34, "Placeholder", "John Doe");
        builder.AddComponentParameter(35, "Style", "width: 100%;");
        // The 100-character limit applies only in the text box; HandleSubmit does not check
        // length.
        builder.AddComponentParameter(36, "MaxLength", (long?)100);
        builder.AddComponentParameter(37, "Value", name);
        // ValueChanged writes back into name, and ValueExpression points at the same field so the
        // component can identify the bound value. Together with Value they form the two-way
        // binding.
        builder.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { name = value; }));
        builder.AddComponentParameter(39, "ValueExpression", (Expression<Func<string>>)(() => name!));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n\n    ");

        // Role
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "form-group");
        builder.OpenComponent<RadzenLabel>(43);
        builder.AddComponentParameter(44, "Text", "Role *");
        builder.AddComponentParameter(45, "Component", "role");
        builder.CloseComponent();
        builder.AddMarkupContent(46, "\n        ");
        builder.OpenComponent<RadzenDropDown<string>>(47);
        // Options come from roleOptions. The dropdown shows each Label and binds Value, so
        // selectedRole holds strings such as "admin".
        builder.AddComponentParameter(48, "Data", roleOptions);
        builder.AddComponentParameter(49, "TextProperty", "Label");
        builder.AddComponentParameter(50, "ValueProperty", "Value");
        builder.AddComponentParameter(51, "Style", "width: 100%;");
        builder.AddComponentParameter(52, "Value", selectedRole);
        builder.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { selectedRole = value; }));
        builder.AddComponentParameter(54, "ValueExpression", (Expression<Func<string>>)(() => selectedRole));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n\n    ");

        // Disabled flag
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "form-group");
        builder.OpenComponent<RadzenCheckBox<bool>>(58);
        builder.AddComponentParameter(59, "Name", "isDisabled");
        builder.AddComponentParameter(60, "Value", isDisabled);
        builder.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { isDisabled = value; }));
        builder.AddComponentParameter(62, "ValueExpression", (Expression<Func<bool>>)(() => isDisabled));
        builder.CloseComponent();
        builder.AddMarkupContent(63, "\n        ");
        builder.OpenComponent<RadzenLabel>(64);
        builder.AddComponentParameter(65, "Text", "Account Disabled");
        builder.AddComponentParameter(66, "Component", "isDisabled");
        builder.AddComponentParameter(67, "class", "ms-2 checkbox-label");
        builder.CloseComponent();
        builder.AddMarkupContent(68, "\n        ");
        builder.AddMarkupContent(69, "<small class=\"form-hint d-block ms-4\">Disabled accounts cannot log in</small>");
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n\n    ");

        // Buttons
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "dialog-buttons");
        builder.OpenComponent<RadzenButton>(73);
        builder.AddComponentParameter(74, "Text", "Cancel");
        builder.AddComponentParameter(75, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(76, "Variant", Variant.Flat);
        builder.AddComponentParameter(77, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        // Both buttons are disabled while isSaving is true, so a second click cannot send another
        // update or close the dialog mid-request.
        builder.AddComponentParameter(78, "Disabled", isSaving);
        builder.CloseComponent();
        builder.AddMarkupContent(79, "\n        ");
        builder.OpenComponent<RadzenButton>(80);
        builder.AddComponentParameter(81, "Text", isSaving ? "Saving..." : "Save Changes");
        builder.AddComponentParameter(82, "Icon", isSaving ? "" : "save");
        builder.AddComponentParameter(83, "ButtonStyle", ButtonStyle.Primary);
        builder.AddComponentParameter(84, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
        builder.AddComponentParameter(85, "Disabled", isSaving);
        builder.AddComponentParameter(86, "IsBusy", isSaving);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(87, "\n\n");
        builder.AddMarkupContent(88, DialogStyles);
    }

    /// <summary>
    /// Runs once before the first render, so the form starts from the user's stored values. Later
    /// changes to the User parameter are not copied in again.
    /// </summary>
    protected override void OnInitialized()
    {
        // Initialize form with user values
        name = User.Name;

        // Determine role from user's roles
        if (User.Roles.Contains("admin"))
        {
            selectedRole = "admin";
        }
        else if (User.Roles.Contains("user"))
        {
            selectedRole = "user";
        }
        else
        {
            selectedRole = "viewer";
        }

        isDisabled = User.IsDisabled;
    }

    /// <summary>
    /// Closing with false tells the opener nothing was saved; HandleSubmit closes with true only
    /// after a successful update.
    /// </summary>
    private void Cancel()
    {
        DialogService.Close(false);
    }

    private async Task HandleSubmit()
    {
        // Clears any earlier error so a retry starts without the old message.
        errorMessage = null;

        // Validate
        if (string.IsNullOrWhiteSpace(name))
        {
            errorMessage = "Name is required.";
            return;
        }

        isSaving = true;
        // Renders immediately so the busy state shows before the awaited call yields.
        StateHasChanged();

        try
        {
            // Roles is rebuilt as a one-element list from selectedRole, so a user who held several
            // roles ends up with only the chosen one.
            var dto = new UpdateUserDto(
                Name: name.Trim(),
                Password: null, // Password is not changed here
                IsDisabled: isDisabled,
                Roles: [selectedRole]
            );

            // A false result keeps the dialog open with a retry message; only true shows the
            // notification and closes the dialog.
            if (await UserService.UpdateAsync(User.Id, dto))
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Updated",
                    Detail = $"User '{User.Email}' updated successfully",
                    Duration = 3000
                });
                DialogService.Close(true);
            }
            else
            {
                errorMessage = "Failed to update user. Please try again.";
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the call are shown with their message instead of propagating, which
            // leaves the dialog open for another attempt.
            errorMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Reset in finally so the buttons re-enable after success, failure or exception; the
            // render that follows the handler shows the change.
            isSaving = false;
        }
    }

    /// <summary>
    /// Item type for the dropdown. The dropdown reads Value and Label by the names given as
    /// ValueProperty and TextProperty, so renaming either property means changing those strings
    /// too.
    /// </summary>
    private sealed class RoleOption
    {
        public string Value { get; set; }
        public string Label { get; set; }

        public RoleOption(string value, string label)
        {
            Value = value;
            Label = label;
        }
    }

    // Use List instead of IEnumerable for reference stability across renders
    private readonly List<RoleOption> roleOptions =
    [
        new("viewer", "Viewer (Read-Only)"),
        new("user", "User"),
        new("admin", "Administrator")
    ];
}
