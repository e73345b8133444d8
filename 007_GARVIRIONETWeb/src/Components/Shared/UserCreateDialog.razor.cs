/*
 * Shows a form for creating a user account and submits it through the injected user client
 * service. The render method draws the email, name, password and role inputs and binds each one to
 * a private field. When the create button is clicked, HandleSubmit checks those fields in order,
 * builds a CreateUserDto and awaits the service. The shared errorMessage and isSaving fields drive
 * the alert and the button states on the next render. The dialog closes with true after a
 * successful create and with false on cancel, so the code that opened it can tell the two outcomes
 * apart.
 */
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Shared;

/// <summary>
/// Every input lives in private fields instead of component parameters, so each instance of this
/// dialog starts empty apart from the default role.
/// </summary>
public class UserCreateDialog : ComponentBase
{
    [Inject] private NotificationService NotificationService { get; set; } = default!;
    [Inject] private DialogService DialogService { get; set; } = default!;
    [Inject] private IUserClientService UserService { get; set; } = default!;

    /// <summary>
    /// These stay null until the user types into the matching box, which is why HandleSubmit tests
    /// them with IsNullOrWhiteSpace.
    /// </summary>
    private string? email;
    private string? name;
    private string? password;
    /// <summary>
    /// This default must match one of the Value strings in roleOptions, or the dropdown will show
    /// no selection at first.
    /// </summary>
    private string selectedRole = "user";
    /// <summary>
    /// The dropdown shows each option's Label and stores its Value in selectedRole. The Value is
    /// the string sent to the service, so changing it changes which role is requested.
    /// </summary>
    private readonly List<RoleOption> roleOptions = new()
    {
        new RoleOption("viewer", "Viewer (Read-Only)"),
        new RoleOption("user", "User"),
        new RoleOption("admin", "Administrator")
    };
    /// <summary>
    /// A non-empty value makes the render method show a closable danger alert; both null and empty
    /// hide it.
    /// </summary>
    private string? errorMessage;
    /// <summary>
    /// This flag is true only while the create call is in flight. It disables both buttons, so a
    /// second click cannot start a duplicate request or close the dialog halfway through.
    /// </summary>
    private bool isSaving;

    /// <summary>
    /// The integer passed with each Open or Add call is the fixed sequence id of that position in
    /// the tree. Blazor's diff uses these ids to match frames between renders, so every id must
    /// stay unique and keep its place.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "user-dialog");
        // The alert exists only while errorMessage holds text; clearing the field removes it on
        // the next render.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            __builder.OpenComponent<Radzen.Blazor.RadzenAlert>(2);
            __builder.AddComponentParameter(3, "AlertStyle", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.AlertStyle>(Radzen.AlertStyle.Danger));
            __builder.AddComponentParameter(4, "Shade", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.Shade>(Radzen.Shade.Lighter));
            __builder.AddComponentParameter(5, "AllowClose", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // Closing the alert only clears errorMessage. Because the callback is bound to this
            // component, Blazor re-renders it afterwards and the alert disappears.
            __builder.AddComponentParameter(6, "Close", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(EventCallback.Factory.Create((object)this, (Action)(() => errorMessage = null))));
            __builder.AddComponentParameter(7, "class", (object)"mb-3");
            __builder.AddAttribute(8, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddContent(9, errorMessage);
            }));
            __builder.CloseComponent();
        }
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "form-group");
        __builder.OpenComponent<Radzen.Blazor.RadzenLabel>(12);
        __builder.AddComponentParameter(13, "Text", (object)"Email *");
        __builder.AddComponentParameter(14, "Component", (object)"email");
        __builder.CloseComponent();
        __builder.AddMarkupContent(15, "\n        ");
        __builder.OpenComponent<Radzen.Blazor.RadzenTextBox>(16);
        __builder.AddComponentParameter(17, "id", (object)"email");
        __builder.AddComponentParameter(18, "Placeholder", (object)"user@example.com");
        __builder.AddComponentParameter(19, "Style", (object)"width: 100%;");
        // The text box caps email input at 255 characters and the name box at 100. HandleSubmit
        // itself checks no maximum length.
        __builder.AddComponentParameter(20, "MaxLength", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<long>>((System.Nullable<long>)(255L)));
        __builder.AddComponentParameter(21, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.email));
        // Two-way binding: each change writes the new text into email, and ValueExpression tells
        // the text box which field it is bound to.
        __builder.AddComponentParameter(22, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => this.email = __value, this.email))));
        __builder.AddComponentParameter(23, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>(() => this.email));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\n\n    ");
        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "class", "form-group");
        __builder.OpenComponent<Radzen.Blazor.RadzenLabel>(27);
        __builder.AddComponentParameter(28, "Text", (object)"Name *");
        __builder.AddComponentParameter(29, "Component", (object)"name");
        __builder.CloseComponent();
        __builder.AddMarkupContent(30, "\n        ");
        __builder.OpenComponent<Radzen.Blazor.RadzenTextBox>(31);
        __builder.AddComponentParameter(32, "id", (object)"name");
        __builder.AddComponentParameter(33, "Placeholder", (object)"John Doe");
        __builder.AddComponentParameter(34, "Style", (object)"width: 100%;");
        __builder.AddComponentParameter(35, "MaxLength", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<long>>((System.Nullable<long>)(100L)));
        __builder.AddComponentParameter(36, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.name));
        __builder.AddComponentParameter(37, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => this.name = __value, this.name))));
        __builder.AddComponentParameter(38, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>(() => this.name));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(39, "\n\n    ");
        __builder.OpenElement(40, "div");
        __builder.AddAttribute(41, "class", "form-group");
        __builder.OpenComponent<Radzen.Blazor.RadzenLabel>(42);
        __builder.AddComponentParameter(43, "Text", (object)"Password *");
        __builder.AddComponentParameter(44, "Component", (object)"password");
        __builder.CloseComponent();
        __builder.AddMarkupContent(45, "\n        ");
        __builder.OpenComponent<Radzen.Blazor.RadzenPassword>(46);
        __builder.AddComponentParameter(47, "id", (object)"password");
        __builder.AddComponentParameter(48, "Placeholder", (object)"Minimum 8 characters");
        __builder.AddComponentParameter(49, "Style", (object)"width: 100%;");
        __builder.AddComponentParameter(50, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.password));
        __builder.AddComponentParameter(51, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => this.password = __value, this.password))));
        __builder.AddComponentParameter(52, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>(() => this.password));
        __builder.CloseComponent();
        __builder.AddMarkupContent(53, "\n        ");
        __builder.OpenComponent<PasswordStrengthMeter>(54);
        // The strength meter gets an empty string before anything is typed, so it never receives
        // null.
        __builder.AddComponentParameter(55, "Password", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.password ?? (string)string.Empty));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(56, "\n\n    ");
        __builder.OpenElement(57, "div");
        __builder.AddAttribute(58, "class", "form-group");
        __builder.OpenComponent<Radzen.Blazor.RadzenLabel>(59);
        __builder.AddComponentParameter(60, "Text", (object)"Role *");
        __builder.AddComponentParameter(61, "Component", (object)"role");
        __builder.CloseComponent();
        __builder.AddMarkupContent(62, "\n        ");
        // Unlike the other inputs, the dropdown is wired with plain parameter values. Data,
        // TextProperty and ValueProperty point it at the Label and Value properties of RoleOption.
        __builder.OpenComponent<Radzen.Blazor.RadzenDropDown<string>>(63);
        __builder.AddComponentParameter(64, "Data", roleOptions);
        __builder.AddComponentParameter(65, "TextProperty", "Label");
        __builder.AddComponentParameter(66, "ValueProperty", "Value");
        __builder.AddComponentParameter(67, "Style", "width: 100%;");
        __builder.AddComponentParameter(68, "Value", selectedRole);
        // Picking an option stores the chosen option's Value string, not the RoleOption object.
        __builder.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => selectedRole = __value));
        __builder.AddComponentParameter(70, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => selectedRole));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(71, "\n\n    ");
        __builder.OpenElement(72, "div");
        __builder.AddAttribute(73, "class", "dialog-buttons");
        __builder.OpenComponent<Radzen.Blazor.RadzenButton>(74);
        __builder.AddComponentParameter(75, "Text", (object)"Cancel");
        __builder.AddComponentParameter(76, "ButtonStyle", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.ButtonStyle>(Radzen.ButtonStyle.Light));
        __builder.AddComponentParameter(77, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.Variant>(Radzen.Variant.Flat));
        // Cancel is a synchronous Action, wrapped in a callback that takes the click's mouse
        // arguments without using them.
        __builder.AddComponentParameter(78, "Click", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, (Action)Cancel)));
        __builder.AddComponentParameter(79, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.isSaving));
        __builder.CloseComponent();
        __builder.AddMarkupContent(80, "\n        ");
        __builder.OpenComponent<Radzen.Blazor.RadzenButton>(81);
        // While a save is running, the button text changes to "Creating...", the icon is dropped
        // and IsBusy shows Radzen's busy state.
        __builder.AddComponentParameter(82, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.isSaving ? "Creating..." : "Create User"));
        __builder.AddComponentParameter(83, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.isSaving ? "" : "person_add"));
        __builder.AddComponentParameter(84, "ButtonStyle", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.ButtonStyle>(Radzen.ButtonStyle.Primary));
        // The Task-returning handler is awaited by the callback, and the component re-renders when
        // it finishes. That final render is what shows the validation errors and the cleared busy
        // state.
        __builder.AddComponentParameter(85, "Click", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new Func<Task>(HandleSubmit))));
        __builder.AddComponentParameter(86, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.isSaving));
        __builder.AddComponentParameter(87, "IsBusy", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.isSaving));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(88, "\n\n");
        // The ::deep selectors style the inner elements of the Radzen inputs inside .user-dialog,
        // such as the focus border colour.
        __builder.AddMarkupContent(89, @"<style>
    .user-dialog {
        padding: 0.5rem;
    }

    .form-group {
        margin-bottom: 1.25rem;
    }

    .user-dialog ::deep .rz-textbox,
    .user-dialog ::deep .rz-password,
    .user-dialog ::deep .rz-dropdown {
        background: rgba(255, 255, 255, 0.05) !important;
        border: 1px solid rgba(255, 255, 255, 0.15) !important;
        border-radius: 6px !important;
    }

    .user-dialog ::deep .rz-textbox:focus,
    .user-dialog ::deep .rz-password:focus-within,
    .user-dialog ::deep .rz-dropdown:focus-within {
        border-color: #2196F3 !important;
        box-shadow: 0 0 0 2px rgba(33, 150, 243, 0.15) !important;
    }

    .dialog-buttons {
        display: flex;
        justify-content: flex-end;
        gap: 0.75rem;
        margin-top: 1.5rem;
        padding-top: 1rem;
        border-top: 1px solid rgba(255, 255, 255, 0.1);
    }

    .mb-3 {
        margin-bottom: 1rem;
    }
</style>");
    }

    /// <summary>
    /// Closing with false lets the code that opened the dialog tell a cancel apart from a
    /// successful create.
    /// </summary>
    private void Cancel()
    {
        DialogService.Close(false);
    }

    /// <summary>
    /// The checks run in order and stop at the first failure, so only one error message shows at a
    /// time. For example, with an empty email and a short password, only "Email is required."
    /// appears.
    /// </summary>
    private async Task HandleSubmit()
    {
        // Clearing first means a message left over from an earlier attempt never stays up after a
        // later one passes.
        errorMessage = null;

        // Validation
        if (string.IsNullOrWhiteSpace(email))
        {
            errorMessage = "Email is required.";
            return;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            errorMessage = "Name is required.";
            return;
        }

        // The length is counted on the untrimmed password. "abc12345" (8 characters) passes,
        // "abc1234" fails, and eight spaces fail through the whitespace check.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
        {
            errorMessage = "Password must be at least 8 characters.";
            return;
        }

        // StateHasChanged renders the disabled, busy buttons right away, before the await below
        // hands control back.
        isSaving = true;
        StateHasChanged();

        try
        {
            var createUserDto = new CreateUserDto(
                email.Trim(),
                name.Trim(),
                password,
                [selectedRole]
            );

            // The service result decides what happens next: an object means success, null means a
            // handled failure, and a thrown exception goes to the catch block.
            var result = await UserService.CreateAsync(createUserDto);

            // The success message uses the email from the returned object rather than the text the
            // user typed.
            if (result != null)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Created",
                    Detail = $"User '{result.Email}' created successfully",
                    Duration = 3000
                });
                // Closing with true tells the code that opened the dialog that a user was created.
                DialogService.Close(true);
            }
            else
            {
                // The dialog stays open with its fields filled in, so the user can change them and
                // submit again.
                errorMessage = "Failed to create user. Please try again.";
            }
        }
        catch (Exception ex)
        {
            // The exception text is shown in the alert, and the dialog stays open.
            errorMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Running in finally, this turns the buttons back on after success, a null result or
            // an exception. The render after the awaited click handler then shows that change.
            isSaving = false;
        }
    }

    /// <summary>
    /// Each option holds a value and a display label for the role dropdown, which reads them by the
    /// property names Value and Label.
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
}
