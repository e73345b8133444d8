/*
 * Renders a sign-in-protected page, running interactively on the server, that creates an SNI
 * route. Its form inputs are two-way bound to one private RouteFormModel, and a sidebar holds the
 * submit and cancel actions plus static help cards. OnInitializedAsync sets the protocol and
 * health-check defaults and loads certificates for the optional certificate dropdown. HandleSubmit
 * checks the ports and required text, builds a CreateSniRouteDto from the model and sends it
 * through HaProxyService, then notifies and returns to the route list. The isSubmitting and
 * errorMessage fields carry state from HandleSubmit to the next render, where the button label and
 * the error alert read them.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages
{
    /// <summary>
    /// The route attribute serves this page at /sni-routes/create, and Authorize limits it to
    /// authenticated users. The nested render-mode attribute makes the page interactive on the
    /// server, so ValueChanged and Click callbacks run there. Without that mode, a static render
    /// would show the form but never run the bindings or HandleSubmit.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/sni-routes/create")]
    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute]
    [SniRouteCreate.InteractiveServerRenderModeAttribute]
    public class SniRouteCreate : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Injected properties are set by the framework before OnInitializedAsync runs, so the
        /// lifecycle and event methods below can use them without null checks.
        /// </summary>
        [Inject]
        private NotificationService NotificationService { get; set; }

        [Inject]
        private NavigationManager Navigation { get; set; }

        /// <summary>
        /// Read only in OnInitializedAsync, to fill the certificates field for the TLS certificate
        /// dropdown.
        /// </summary>
        [Inject]
        private ICertificateClientService CertificateService { get; set; }

        /// <summary>
        /// Used only by HandleSubmit, which passes the finished CreateSniRouteDto to
        /// CreateRouteAsync.
        /// </summary>
        [Inject]
        private IHaProxyClientService HaProxyService { get; set; }

        /// <summary>
        /// Set to true when HandleSubmit starts and reset in its finally block. The Create button
        /// reads it for its text, icon, Disabled and IsBusy. It is only seen as true if the
        /// component renders while the handler is awaiting CreateRouteAsync. If validation fails,
        /// the handler returns before any await and the flag is already false again when the render
        /// happens.
        /// </summary>
        private bool isSubmitting;
        /// <summary>
        /// Holds the message shown in the sidebar alert. The alert renders only when this is
        /// neither null nor empty. HandleSubmit clears it at the start of each attempt and sets it
        /// on a validation failure or an exception, and the alert's close button sets it back to
        /// null.
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// Stays null until the certificate load in OnInitializedAsync completes. If that load
        /// throws, it becomes an empty array rather than staying null. It is bound as the Data of
        /// the certificate dropdown, which renders only while TerminateTls is checked.
        /// </summary>
        private IEnumerable<CertificateDto> certificates;

        /// <summary>
        /// The one mutable model that every input reads from and writes to through ValueChanged.
        /// The readonly modifier fixes only the reference, not the values, so the same instance
        /// holds the user's input until HandleSubmit copies it into the DTO.
        /// </summary>
        private readonly RouteFormModel model = new RouteFormModel();

        /// <summary>
        /// Each Value is the string stored in model.BackendProtocol and sent in the DTO; each Label
        /// is what the dropdown shows. The model default "tcp" matches the first entry, so the
        /// dropdown opens with "TCP (Raw)" already selected.
        /// </summary>
        private readonly List<OptionItem> protocolOptions = new List<OptionItem>
        {
            new OptionItem("tcp", "TCP (Raw)"),
            new OptionItem("tls-passthrough", "TLS Passthrough"),
            new OptionItem("ssh", "SSH over TLS")
        };

        /// <summary>
        /// Same shape as protocolOptions, but feeding model.HealthCheckType. The default "tcp"
        /// selects "TCP Connect", and choosing the other entry stores "ssl-hello".
        /// </summary>
        private readonly List<OptionItem> healthCheckOptions = new List<OptionItem>
        {
            new OptionItem("tcp", "TCP Connect"),
            new OptionItem("ssl-hello", "SSL Hello")
        };

        #pragma warning disable 1998
        /// <summary>
        /// Rebuilds the whole page on every render. It lays out the title, a header with a cancel
        /// button, a two-column grid with three fieldsets in the main column, and a sidebar of
        /// cards. Each integer passed to the builder is a sequence number that the renderer uses to
        /// match frames between renders. These numbers stay fixed per call site, so conditional
        /// blocks such as the certificate dropdown and the error alert can appear and disappear
        /// without disturbing their neighbours.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Sets the browser tab title through the framework PageTitle component, whose single
            // child is the literal text.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, "Create SNI Route - SolmeRex");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\n\n");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "page-container");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "page-header");
            // The heading and subtitle have no bindings, so they go in as one static markup block
            // rather than separate elements.
            __builder.AddMarkupContent(8, "<div class=\"page-title\"><h2>Create SNI Route</h2>\n            <p class=\"text-muted\">Configure Layer 4 TCP routing based on TLS hostname</p></div>\n        ");
            // This header cancel button and the one in the sidebar both call Cancel, so either one
            // leaves without saving and discards the model.
            __builder.OpenComponent<global::Radzen.Blazor.RadzenButton>(9);
            __builder.AddAttribute(10, "Text", "Cancel");
            __builder.AddAttribute(11, "Icon", "close");
            __builder.AddAttribute(12, "ButtonStyle", global::Radzen.ButtonStyle.Light);
            __builder.AddAttribute(13, "Variant", global::Radzen.Variant.Flat);
            __builder.AddAttribute(14, "Click", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\n\n    ");
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "form-layout");
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "form-main");
            __builder.OpenComponent<global::Radzen.Blazor.RadzenFieldset>(20);
            __builder.AddAttribute(21, "Text", "Routing");
            __builder.AddAttribute(22, "class", "form-section");
            // This ChildContent fragment runs whenever the fieldset renders, so it reads the
            // current model values each time rather than copying them once.
            __builder.AddAttribute(23, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenElement(24, "div");
                __builder3.AddAttribute(25, "class", "form-row");
                __builder3.OpenElement(26, "div");
                __builder3.AddAttribute(27, "class", "form-group");
                __builder3.AddAttribute(28, "style", "width: 160px;");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(29);
                __builder3.AddAttribute(30, "Text", "Listen Port *");
                __builder3.AddAttribute(31, "Component", "listenPort");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(32, "\n                        ");
                // Min 1 and Max 65535 limit the spinner, and HandleSubmit repeats the same range
                // check before building the DTO. Because the model starts ListenPort at 8443, the
                // box shows that value rather than the placeholder.
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenNumeric<int>>(33);
                __builder3.AddAttribute(34, "id", "listenPort");
                __builder3.AddAttribute(35, "Placeholder", "8443");
                __builder3.AddAttribute(36, "Min", new global::System.Nullable<decimal>(1));
                __builder3.AddAttribute(37, "Max", new global::System.Nullable<decimal>(65535));
                __builder3.AddAttribute(38, "Style", "width: 100%;");
                __builder3.AddAttribute(39, "Value", model.ListenPort);
                // The ValueChanged callback writes the new number into model.ListenPort and makes
                // the component re-render, while ValueExpression names the same property so the
                // input can identify the field it edits. The same three-attribute pattern binds
                // every other input below.
                __builder3.AddAttribute(40, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.ListenPort = __value, model.ListenPort)));
                __builder3.AddAttribute(41, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<int>>)(() => model.ListenPort));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(42, "\n                        ");
                __builder3.AddMarkupContent(43, "<small class=\"form-hint\">HAProxy listen port</small>");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(44, "\n\n                    ");
                __builder3.OpenElement(45, "div");
                __builder3.AddAttribute(46, "class", "form-group flex-1");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(47);
                __builder3.AddAttribute(48, "Text", "SNI Hostname *");
                __builder3.AddAttribute(49, "Component", "sniHostname");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(50, "\n                        ");
                // The hostname is stored as typed. HandleSubmit only rejects empty or
                // whitespace-only text, and it trims the value before sending it.
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenTextBox>(51);
                __builder3.AddAttribute(52, "id", "sniHostname");
                __builder3.AddAttribute(53, "Placeholder", "ssh.example.com");
                __builder3.AddAttribute(54, "Style", "width: 100%;");
                __builder3.AddAttribute(55, "Value", model.SniHostname);
                __builder3.AddAttribute(56, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.SniHostname = __value, model.SniHostname)));
                __builder3.AddAttribute(57, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<string>>)(() => model.SniHostname));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(58, "\n                        ");
                __builder3.AddMarkupContent(59, "<small class=\"form-hint\">TLS Server Name Indication hostname to match</small>");
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(60, "\n\n                ");
                __builder3.OpenElement(61, "div");
                __builder3.AddAttribute(62, "class", "form-group");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(63);
                __builder3.AddAttribute(64, "Text", "Forward To *");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(65, "\n                    ");
                __builder3.OpenElement(66, "div");
                __builder3.AddAttribute(67, "class", "forward-row");
                __builder3.OpenElement(68, "div");
                __builder3.AddAttribute(69, "class", "flex-2");
                // The backend host has no id or label link. As with the hostname, HandleSubmit
                // requires non-whitespace text and trims it before sending.
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenTextBox>(70);
                __builder3.AddAttribute(71, "Placeholder", "192.168.1.100 or hostname");
                __builder3.AddAttribute(72, "Style", "width: 100%;");
                __builder3.AddAttribute(73, "Value", model.BackendHost);
                __builder3.AddAttribute(74, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.BackendHost = __value, model.BackendHost)));
                __builder3.AddAttribute(75, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<string>>)(() => model.BackendHost));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(76, "\n                            ");
                __builder3.AddMarkupContent(77, "<small class=\"form-hint\">Backend host or IP</small>");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(78, "\n                        ");
                // A visual colon between host and port. The 768px media query hides it when the
                // host and port inputs stack vertically.
                __builder3.AddMarkupContent(79, "<div class=\"port-separator\">:</div>\n                        ");
                __builder3.OpenElement(81, "div");
                __builder3.AddAttribute(82, "style", "width: 140px;");
                // BackendPort has no initializer in the model, so it starts at 0. That value fails
                // HandleSubmit's 1..65535 check until the user enters a port, which makes the
                // field effectively required even though the spinner starts filled.
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenNumeric<int>>(83);
                __builder3.AddAttribute(84, "Placeholder", "22");
                __builder3.AddAttribute(85, "Min", new global::System.Nullable<decimal>(1));
                __builder3.AddAttribute(86, "Max", new global::System.Nullable<decimal>(65535));
                __builder3.AddAttribute(87, "Style", "width: 100%;");
                __builder3.AddAttribute(88, "Value", model.BackendPort);
                __builder3.AddAttribute(89, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.BackendPort = __value, model.BackendPort)));
                __builder3.AddAttribute(90, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<int>>)(() => model.BackendPort));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(91, "\n                            ");
                __builder3.AddMarkupContent(92, "<small class=\"form-hint\">Port</small>");
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(93, "\n\n                ");
                __builder3.OpenElement(94, "div");
                __builder3.AddAttribute(95, "class", "form-group");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(96);
                __builder3.AddAttribute(97, "Text", "Label");
                __builder3.AddAttribute(98, "Component", "label");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(99, "\n                    ");
                // The label is optional. HandleSubmit sends null for empty or whitespace-only text
                // and otherwise trims it, so "  SSH Server " becomes "SSH Server".
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenTextBox>(100);
                __builder3.AddAttribute(101, "id", "label");
                __builder3.AddAttribute(102, "Placeholder", "SSH Server (optional friendly name)");
                __builder3.AddAttribute(103, "Style", "width: 100%;");
                __builder3.AddAttribute(104, "Value", model.Label);
                __builder3.AddAttribute(105, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.Label = __value, model.Label)));
                __builder3.AddAttribute(106, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<string>>)(() => model.Label));
                __builder3.CloseComponent();
                __builder3.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(107, "\n\n            \n            ");
            __builder.OpenComponent<global::Radzen.Blazor.RadzenFieldset>(108);
            __builder.AddAttribute(109, "Text", "Protocol & TLS");
            __builder.AddAttribute(110, "class", "form-section");
            // The second fieldset holds the protocol, TLS termination and default-backend
            // settings. Its contents change with model.TerminateTls on each render.
            __builder.AddAttribute(111, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenElement(112, "div");
                __builder3.AddAttribute(113, "class", "form-row");
                __builder3.OpenElement(114, "div");
                __builder3.AddAttribute(115, "class", "form-group");
                __builder3.AddAttribute(116, "style", "width: 220px;");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(117);
                __builder3.AddAttribute(118, "Text", "Backend Protocol");
                __builder3.AddAttribute(119, "Component", "protocol");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(120, "\n                        ");
                // TextProperty and ValueProperty are looked up by name on OptionItem, so they must
                // keep matching its Label and Value properties. Renaming either property would
                // leave the dropdown without display text or values.
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenDropDown<string>>(121);
                __builder3.AddAttribute(122, "Data", protocolOptions);
                __builder3.AddAttribute(123, "TextProperty", "Label");
                __builder3.AddAttribute(124, "ValueProperty", "Value");
                __builder3.AddAttribute(125, "Style", "width: 100%;");
                __builder3.AddAttribute(126, "Value", model.BackendProtocol);
                __builder3.AddAttribute(127, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.BackendProtocol = __value, model.BackendProtocol)));
                __builder3.AddAttribute(128, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<string>>)(() => model.BackendProtocol));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(130, "\n\n                    ");
                __builder3.OpenElement(131, "div");
                __builder3.AddAttribute(132, "class", "form-group flex-1");
                __builder3.OpenElement(133, "div");
                __builder3.AddAttribute(134, "class", "checkbox-group mt-4");
                // Toggling this checkbox writes model.TerminateTls. The re-render that follows
                // adds or removes the certificate dropdown below.
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenCheckBox<bool>>(135);
                __builder3.AddAttribute(136, "Name", "terminateTls");
                __builder3.AddAttribute(137, "Value", model.TerminateTls);
                __builder3.AddAttribute(138, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.TerminateTls = __value, model.TerminateTls)));
                __builder3.AddAttribute(139, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<bool>>)(() => model.TerminateTls));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(140, "\n                            ");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(141);
                __builder3.AddAttribute(142, "Text", "Terminate TLS at HAProxy");
                __builder3.AddAttribute(143, "Component", "terminateTls");
                __builder3.AddAttribute(144, "class", "checkbox-label");
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(145, "\n                        ");
                __builder3.AddMarkupContent(146, "<small class=\"form-hint ms-4\">Decrypt TLS before forwarding to backend</small>");
                __builder3.CloseElement();
                __builder3.CloseElement();
                // The certificate picker exists only while TLS termination is checked. Unchecking
                // it hides the picker but leaves model.CertificateId as it was. HandleSubmit
                // therefore sends null for the certificate whenever TerminateTls is false, so an
                // earlier selection, such as certificate 3 chosen before unchecking, is not sent.
                if (model.TerminateTls)
                {
                    __builder3.OpenElement(147, "div");
                    __builder3.AddAttribute(148, "class", "form-group");
                    __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(149);
                    __builder3.AddAttribute(150, "Text", "SSL Certificate");
                    __builder3.AddAttribute(151, "Component", "certificate");
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(152, "\n                        ");
                    // Shows each CertificateDto by Name and stores its Id in model.CertificateId.
                    // AllowClear lets the user return the value to null. HandleSubmit does not
                    // require a certificate when TerminateTls is true, so a cleared picker is sent
                    // as null.
                    __builder3.OpenComponent<global::Radzen.Blazor.RadzenDropDown<int?>>(153);
                    __builder3.AddAttribute(154, "Data", certificates);
                    __builder3.AddAttribute(155, "TextProperty", "Name");
                    __builder3.AddAttribute(156, "ValueProperty", "Id");
                    __builder3.AddAttribute(157, "Placeholder", "Select certificate...");
                    __builder3.AddAttribute(158, "AllowClear", true);
                    __builder3.AddAttribute(159, "Style", "width: 100%;");
                    __builder3.AddAttribute(160, "Value", model.CertificateId);
                    __builder3.AddAttribute(161, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int?>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.CertificateId = __value, model.CertificateId)));
                    __builder3.AddAttribute(162, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<int?>>)(() => model.CertificateId));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                }
                // Sits outside the TerminateTls condition, so the default-backend checkbox is
                // always shown, and model.IsDefault is sent as is.
                __builder3.OpenElement(165, "div");
                __builder3.AddAttribute(166, "class", "checkbox-group");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenCheckBox<bool>>(167);
                __builder3.AddAttribute(168, "Name", "isDefault");
                __builder3.AddAttribute(169, "Value", model.IsDefault);
                __builder3.AddAttribute(170, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.IsDefault = __value, model.IsDefault)));
                __builder3.AddAttribute(171, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<bool>>)(() => model.IsDefault));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(172, "\n                    ");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(173);
                __builder3.AddAttribute(174, "Text", "Default backend for unmatched SNI on this port");
                __builder3.AddAttribute(175, "Component", "isDefault");
                __builder3.AddAttribute(176, "class", "checkbox-label");
                __builder3.CloseComponent();
                __builder3.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(178, "\n\n            \n            ");
            // The advanced fieldset starts collapsed, but its values live in the model. Collapsing
            // or expanding it never resets them, and they are sent whether or not the section was
            // ever opened.
            __builder.OpenComponent<global::Radzen.Blazor.RadzenFieldset>(179);
            __builder.AddAttribute(180, "Text", "Advanced");
            __builder.AddAttribute(181, "class", "form-section");
            __builder.AddAttribute(182, "AllowCollapse", true);
            __builder.AddAttribute(183, "Collapsed", true);
            __builder.AddAttribute(184, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenElement(185, "div");
                __builder3.AddAttribute(186, "class", "form-row");
                __builder3.OpenElement(187, "div");
                __builder3.AddAttribute(188, "class", "form-group flex-1");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(189);
                __builder3.AddAttribute(190, "Text", "Max Connections");
                __builder3.AddAttribute(191, "Component", "maxConn");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(192, "\n                        ");
                // Nullable, so an empty box means null, which the placeholder presents as
                // "Unlimited". Min is 1 and there is no Max. HandleSubmit does not check this
                // field and passes the value or null straight into the DTO.
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenNumeric<int?>>(193);
                __builder3.AddAttribute(194, "id", "maxConn");
                __builder3.AddAttribute(195, "Placeholder", "Unlimited");
                __builder3.AddAttribute(196, "Min", new global::System.Nullable<decimal>(1));
                __builder3.AddAttribute(197, "Style", "width: 100%;");
                __builder3.AddAttribute(198, "Value", model.MaxConnections);
                __builder3.AddAttribute(199, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int?>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.MaxConnections = __value, model.MaxConnections)));
                __builder3.AddAttribute(200, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<int?>>)(() => model.MaxConnections));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(202, "\n\n                    ");
                __builder3.OpenElement(203, "div");
                __builder3.AddAttribute(204, "class", "form-group flex-1");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(205);
                __builder3.AddAttribute(206, "Text", "Connect Timeout (s)");
                __builder3.AddAttribute(207, "Component", "connectTimeout");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(208, "\n                        ");
                // Nullable like the other advanced numbers. Leaving it empty sends null, and the
                // page sets no timeout value of its own.
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenNumeric<int?>>(209);
                __builder3.AddAttribute(210, "id", "connectTimeout");
                __builder3.AddAttribute(211, "Placeholder", "Default");
                __builder3.AddAttribute(212, "Min", new global::System.Nullable<decimal>(1));
                __builder3.AddAttribute(213, "Style", "width: 100%;");
                __builder3.AddAttribute(214, "Value", model.ConnectTimeoutSeconds);
                __builder3.AddAttribute(215, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int?>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.ConnectTimeoutSeconds = __value, model.ConnectTimeoutSeconds)));
                __builder3.AddAttribute(216, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<int?>>)(() => model.ConnectTimeoutSeconds));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(218, "\n\n                    ");
                __builder3.OpenElement(219, "div");
                __builder3.AddAttribute(220, "class", "form-group flex-1");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(221);
                __builder3.AddAttribute(222, "Text", "Idle Timeout (s)");
                __builder3.AddAttribute(223, "Component", "timeout");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(224, "\n                        ");
                // Bound to model.TimeoutSeconds, which the label calls the idle timeout. An empty
                // box sends null, and HandleSubmit does no range check beyond the spinner's Min of
                // 1.
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenNumeric<int?>>(225);
                __builder3.AddAttribute(226, "id", "timeout");
                __builder3.AddAttribute(227, "Placeholder", "Default");
                __builder3.AddAttribute(228, "Min", new global::System.Nullable<decimal>(1));
                __builder3.AddAttribute(229, "Style", "width: 100%;");
                __builder3.AddAttribute(230, "Value", model.TimeoutSeconds);
                __builder3.AddAttribute(231, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int?>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.TimeoutSeconds = __value, model.TimeoutSeconds)));
                __builder3.AddAttribute(232, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<int?>>)(() => model.TimeoutSeconds));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(234, "\n\n                ");
                __builder3.OpenElement(235, "div");
                __builder3.AddAttribute(236, "class", "form-row");
                __builder3.OpenElement(237, "div");
                __builder3.AddAttribute(238, "class", "form-group");
                __builder3.AddAttribute(239, "style", "width: 220px;");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(240);
                __builder3.AddAttribute(241, "Text", "Health Check Type");
                __builder3.AddAttribute(242, "Component", "healthCheckType");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(243, "\n                        ");
                // Uses the healthCheckOptions list, so model.HealthCheckType is either "tcp", the
                // default set in the model and again in OnInitializedAsync, or "ssl-hello".
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenDropDown<string>>(244);
                __builder3.AddAttribute(245, "Data", healthCheckOptions);
                __builder3.AddAttribute(246, "TextProperty", "Label");
                __builder3.AddAttribute(247, "ValueProperty", "Value");
                __builder3.AddAttribute(248, "Style", "width: 100%;");
                __builder3.AddAttribute(249, "Value", model.HealthCheckType);
                __builder3.AddAttribute(250, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.HealthCheckType = __value, model.HealthCheckType)));
                __builder3.AddAttribute(251, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<string>>)(() => model.HealthCheckType));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(253, "\n\n                    ");
                __builder3.OpenElement(254, "div");
                __builder3.AddAttribute(255, "class", "form-group flex-1");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenLabel>(256);
                __builder3.AddAttribute(257, "Text", "Health Check Interval (s)");
                __builder3.AddAttribute(258, "Component", "healthInterval");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(259, "\n                        ");
                // An empty box sends null. The "5s" in the placeholder is display text only, and
                // nothing on this page writes that number into the model.
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenNumeric<int?>>(260);
                __builder3.AddAttribute(261, "id", "healthInterval");
                __builder3.AddAttribute(262, "Placeholder", "Default (5s)");
                __builder3.AddAttribute(263, "Min", new global::System.Nullable<decimal>(1));
                __builder3.AddAttribute(264, "Style", "width: 100%;");
                __builder3.AddAttribute(265, "Value", model.HealthCheckIntervalSeconds);
                __builder3.AddAttribute(266, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int?>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => model.HealthCheckIntervalSeconds = __value, model.HealthCheckIntervalSeconds)));
                __builder3.AddAttribute(267, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<int?>>)(() => model.HealthCheckIntervalSeconds));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(269, "\n\n        \n        ");
            __builder.OpenElement(270, "div");
            __builder.AddAttribute(271, "class", "form-sidebar");
            // The sidebar actions card holds submit, cancel and the error alert, so errors appear
            // next to the button that caused them.
            __builder.OpenComponent<global::Radzen.Blazor.RadzenCard>(272);
            __builder.AddAttribute(273, "class", "actions-card");
            __builder.AddAttribute(274, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(275, "<h4>Actions</h4>\n                ");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenButton>(276);
                // The label and icon change while isSubmitting is true, which happens only in
                // renders that occur while CreateRouteAsync is being awaited.
                __builder3.AddAttribute(277, "Text", isSubmitting ? "Creating..." : "Create Route");
                __builder3.AddAttribute(278, "Icon", isSubmitting ? "" : "save");
                __builder3.AddAttribute(279, "ButtonStyle", global::Radzen.ButtonStyle.Primary);
                // The EventCallback is created with this component as receiver. The page therefore
                // re-renders when HandleSubmit first yields at an await and again when it
                // finishes, and that second render shows any errorMessage it set.
                __builder3.AddAttribute(280, "Click", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HandleSubmit));
                // Disabling the button while isSubmitting is true stops another click from
                // starting a second create while the first request is still pending.
                __builder3.AddAttribute(281, "Disabled", isSubmitting);
                __builder3.AddAttribute(282, "IsBusy", isSubmitting);
                __builder3.AddAttribute(283, "Style", "width: 100%;");
                __builder3.AddAttribute(284, "class", "mb-2");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(285, "\n                ");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenButton>(286);
                __builder3.AddAttribute(287, "Text", "Cancel");
                __builder3.AddAttribute(288, "ButtonStyle", global::Radzen.ButtonStyle.Light);
                __builder3.AddAttribute(289, "Variant", global::Radzen.Variant.Flat);
                __builder3.AddAttribute(290, "Click", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel));
                __builder3.AddAttribute(291, "Style", "width: 100%;");
                __builder3.CloseComponent();
                // The alert appears only while errorMessage has text. Both the validation returns
                // and the catch block in HandleSubmit set it.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    __builder3.OpenComponent<global::Radzen.Blazor.RadzenAlert>(293);
                    __builder3.AddAttribute(294, "AlertStyle", global::Radzen.AlertStyle.Danger);
                    __builder3.AddAttribute(295, "Shade", global::Radzen.Shade.Lighter);
                    __builder3.AddAttribute(296, "AllowClose", true);
                    // Closing the alert sets errorMessage to null. The re-render triggered by the
                    // callback then removes the alert until the next failure.
                    __builder3.AddAttribute(297, "Close", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => errorMessage = null));
                    __builder3.AddAttribute(298, "class", "mt-3");
                    __builder3.AddAttribute(299, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        // AddContent adds the message as a text node, so an exception message
                        // containing angle brackets is displayed as plain text rather than parsed
                        // as markup.
                        __builder4.AddContent(300, errorMessage);
                    }
                    ));
                    __builder3.CloseComponent();
                }
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(301, "\n\n            ");
            // A static explanation card with no bindings; it renders the same every time.
            __builder.OpenComponent<global::Radzen.Blazor.RadzenCard>(302);
            __builder.AddAttribute(303, "class", "info-card mt-3");
            __builder.AddAttribute(304, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenElement(305, "div");
                __builder3.AddAttribute(306, "class", "info-header");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenIcon>(307);
                __builder3.AddAttribute(308, "Icon", "info");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(309, "\n                    ");
                __builder3.AddMarkupContent(310, "<span>How It Works</span>");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(311, "\n                ");
                __builder3.AddMarkupContent(312, "<div class=\"info-content\"><p>SNI routes use HAProxy to inspect the TLS ClientHello and route TCP connections based on the hostname.</p>\n                    <p>Multiple services can share the same port with different SNI hostnames.</p></div>");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(313, "\n\n            ");
            // A static example card showing one listen port shared by two hostnames routed to
            // different backend addresses.
            __builder.OpenComponent<global::Radzen.Blazor.RadzenCard>(314);
            __builder.AddAttribute(315, "class", "example-card mt-3");
            __builder.AddAttribute(316, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenElement(317, "div");
                __builder3.AddAttribute(318, "class", "info-header");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenIcon>(319);
                __builder3.AddAttribute(320, "Icon", "lightbulb");
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(321, "\n                    ");
                __builder3.AddMarkupContent(322, "<span>Example</span>");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(323, "\n                ");
                __builder3.AddMarkupContent(324, "<div class=\"info-content\"><p>Listen on port <code>8443</code>, route <code>ssh.example.com</code> to <code>10.0.0.5:22</code> and <code>db.example.com</code> to <code>10.0.0.6:5432</code></p></div>");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(325, "\n\n");
            // The page styles are sent with its markup. Below 1024px the grid becomes one column
            // and the sidebar moves above the form. Below 768px the form rows and the
            // host-and-port row stack vertically and the colon separator is hidden.
            __builder.AddMarkupContent(326, @"<style>
    .page-container { padding: 1.5rem; max-width: 1200px; margin: 0 auto; }
    .page-header { display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 1.5rem; flex-wrap: wrap; gap: 1rem; }
    .page-title h2 { margin: 0; font-size: 1.75rem; font-weight: 600; }
    .page-title .text-muted { margin-top: 0.25rem; opacity: 0.7; font-size: 0.875rem; }
    .form-layout { display: grid; grid-template-columns: 1fr 320px; gap: 1.5rem; align-items: start; }
    .form-main { display: flex; flex-direction: column; gap: 1rem; }
    .form-section { border-radius: 12px !important; border: 1px solid rgba(255, 255, 255, 0.1) !important; background: rgba(30, 30, 46, 0.5) !important; }
    .form-section ::deep .rz-fieldset-legend { font-weight: 500; font-size: 0.9rem; padding: 0 0.75rem; }
    .form-section ::deep .rz-fieldset-content { padding: 1.25rem !important; }
    .form-group { margin-bottom: 1rem; }
    .form-row { display: flex; gap: 1rem; margin-bottom: 1rem; }
    .flex-1 { flex: 1; }
    .flex-2 { flex: 2; }
    .form-hint { display: block; font-size: 0.75rem; opacity: 0.6; margin-top: 0.25rem; }
    .forward-row { display: flex; align-items: flex-start; gap: 0.5rem; }
    .port-separator { padding-top: 0.5rem; font-size: 1.5rem; opacity: 0.4; }
    .checkbox-group { display: flex; align-items: center; gap: 0.5rem; }
    .checkbox-label { cursor: pointer; }
    .form-section ::deep .rz-textbox, .form-section ::deep .rz-spinner, .form-section ::deep .rz-dropdown { background: rgba(255, 255, 255, 0.05) !important; border: 1px solid rgba(255, 255, 255, 0.15) !important; border-radius: 6px !important; }
    .form-section ::deep .rz-textbox:focus, .form-section ::deep .rz-spinner:focus-within, .form-section ::deep .rz-dropdown:focus-within { border-color: #2196F3 !important; box-shadow: 0 0 0 2px rgba(33, 150, 243, 0.15) !important; }
    .form-sidebar { position: sticky; top: 1rem; }
    .actions-card { border-radius: 12px !important; padding: 1.25rem !important; background: rgba(30, 30, 46, 0.8) !important; border: 1px solid rgba(255, 255, 255, 0.1) !important; }
    .actions-card h4 { margin: 0 0 1rem; font-size: 1rem; font-weight: 500; }
    .info-card { border-radius: 12px !important; padding: 1rem !important; background: rgba(33, 150, 243, 0.1) !important; border: 1px solid rgba(33, 150, 243, 0.2) !important; }
    .example-card { border-radius: 12px !important; padding: 1rem !important; background: rgba(76, 175, 80, 0.1) !important; border: 1px solid rgba(76, 175, 80, 0.2) !important; }
    .example-card .info-header { color: #4CAF50; }
    .info-header { display: flex; align-items: center; gap: 0.5rem; font-weight: 500; margin-bottom: 0.75rem; color: #2196F3; }
    .info-content { font-size: 0.8rem; opacity: 0.9; }
    .info-content p { margin: 0 0 0.5rem; }
    .info-content p:last-child { margin-bottom: 0; }
    .info-content code { background: rgba(255, 255, 255, 0.1); padding: 0.15rem 0.4rem; border-radius: 4px; font-family: 'JetBrains Mono', 'Fira Code', monospace; font-size: 0.85em; }
    .mt-3 { margin-top: 1rem; }
    .mt-4 { margin-top: 1.5rem; }
    .mb-2 { margin-bottom: 0.5rem; }
    .ms-4 { margin-left: 1.5rem; }
    @media (max-width: 1024px) { .form-layout { grid-template-columns: 1fr; } .form-sidebar { position: static; order: -1; } }
    @media (max-width: 768px) { .page-container { padding: 1rem; } .page-header { flex-direction: column; align-items: stretch; } .form-row { flex-direction: column; } .forward-row { flex-direction: column; } .port-separator { display: none; } }
</style>");
        }
        #pragma warning restore 1998

        /// <summary>
        /// The first render can happen while this method awaits the certificate list, so the page
        /// briefly shows with certificates still null. The defaults are written before the await,
        /// so that first render already shows them.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // These match the first entry of each option list, so both dropdowns show a selection
            // even if the user never touches them.
            model.BackendProtocol = "tcp";
            model.HealthCheckType = "tcp";

            // Any exception from the certificate load is swallowed and replaced with an empty
            // list. The page still renders and the certificate picker is simply empty, and the
            // user sees no message about the failure.
            try
            {
                certificates = await CertificateService.GetAllAsync();
            }
            catch
            {
                certificates = Array.Empty<CertificateDto>();
            }
        }

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure, so only one error
        /// message shows at a time. It then builds the DTO, awaits the create call, and on success
        /// notifies and navigates. The early returns still pass through finally, which resets
        /// isSubmitting in every case.
        /// </summary>
        private async Task HandleSubmit()
        {
            isSubmitting = true;
            // Clearing the previous error first means a retry that succeeds, or fails differently,
            // never shows a stale message.
            errorMessage = null;

            try
            {
                // With the default 8443 this passes. If the spinner left 0 or 70000 in the model,
                // the message is set and nothing is sent.
                if (model.ListenPort < 1 || model.ListenPort > 65535)
                {
                    errorMessage = "Listen port must be between 1 and 65535";
                    return;
                }

                // IsNullOrWhiteSpace rejects null, "", and text made only of spaces such as "   ",
                // which would become empty after the Trim below.
                if (string.IsNullOrWhiteSpace(model.SniHostname))
                {
                    errorMessage = "SNI hostname is required";
                    return;
                }

                if (string.IsNullOrWhiteSpace(model.BackendHost))
                {
                    errorMessage = "Backend host is required";
                    return;
                }

                // This is what catches the model's starting BackendPort of 0 when the user never
                // fills in the port.
                if (model.BackendPort < 1 || model.BackendPort > 65535)
                {
                    errorMessage = "Backend port must be between 1 and 65535";
                    return;
                }

                // The arguments are positional, so their order must match the CreateSniRouteDto
                // constructor exactly. The certificate goes through only when TerminateTls is
                // true, the label becomes null when blank, and the final literal true is passed on
                // every create from this page.
                var dto = new CreateSniRouteDto(
                    model.ListenPort,
                    model.SniHostname.Trim(),
                    model.BackendHost.Trim(),
                    model.BackendPort,
                    model.BackendProtocol,
                    model.TerminateTls,
                    model.TerminateTls ? model.CertificateId : null,
                    model.IsDefault,
                    model.MaxConnections,
                    model.ConnectTimeoutSeconds,
                    model.TimeoutSeconds,
                    model.HealthCheckIntervalSeconds,
                    model.HealthCheckType,
                    string.IsNullOrWhiteSpace(model.Label) ? null : model.Label.Trim(),
                    true);

                // If this call throws, the notification and navigation are skipped and the catch
                // shows the message. The model keeps everything the user entered, so they can
                // correct it and submit again.
                await HaProxyService.CreateRouteAsync(dto);

                // The success toast is set to last 3000 milliseconds, which is three seconds.
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Created",
                    Detail = $"SNI route for '{model.SniHostname}' created successfully",
                    Duration = 3000
                });

                // Navigation happens only after CreateRouteAsync completes without throwing, so a
                // failed create keeps the user on this form.
                Navigation.NavigateTo("/sni-routes");
            }
            catch (Exception ex)
            {
                // Catches exceptions from both the DTO construction and the create call. The
                // exception's Message is prefixed for the sidebar alert, and no other detail is
                // shown.
                errorMessage = $"Failed to create route: {ex.Message}";
            }
            finally
            {
                // Runs after success, failure and the validation returns alike, so the button
                // always comes back. After a successful navigation the reset has no visible
                // effect.
                isSubmitting = false;
            }
        }

        /// <summary>
        /// Leaves for the route list without any confirmation. Nothing from the form is kept, and
        /// no service is called.
        /// </summary>
        private void Cancel()
        {
            Navigation.NavigateTo("/sni-routes");
        }

        /// <summary>
        /// A mutable holder for the form's values, separate from the DTO, so partial input can
        /// exist before validation. Nullable numbers mean the user left the field blank, and the
        /// DTO receives that null unchanged.
        /// </summary>
        private sealed class RouteFormModel
        {
            /// <summary>
            /// Starting at 8443 matches the placeholder and the example card, so a user who keeps
            /// the default passes the listen-port check without typing anything.
            /// </summary>
            public int ListenPort { get; set; } = 8443;
            public string SniHostname { get; set; } = "";
            public string BackendHost { get; set; } = "";
            /// <summary>
            /// Deliberately left at 0 by having no initializer, which fails the backend port check
            /// until the user sets a real value.
            /// </summary>
            public int BackendPort { get; set; }
            public string BackendProtocol { get; set; } = "tcp";
            public bool TerminateTls { get; set; }
            /// <summary>
            /// Only sent when TerminateTls is true. Otherwise HandleSubmit replaces it with null.
            /// </summary>
            public int? CertificateId { get; set; }
            public bool IsDefault { get; set; }
            public int? MaxConnections { get; set; }
            public int? ConnectTimeoutSeconds { get; set; }
            public int? TimeoutSeconds { get; set; }
            public int? HealthCheckIntervalSeconds { get; set; }
            public string HealthCheckType { get; set; } = "tcp";
            /// <summary>
            /// Starts as null. HandleSubmit sends null for null or blank text and the trimmed text
            /// otherwise.
            /// </summary>
            public string Label { get; set; }
        }

        /// <summary>
        /// A pair of a stored value and display text for the two dropdowns. The dropdowns find its
        /// properties by the names "Value" and "Label", so those names must not change.
        /// </summary>
        private sealed class OptionItem
        {
            public OptionItem(string value, string label)
            {
                Value = value;
                Label = label;
            }

            public string Value { get; set; }
            public string Label { get; set; }
        }

        /// <summary>
        /// Lets the class-level attribute choose interactive server rendering. Without it the form
        /// would render but none of its callbacks would run.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            /// <summary>
            /// Returns the framework's interactive server mode, so events from the browser are
            /// handled by this component instance on the server.
            /// </summary>
            public override IComponentRenderMode Mode => global::Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
        }
    }
}
#pragma warning restore 1591
