/*
 * Renders the login page by building the render tree by hand: a card with a header, an optional
 * error alert, a form with email and password fields, and a footer, followed by an inline style
 * block. OnInitialized runs before the first render and sets errorMessage from the "error" query
 * parameter, and BuildCardContent reads it to decide whether to show the alert. The form is a
 * native HTML post to /account/login, and the component has no submit handler of its own. The
 * posted field names come from the Name parameters "email" and "password".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Radzen;
using Radzen.Blazor;

namespace GARVIRIO.NET.Web.Components.Pages
{
    [Microsoft.AspNetCore.Components.Route("/login")]
    [Layout(typeof(Layout.AuthLayout))]
    public class Login : ComponentBase
    {
        /// <summary>
        /// AddMarkupContent emits this at the end of BuildRenderTree as an ordinary style element
        /// after the container, so its rules apply to the whole page. The 480px media query reduces
        /// padding and font sizes on narrow screens.
        /// </summary>
        private const string LoginStyles =
            "<style>\r\n" +
            "    .login-container {\r\n" +
            "        min-height: 100vh;\r\n" +
            "        display: flex;\r\n" +
            "        align-items: center;\r\n" +
            "        justify-content: center;\r\n" +
            "        padding: 2rem;\r\n" +
            "        background: linear-gradient(135deg, #1a1a2e 0%, #16213e 50%, #0f3460 100%);\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-card {\r\n" +
            "        width: 100%;\r\n" +
            "        max-width: 400px;\r\n" +
            "        padding: 2.5rem !important;\r\n" +
            "        border-radius: 16px !important;\r\n" +
            "        background: rgba(30, 30, 46, 0.95) !important;\r\n" +
            "        backdrop-filter: blur(10px);\r\n" +
            "        border: 1px solid rgba(255, 255, 255, 0.1) !important;\r\n" +
            "        box-shadow: 0 25px 50px -12px rgba(0, 0, 0, 0.5);\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-header {\r\n" +
            "        text-align: center;\r\n" +
            "        margin-bottom: 2rem;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-logo {\r\n" +
            "        font-size: 3rem;\r\n" +
            "        color: #2196F3;\r\n" +
            "        margin-bottom: 0.5rem;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-header h2 {\r\n" +
            "        margin: 0;\r\n" +
            "        font-size: 1.75rem;\r\n" +
            "        font-weight: 600;\r\n" +
            "        background: linear-gradient(135deg, #2196F3, #00BCD4);\r\n" +
            "        -webkit-background-clip: text;\r\n" +
            "        -webkit-text-fill-color: transparent;\r\n" +
            "        background-clip: text;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-header p {\r\n" +
            "        margin: 0.5rem 0 0;\r\n" +
            "        opacity: 0.6;\r\n" +
            "        font-size: 0.9rem;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-alert {\r\n" +
            "        margin-bottom: 1.5rem;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-form {\r\n" +
            "        display: flex;\r\n" +
            "        flex-direction: column;\r\n" +
            "        gap: 1.25rem;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .form-group {\r\n" +
            "        display: flex;\r\n" +
            "        flex-direction: column;\r\n" +
            "        gap: 0.5rem;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .form-group ::deep .rz-textbox,\r\n" +
            "    .form-group ::deep .rz-password {\r\n" +
            "        background: rgba(255, 255, 255, 0.05) !important;\r\n" +
            "        border: 1px solid rgba(255, 255, 255, 0.1) !important;\r\n" +
            "        border-radius: 8px !important;\r\n" +
            "        padding: 0.75rem 1rem !important;\r\n" +
            "        transition: border-color 0.2s, box-shadow 0.2s;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .form-group ::deep .rz-textbox:focus,\r\n" +
            "    .form-group ::deep .rz-password:focus {\r\n" +
            "        border-color: #2196F3 !important;\r\n" +
            "        box-shadow: 0 0 0 3px rgba(33, 150, 243, 0.1) !important;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .form-group ::deep .rz-textbox::placeholder,\r\n" +
            "    .form-group ::deep .rz-password input::placeholder {\r\n" +
            "        opacity: 0.4;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-form ::deep .rz-button {\r\n" +
            "        border-radius: 8px !important;\r\n" +
            "        padding: 0.875rem 1.5rem !important;\r\n" +
            "        font-weight: 500;\r\n" +
            "        background: linear-gradient(135deg, #2196F3, #1976D2) !important;\r\n" +
            "        border: none !important;\r\n" +
            "        box-shadow: 0 4px 15px rgba(33, 150, 243, 0.3);\r\n" +
            "        transition: transform 0.2s, box-shadow 0.2s;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-form ::deep .rz-button:hover {\r\n" +
            "        transform: translateY(-1px);\r\n" +
            "        box-shadow: 0 6px 20px rgba(33, 150, 243, 0.4);\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-footer {\r\n" +
            "        text-align: center;\r\n" +
            "        margin-top: 1.5rem;\r\n" +
            "        padding-top: 1.5rem;\r\n" +
            "        border-top: 1px solid rgba(255, 255, 255, 0.1);\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .text-muted {\r\n" +
            "        opacity: 0.5;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    /* Mobile responsive */\r\n" +
            "    @media (max-width: 480px) {\r\n" +
            "        .login-container {\r\n" +
            "            padding: 1rem;\r\n" +
            "        }\r\n" +
            "\r\n" +
            "        .login-card {\r\n" +
            "            padding: 1.5rem !important;\r\n" +
            "        }\r\n" +
            "\r\n" +
            "        .login-logo {\r\n" +
            "            font-size: 2.5rem;\r\n" +
            "        }\r\n" +
            "\r\n" +
            "        .login-header h2 {\r\n" +
            "            font-size: 1.5rem;\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "</style>";

        /// <summary>
        /// Stays null unless OnInitialized matched a known error code, and null or empty means no
        /// alert is rendered.
        /// </summary>
        private string? errorMessage;

        /// <summary>
        /// Used only to read the current URI in OnInitialized.
        /// </summary>
        [Inject] private NavigationManager Navigation { get; set; } = default!;

        /// <summary>
        /// Each sequence number is a fixed constant at its call site, so the renderer can match
        /// frames between renders. Numbers must stay unique and increasing within this builder. The
        /// card body is a separate RenderFragment, so it has its own numbering.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Login - SolmeRex")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "login-container");
            builder.OpenComponent<RadzenCard>(6);
            builder.AddComponentParameter(7, "class", "login-card");
            // The method group becomes the card's child content and is invoked when RadzenCard
            // renders it, which is when errorMessage is read.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildCardContent);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(9, "\r\n\r\n");
            builder.AddMarkupContent(10, LoginStyles);
        }

        /// <summary>
        /// Builds the card body in order: header, optional alert, form, footer. Sequence numbers
        /// restart at 0 because this fragment has its own builder.
        /// </summary>
        private void BuildCardContent(RenderTreeBuilder card)
        {
            card.OpenElement(0, "div");
            card.AddAttribute(1, "class", "login-header");
            card.OpenComponent<RadzenIcon>(2);
            card.AddComponentParameter(3, "Icon", "shield");
            card.AddComponentParameter(4, "class", "login-logo");
            card.CloseComponent();
            card.AddMarkupContent(5, "\r\n            ");
            card.AddMarkupContent(6, "<h2>SolmeRex</h2>\r\n            ");
            card.AddMarkupContent(7, "<p>Sign in to your account</p>");
            card.CloseElement();

            // When there is no message, sequences 8 to 14 are simply absent from the tree. That is
            // allowed because each number is still tied to one fixed source position.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                card.OpenComponent<RadzenAlert>(8);
                card.AddComponentParameter(9, "AlertStyle", AlertStyle.Danger);
                card.AddComponentParameter(10, "Shade", Shade.Darker);
                // With closing disabled, the alert stays until the next navigation reloads the
                // page without a matching error code.
                card.AddComponentParameter(11, "AllowClose", false);
                card.AddComponentParameter(12, "class", "login-alert");
                card.AddAttribute(13, "ChildContent", (RenderFragment)(alert => alert.AddContent(14, errorMessage)));
                card.CloseComponent();
            }

            // This is a plain browser form post, so the whole page submits to the server endpoint,
            // and nothing in this component sees the entered values.
            card.OpenElement(15, "form");
            card.AddAttribute(16, "method", "post");
            card.AddAttribute(17, "action", "/account/login");
            card.AddAttribute(18, "class", "login-form");

            card.OpenElement(19, "div");
            card.AddAttribute(20, "class", "form-group");
            card.OpenComponent<RadzenLabel>(21);
            card.AddComponentParameter(22, "Text", "Email");
            // The Component value matches the textbox id "email", which links the label to its
            // input.
            card.AddComponentParameter(23, "Component", "email");
            card.CloseComponent();
            card.AddMarkupContent(24, "\r\n                ");
            card.OpenComponent<RadzenTextBox>(25);
            card.AddComponentParameter(26, "id", "email");
            card.AddComponentParameter(27, "Name", "email");
            card.AddComponentParameter(28, "Placeholder", "admin@example.com");
            card.AddComponentParameter(29, "Style", "width: 100%;");
            // The field is not bound to any component field, so it starts empty on each render,
            // and the typed text stays only in the browser input.
            card.AddComponentParameter(30, "Value", string.Empty);
            // The "username" and "current-password" hints let browsers and password managers fill
            // this pair of fields.
            card.AddComponentParameter(31, "autocomplete", "username");
            card.CloseComponent();
            card.CloseElement();
            card.AddMarkupContent(32, "\r\n\r\n            ");

            card.OpenElement(33, "div");
            card.AddAttribute(34, "class", "form-group");
            card.OpenComponent<RadzenLabel>(35);
            card.AddComponentParameter(36, "Text", "Password");
            card.AddComponentParameter(37, "Component", "password");
            card.CloseComponent();
            card.AddMarkupContent(38, "\r\n                ");
            card.OpenComponent<RadzenPassword>(39);
            card.AddComponentParameter(40, "id", "password");
            card.AddComponentParameter(41, "Name", "password");
            card.AddComponentParameter(42, "Placeholder", "Enter your password");
            card.AddComponentParameter(43, "Style", "width: 100%;");
            card.AddComponentParameter(44, "autocomplete", "current-password");
            card.CloseComponent();
            card.CloseElement();
            card.AddMarkupContent(45, "\r\n\r\n            ");

            card.OpenComponent<RadzenButton>(46);
            // A submit-type button submits the enclosing form. That form is the post above.
            card.AddComponentParameter(47, "ButtonType", ButtonType.Submit);
            card.AddComponentParameter(48, "Text", "Sign In");
            card.AddComponentParameter(49, "Icon", "login");
            card.AddComponentParameter(50, "ButtonStyle", ButtonStyle.Primary);
            card.AddComponentParameter(51, "Size", ButtonSize.Large);
            card.AddComponentParameter(52, "Style", "width: 100%; margin-top: 1rem;");
            card.CloseComponent();
            // This closes the form, so the footer below sits outside it.
            card.CloseElement();
            card.AddMarkupContent(53, "\r\n\r\n        ");

            card.OpenElement(54, "div");
            card.AddAttribute(55, "class", "login-footer");
            card.OpenComponent<RadzenText>(56);
            card.AddComponentParameter(57, "TextStyle", TextStyle.Caption);
            card.AddComponentParameter(58, "class", "text-muted");
            card.AddAttribute(59, "ChildContent", (RenderFragment)(footer =>
                footer.AddMarkupContent(60, "\r\n                Contact your administrator for access.\r\n            ")));
            card.CloseComponent();
            card.CloseElement();
        }

        /// <summary>
        /// Parses the query string of the current URI once, before the first render. For example,
        /// "/login?error=credentials" sets "Invalid email or password.", while "/login?error=foo"
        /// or a URI with no error parameter leaves the message null. A repeated parameter such as
        /// "error=invalid&amp;error=server" becomes "invalid,server" through ToString, so it
        /// matches no case and gives null.
        /// </summary>
        protected override void OnInitialized()
        {
            var uri = new Uri(Navigation.Uri);
            var query = QueryHelpers.ParseQuery(uri.Query);
            if (query.TryGetValue("error", out var err))
            {
                errorMessage = err.ToString() switch
                {
                    "invalid" => "Please enter email and password.",
                    "credentials" => "Invalid email or password.",
                    "server" => "Cannot reach authentication server. Please try again.",
                    _ => null
                };
            }
        }
    }
}
