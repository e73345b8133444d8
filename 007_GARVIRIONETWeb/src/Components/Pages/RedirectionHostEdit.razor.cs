/*
 * Loads one redirection host by the route id, copies it into a private form model and renders an
 * edit form by hand with RenderTreeBuilder. The Radzen inputs write back through their
 * ValueChanged callbacks, either into that model or into a separate domain-names text field. While
 * loading, the page shows a spinner; afterwards it shows a not-found alert when no model was
 * built, or else the form with a sidebar of action, status and help cards. Saving splits the
 * domain text into lines, checks that source and target domains are present, builds an update DTO
 * and sends it, then notifies and navigates back to the list only when the service answers true. A
 * dialog can request a new certificate, after which the certificate list is fetched again and the
 * new certificate is selected.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using GARVIRIO.NET.Web.Components.Shared;
using Radzen;
using Radzen.Blazor;

namespace GARVIRIO.NET.Web.Components.Pages;

/// <summary>
/// Only authorized users reach the page, and the int constraint means a path such as
/// /redirection-hosts/edit/abc never matches this route, so Id is always a parsed integer here.
/// </summary>
[Authorize]
[Route("/redirection-hosts/edit/{id:int}")]
[RedirectionHostEdit.InteractiveServerRenderModeAttribute]
public class RedirectionHostEdit : ComponentBase
{
    /// <summary>
    /// Filled from the {id:int} route segment before OnInitializedAsync runs, and used both for the
    /// initial fetch and as the key passed to UpdateAsync.
    /// </summary>
    [Parameter]
    public int Id { get; set; }

    [Inject]
    private DialogService DialogService { get; set; } = null!;

    [Inject]
    private NotificationService NotificationService { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Called twice in this page's life at most paths: once for the initial certificate list and
    /// again after a certificate request dialog returns a new certificate.
    /// </summary>
    [Inject]
    private ICertificateClientService CertificateService { get; set; } = null!;

    [Inject]
    private IRedirectionHostClientService RedirectionHostService { get; set; } = null!;

    /// <summary>
    /// Stays null until a host is loaded. After loading, the render logic treats null as not found,
    /// and HandleSubmit returns at once when it is null.
    /// </summary>
    private RedirectionFormModel? model;
    /// <summary>
    /// Source domains are edited as one newline-separated string kept outside the model; they are
    /// joined on load and split back into an array only on submit.
    /// </summary>
    private string domainNamesText = "";
    /// <summary>
    /// Last list fetched from the certificate service; the dropdown reads certificateOptions, which
    /// is derived from it.
    /// </summary>
    private IEnumerable<CertificateDto>? certificates;
    /// <summary>
    /// Starts true so that the first render, which Blazor performs before the awaited loads finish,
    /// shows the spinner instead of the not-found alert.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// True while a save is in flight. It disables the save button and switches its label, so a
    /// second click cannot start a parallel update.
    /// </summary>
    private bool isSubmitting;
    /// <summary>
    /// Rendered only inside the actions card, so it is visible only in the form branch where model
    /// is not null.
    /// </summary>
    private string? errorMessage;

    /// <summary>
    /// Values must match the scheme strings stored on the host; the dropdown maps Label to the
    /// shown text and Value to model.ForwardScheme.
    /// </summary>
    private readonly List<SchemeOption> schemeOptions =
    [
        new("http", "http"),
        new("https", "https")
    ];

    /// <summary>
    /// Only these four codes can be picked. A host loaded with some other code keeps that number in
    /// the model, and it is sent back unchanged unless a new one is chosen.
    /// </summary>
    private readonly List<HttpCodeOption> httpCodeOptions =
    [
        new(301, "301 - Permanent Redirect"),
        new(302, "302 - Temporary Redirect"),
        new(307, "307 - Temporary (preserve method)"),
        new(308, "308 - Permanent (preserve method)")
    ];

    /// <summary>
    /// Starts empty so the certificate dropdown always has a non-null Data list, even when loading
    /// throws before the list is built.
    /// </summary>
    private List<CertificateOption> certificateOptions = [];

    /// <summary>
    /// The render tree is hand-written, so every Open call must be matched by a Close. Each
    /// sequence number is a fixed literal that Blazor's diffing uses to match frames between
    /// renders, so new frames need fresh unique literals rather than computed or reused ones.
    /// Frames inside conditional blocks keep their own numbers so a branch switching on or off is
    /// diffed correctly.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the document title through the framework's head outlet rather than
        // rendering text inside the page container.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "Edit Redirection Host - SolmeRex");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-container");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-header");
        builder.AddMarkupContent(8, "<div class=\"page-title\"><h2>Edit Redirection Host</h2>\n            <p class=\"text-muted\">Modify domain redirection settings</p></div>\n        ");
        builder.OpenComponent<RadzenButton>(9);
        builder.AddComponentParameter(10, "Text", "Cancel");
        builder.AddComponentParameter(11, "Icon", "close");
        builder.AddComponentParameter(12, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(13, "Variant", Variant.Flat);
        // Cancel only navigates away, so any edits held in the model are discarded without a
        // prompt.
        builder.AddComponentParameter(14, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.CloseComponent();
        builder.CloseElement();

        // Three states are checked in this order: still loading, then no model (the host came back
        // null or its fetch threw), then the editable form.
        if (isLoading)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "loading-container");
            builder.OpenComponent<RadzenProgressBarCircular>(17);
            builder.AddComponentParameter(18, "ShowValue", false);
            builder.AddComponentParameter(19, "Mode", ProgressBarMode.Indeterminate);
            builder.AddComponentParameter(20, "Size", ProgressBarCircularSize.Medium);
            builder.CloseComponent();
            builder.AddMarkupContent(21, "\n            ");
            builder.AddMarkupContent(22, "<span>Loading redirection host...</span>");
            builder.CloseElement();
        }
        else if (model is null)
        {
            // The alert text is fixed, so it reads the same whether the host was missing or the
            // fetch failed with an exception.
            builder.OpenComponent<RadzenAlert>(23);
            builder.AddComponentParameter(24, "AlertStyle", AlertStyle.Danger);
            builder.AddComponentParameter(25, "Shade", Shade.Darker);
            builder.AddComponentParameter(26, "class", "not-found-alert");
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenElement(28, "div");
                alert.AddAttribute(29, "class", "alert-content");
                alert.OpenComponent<RadzenIcon>(30);
                alert.AddComponentParameter(31, "Icon", "error");
                alert.AddComponentParameter(32, "class", "alert-icon");
                alert.CloseComponent();
                alert.AddMarkupContent(33, "\n                ");
                alert.OpenElement(34, "div");
                alert.AddMarkupContent(35, "<strong>Redirection Host Not Found</strong>\n                    ");
                alert.AddMarkupContent(36, "<p>The requested redirection host could not be found.</p>\n                    ");
                alert.OpenComponent<RadzenButton>(37);
                alert.AddComponentParameter(38, "Text", "Back to Redirection Hosts");
                alert.AddComponentParameter(39, "Icon", "arrow_back");
                alert.AddComponentParameter(40, "ButtonStyle", ButtonStyle.Light);
                alert.AddComponentParameter(41, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                alert.CloseComponent();
                alert.CloseElement();
                alert.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            // From here on model is known to be non-null, so the ValueChanged lambdas below
            // capture it and write to it directly.
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "form-layout");

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "form-main");

            builder.OpenComponent<RadzenFieldset>(46);
            builder.AddComponentParameter(47, "Text", "Source Details");
            builder.AddComponentParameter(48, "class", "form-section");
            builder.AddAttribute(49, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenElement(50, "div");
                section.AddAttribute(51, "class", "form-group");
                section.OpenComponent<RadzenLabel>(52);
                section.AddComponentParameter(53, "Text", "Source Domain Names *");
                section.AddComponentParameter(54, "Component", "domains");
                section.CloseComponent();
                section.AddMarkupContent(55, "\n                        ");
                section.OpenComponent<RadzenTextArea>(56);
                section.AddComponentParameter(57, "id", "domains");
                section.AddComponentParameter(58, "Rows", 3);
                section.AddComponentParameter(59, "Placeholder", "old.example.com\nlegacy.example.com");
                section.AddComponentParameter(60, "Style", "width: 100%;");
                // Bound to the page field, not the model, so typing here changes nothing in the
                // model; the text is split only when HandleSubmit runs.
                section.AddComponentParameter(61, "Value", domainNamesText);
                section.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, value => domainNamesText = value));
                // ValueExpression names the member being edited, as Blazor input binding expects
                // alongside Value and ValueChanged.
                section.AddComponentParameter(63, "ValueExpression", (Expression<Func<string>>)(() => domainNamesText));
                section.CloseComponent();
                section.AddMarkupContent(64, "\n                        ");
                section.AddMarkupContent(65, "<small class=\"form-hint\">One domain per line - these are the domains to redirect FROM</small>");
                section.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(66, "\n\n                \n                ");

            builder.OpenComponent<RadzenFieldset>(67);
            builder.AddComponentParameter(68, "Text", "Redirect Target");
            builder.AddComponentParameter(69, "class", "form-section");
            builder.AddAttribute(70, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenElement(71, "div");
                section.AddAttribute(72, "class", "form-row");

                section.OpenElement(73, "div");
                section.AddAttribute(74, "class", "form-group");
                section.AddAttribute(75, "style", "width: 140px;");
                section.OpenComponent<RadzenLabel>(76);
                section.AddComponentParameter(77, "Text", "Scheme *");
                section.AddComponentParameter(78, "Component", "scheme");
                section.CloseComponent();
                section.AddMarkupContent(79, "\n                            ");
                // Radzen looks up Label and Value on the option objects by the names given in
                // TextProperty and ValueProperty, so renaming those properties breaks the dropdown
                // display without a compile error.
                section.OpenComponent<RadzenDropDown<string>>(80);
                section.AddComponentParameter(81, "Data", schemeOptions);
                section.AddComponentParameter(82, "TextProperty", "Label");
                section.AddComponentParameter(83, "ValueProperty", "Value");
                section.AddComponentParameter(84, "Style", "width: 100%;");
                section.AddComponentParameter(85, "Value", model.ForwardScheme);
                section.AddComponentParameter(86, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.ForwardScheme = value));
                section.AddComponentParameter(87, "ValueExpression", (Expression<Func<string>>)(() => model.ForwardScheme));
                section.CloseComponent();
                section.CloseElement();
                section.AddMarkupContent(88, "\n                        ");

                section.OpenElement(89, "div");
                section.AddAttribute(90, "class", "form-group flex-1");
                section.OpenComponent<RadzenLabel>(91);
                section.AddComponentParameter(92, "Text", "Target Domain Name *");
                section.AddComponentParameter(93, "Component", "targetDomain");
                section.CloseComponent();
                section.AddMarkupContent(94, "\n                            ");
                section.OpenComponent<RadzenTextBox>(95);
                section.AddComponentParameter(96, "id", "targetDomain");
                section.AddComponentParameter(97, "Placeholder", "new.example.com");
                section.AddComponentParameter(98, "Style", "width: 100%;");
                section.AddComponentParameter(99, "Value", model.ForwardDomainName);
                section.AddComponentParameter(100, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.ForwardDomainName = value));
                section.AddComponentParameter(101, "ValueExpression", (Expression<Func<string>>)(() => model.ForwardDomainName));
                section.CloseComponent();
                section.CloseElement();

                section.CloseElement();
                section.AddMarkupContent(102, "\n\n                    ");

                section.OpenElement(103, "div");
                section.AddAttribute(104, "class", "form-group");
                section.OpenComponent<RadzenLabel>(105);
                section.AddComponentParameter(106, "Text", "HTTP Status Code *");
                section.AddComponentParameter(107, "Component", "httpCode");
                section.CloseComponent();
                section.AddMarkupContent(108, "\n                        ");
                // Typed as int so that the selected HttpCodeOption.Value flows straight into
                // ForwardHttpCode without any parsing.
                section.OpenComponent<RadzenDropDown<int>>(109);
                section.AddComponentParameter(110, "Data", httpCodeOptions);
                section.AddComponentParameter(111, "TextProperty", "Label");
                section.AddComponentParameter(112, "ValueProperty", "Value");
                section.AddComponentParameter(113, "Style", "width: 100%;");
                section.AddComponentParameter(114, "Value", model.ForwardHttpCode);
                section.AddComponentParameter(115, "ValueChanged", EventCallback.Factory.Create<int>(this, value => model.ForwardHttpCode = value));
                section.AddComponentParameter(116, "ValueExpression", (Expression<Func<int>>)(() => model.ForwardHttpCode));
                section.CloseComponent();
                section.CloseElement();
                section.AddMarkupContent(117, "\n\n                    ");

                section.OpenElement(118, "div");
                section.AddAttribute(119, "class", "form-group checkbox-group");
                // The label that follows points at this checkbox through its Component parameter,
                // which matches the Name given here.
                section.OpenComponent<RadzenCheckBox<bool>>(120);
                section.AddComponentParameter(121, "Name", "preservePath");
                section.AddComponentParameter(122, "Value", model.PreservePath);
                section.AddComponentParameter(123, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => model.PreservePath = value));
                section.AddComponentParameter(124, "ValueExpression", (Expression<Func<bool>>)(() => model.PreservePath));
                section.CloseComponent();
                section.AddMarkupContent(125, "\n                        ");
                section.OpenComponent<RadzenLabel>(126);
                section.AddComponentParameter(127, "Text", "Preserve URL Path");
                section.AddComponentParameter(128, "Component", "preservePath");
                section.AddComponentParameter(129, "class", "checkbox-label");
                section.CloseComponent();
                section.AddMarkupContent(130, "\n                        ");
                section.AddMarkupContent(131, "<small class=\"form-hint ms-4\">e.g., /page redirects to /page on target</small>");
                section.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(132, "\n\n                \n                ");

            // The certificate choice and the forced-SSL flag are both sent on save whatever
            // forward scheme is selected; nothing here couples them to that scheme.
            builder.OpenComponent<RadzenFieldset>(133);
            builder.AddComponentParameter(134, "Text", "SSL");
            builder.AddComponentParameter(135, "class", "form-section");
            builder.AddAttribute(136, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenElement(137, "div");
                section.AddAttribute(138, "class", "form-group");
                section.OpenComponent<RadzenLabel>(139);
                section.AddComponentParameter(140, "Text", "SSL Certificate");
                section.AddComponentParameter(141, "Component", "certificate");
                section.CloseComponent();
                section.AddMarkupContent(142, "\n                        ");
                section.OpenElement(143, "div");
                section.AddAttribute(144, "class", "certificate-row");
                // Certificate ids travel as strings in the dropdown and in the model; HandleSubmit
                // turns them back into an int.
                section.OpenComponent<RadzenDropDown<string>>(145);
                section.AddComponentParameter(146, "Data", certificateOptions);
                section.AddComponentParameter(147, "TextProperty", "Label");
                section.AddComponentParameter(148, "ValueProperty", "Value");
                section.AddComponentParameter(149, "Style", "flex: 1;");
                // AllowClear lets the user choose no certificate, which leaves CertificateId empty
                // or null and brings back the Request New button on the next render.
                section.AddComponentParameter(150, "AllowClear", true);
                section.AddComponentParameter(151, "Placeholder", "None");
                section.AddComponentParameter(152, "Value", model.CertificateId);
                section.AddComponentParameter(153, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.CertificateId = value));
                section.AddComponentParameter(154, "ValueExpression", (Expression<Func<string?>>)(() => model.CertificateId));
                section.CloseComponent();
                // The request button appears only while no certificate is selected. For example, a
                // host loaded without a certificate gets an empty-string CertificateId, so the
                // button shows straight after loading.
                if (string.IsNullOrEmpty(model.CertificateId))
                {
                    section.OpenComponent<RadzenButton>(155);
                    section.AddComponentParameter(156, "Text", "Request New");
                    section.AddComponentParameter(157, "Icon", "add");
                    section.AddComponentParameter(158, "ButtonStyle", ButtonStyle.Secondary);
                    section.AddComponentParameter(159, "Variant", Variant.Outlined);
                    section.AddComponentParameter(160, "Size", ButtonSize.Small);
                    section.AddComponentParameter(161, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCertificateRequestDialog));
                    section.CloseComponent();
                }
                section.CloseElement();
                section.CloseElement();
                section.AddMarkupContent(162, "\n\n                    ");

                section.OpenElement(163, "div");
                section.AddAttribute(164, "class", "form-group checkbox-group");
                section.OpenComponent<RadzenCheckBox<bool>>(165);
                section.AddComponentParameter(166, "Name", "sslForced");
                section.AddComponentParameter(167, "Value", model.SslForced);
                section.AddComponentParameter(168, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => model.SslForced = value));
                section.AddComponentParameter(169, "ValueExpression", (Expression<Func<bool>>)(() => model.SslForced));
                section.CloseComponent();
                section.AddMarkupContent(170, "\n                        ");
                section.OpenComponent<RadzenLabel>(171);
                section.AddComponentParameter(172, "Text", "Force SSL (HTTP to HTTPS redirect)");
                section.AddComponentParameter(173, "Component", "sslForced");
                section.AddComponentParameter(174, "class", "checkbox-label");
                section.CloseComponent();
                section.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(175, "\n\n                \n                ");

            // BlockExploits and Enabled are sent as they stand. Enabled also drives the status
            // card in the sidebar.
            builder.OpenComponent<RadzenFieldset>(176);
            builder.AddComponentParameter(177, "Text", "Options");
            builder.AddComponentParameter(178, "class", "form-section");
            builder.AddAttribute(179, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenElement(180, "div");
                section.AddAttribute(181, "class", "form-group checkbox-group");
                section.OpenComponent<RadzenCheckBox<bool>>(182);
                section.AddComponentParameter(183, "Name", "blockExploits");
                section.AddComponentParameter(184, "Value", model.BlockExploits);
                section.AddComponentParameter(185, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => model.BlockExploits = value));
                section.AddComponentParameter(186, "ValueExpression", (Expression<Func<bool>>)(() => model.BlockExploits));
                section.CloseComponent();
                section.AddMarkupContent(187, "\n                        ");
                section.OpenComponent<RadzenLabel>(188);
                section.AddComponentParameter(189, "Text", "Block Common Exploits");
                section.AddComponentParameter(190, "Component", "blockExploits");
                section.AddComponentParameter(191, "class", "checkbox-label");
                section.CloseComponent();
                section.CloseElement();
                section.AddMarkupContent(192, "\n\n                    ");

                section.OpenElement(193, "div");
                section.AddAttribute(194, "class", "form-group checkbox-group");
                section.OpenComponent<RadzenCheckBox<bool>>(195);
                section.AddComponentParameter(196, "Name", "enabled");
                section.AddComponentParameter(197, "Value", model.Enabled);
                section.AddComponentParameter(198, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => model.Enabled = value));
                section.AddComponentParameter(199, "ValueExpression", (Expression<Func<bool>>)(() => model.Enabled));
                section.CloseComponent();
                section.AddMarkupContent(200, "\n                        ");
                section.OpenComponent<RadzenLabel>(201);
                section.AddComponentParameter(202, "Text", "Enabled");
                section.AddComponentParameter(203, "Component", "enabled");
                section.AddComponentParameter(204, "class", "checkbox-label");
                section.CloseComponent();
                section.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(205, "\n\n                \n                ");

            builder.OpenComponent<RadzenFieldset>(206);
            builder.AddComponentParameter(207, "Text", "Advanced");
            builder.AddComponentParameter(208, "class", "form-section collapsible");
            builder.AddComponentParameter(209, "AllowCollapse", true);
            // Starts collapsed, but the custom configuration is still loaded into the model and
            // sent on save whether or not the section is opened.
            builder.AddComponentParameter(210, "Collapsed", true);
            builder.AddAttribute(211, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenElement(212, "div");
                section.AddAttribute(213, "class", "form-group");
                section.OpenComponent<RadzenLabel>(214);
                section.AddComponentParameter(215, "Text", "Custom Nginx Configuration");
                section.AddComponentParameter(216, "Component", "advancedConfig");
                section.CloseComponent();
                section.AddMarkupContent(217, "\n                        ");
                section.OpenComponent<RadzenTextArea>(218);
                section.AddComponentParameter(219, "id", "advancedConfig");
                section.AddComponentParameter(220, "Rows", 6);
                section.AddComponentParameter(221, "Placeholder", "# Custom nginx directives");
                section.AddComponentParameter(222, "Style", "width: 100%; font-family: 'JetBrains Mono', monospace;");
                section.AddComponentParameter(223, "Value", model.AdvancedConfig);
                section.AddComponentParameter(224, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.AdvancedConfig = value));
                section.AddComponentParameter(225, "ValueExpression", (Expression<Func<string?>>)(() => model.AdvancedConfig));
                section.CloseComponent();
                section.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.AddMarkupContent(226, "\n\n            \n            ");

            // The sidebar is sticky on wide screens. Below 1024px the media queries in the style
            // block move it above the form and make it static.
            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "form-sidebar");

            builder.OpenComponent<RadzenCard>(229);
            builder.AddComponentParameter(230, "class", "actions-card");
            builder.AddAttribute(231, "ChildContent", (RenderFragment)(card =>
            {
                card.AddMarkupContent(232, "<h4>Actions</h4>\n                    ");
                card.OpenComponent<RadzenButton>(233);
                // Label and icon change while isSubmitting is true, and the same flag drives
                // Disabled and IsBusy.
                card.AddComponentParameter(234, "Text", isSubmitting ? "Saving..." : "Save Changes");
                card.AddComponentParameter(235, "Icon", isSubmitting ? "" : "save");
                card.AddComponentParameter(236, "ButtonStyle", ButtonStyle.Primary);
                // HandleSubmit is async. The EventCallback re-renders once the handler first
                // awaits and again when it completes, which is what makes the Saving state
                // visible.
                card.AddComponentParameter(237, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
                card.AddComponentParameter(238, "Disabled", isSubmitting);
                card.AddComponentParameter(239, "IsBusy", isSubmitting);
                card.AddComponentParameter(240, "Style", "width: 100%;");
                card.AddComponentParameter(241, "class", "mb-2");
                card.CloseComponent();
                card.AddMarkupContent(242, "\n                    ");
                card.OpenComponent<RadzenButton>(243);
                card.AddComponentParameter(244, "Text", "Cancel");
                card.AddComponentParameter(245, "ButtonStyle", ButtonStyle.Light);
                card.AddComponentParameter(246, "Variant", Variant.Flat);
                card.AddComponentParameter(247, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                card.AddComponentParameter(248, "Style", "width: 100%;");
                card.CloseComponent();
                // This message comes from validation, failed or throwing updates, or a certificate
                // load that threw after the model was already built.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    card.OpenComponent<RadzenAlert>(249);
                    card.AddComponentParameter(250, "AlertStyle", AlertStyle.Danger);
                    card.AddComponentParameter(251, "Shade", Shade.Darker);
                    card.AddComponentParameter(252, "AllowClose", true);
                    // Closing the alert clears the message, and the EventCallback then re-renders
                    // the card without it.
                    card.AddComponentParameter(253, "Close", EventCallback.Factory.Create(this, () => { errorMessage = null; }));
                    card.AddComponentParameter(254, "class", "mt-3");
                    card.AddAttribute(255, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.AddContent(256, errorMessage);
                    }));
                    card.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(257, "\n\n                ");

            // Shows the current, unsaved Enabled value from the model, not what is stored on the
            // server.
            builder.OpenComponent<RadzenCard>(258);
            builder.AddComponentParameter(259, "class", "status-card mt-3");
            builder.AddAttribute(260, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(261, "div");
                card.AddAttribute(262, "class", "info-header");
                card.OpenComponent<RadzenIcon>(263);
                // Reads model.Enabled during render, so toggling the Enabled checkbox changes this
                // icon and the badge below at once, before anything is saved.
                card.AddComponentParameter(264, "Icon", model.Enabled ? "check_circle" : "cancel");
                card.CloseComponent();
                card.AddMarkupContent(265, "\n                        ");
                card.AddMarkupContent(266, "<span>Status</span>");
                card.CloseElement();
                card.AddMarkupContent(267, "\n                    ");
                card.OpenElement(268, "div");
                card.AddAttribute(269, "class", "status-display");
                if (model.Enabled)
                {
                    card.OpenComponent<RadzenBadge>(270);
                    card.AddComponentParameter(271, "Text", "Active");
                    card.AddComponentParameter(272, "BadgeStyle", BadgeStyle.Success);
                    card.CloseComponent();
                    card.AddMarkupContent(273, "\n                            ");
                    card.AddMarkupContent(274, "<span class=\"status-text\">Redirection is active</span>");
                }
                else
                {
                    card.OpenComponent<RadzenBadge>(275);
                    card.AddComponentParameter(276, "Text", "Inactive");
                    card.AddComponentParameter(277, "BadgeStyle", BadgeStyle.Secondary);
                    card.CloseComponent();
                    card.AddMarkupContent(278, "\n                            ");
                    card.AddMarkupContent(279, "<span class=\"status-text\">Redirection is disabled</span>");
                }
                card.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(280, "\n\n                ");

            // Static help text; it does not react to the code that is currently selected.
            builder.OpenComponent<RadzenCard>(281);
            builder.AddComponentParameter(282, "class", "info-card mt-3");
            builder.AddAttribute(283, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(284, "div");
                card.AddAttribute(285, "class", "info-header");
                card.OpenComponent<RadzenIcon>(286);
                card.AddComponentParameter(287, "Icon", "redo");
                card.CloseComponent();
                card.AddMarkupContent(288, "\n                        ");
                card.AddMarkupContent(289, "<span>HTTP Codes</span>");
                card.CloseElement();
                card.AddMarkupContent(290, "\n                    ");
                card.AddMarkupContent(291, "<div class=\"info-content\"><p><strong>301:</strong> Permanent redirect (SEO friendly)</p>\n                        <p><strong>302:</strong> Temporary redirect</p>\n                        <p><strong>307/308:</strong> Preserve HTTP method</p></div>");
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(292, "\n\n");
        // The stylesheet is emitted as raw markup after the page container on every render, in the
        // loading, not-found and form states alike.
        builder.AddMarkupContent(293, """
            <style>
                .page-container {
                    padding: 1.5rem;
                    max-width: 1400px;
                    margin: 0 auto;
                }

                .page-header {
                    display: flex;
                    justify-content: space-between;
                    align-items: flex-start;
                    margin-bottom: 1.5rem;
                    flex-wrap: wrap;
                    gap: 1rem;
                }

                .page-title h2 {
                    margin: 0;
                    font-size: 1.75rem;
                    font-weight: 600;
                }

                .page-title .text-muted {
                    margin-top: 0.25rem;
                    opacity: 0.7;
                    font-size: 0.875rem;
                }

                .loading-container {
                    display: flex;
                    flex-direction: column;
                    align-items: center;
                    justify-content: center;
                    padding: 4rem;
                    gap: 1rem;
                    opacity: 0.7;
                }

                .not-found-alert {
                    max-width: 600px;
                }

                .alert-content {
                    display: flex;
                    gap: 1rem;
                    align-items: flex-start;
                }

                .alert-icon {
                    font-size: 2rem;
                }

                .alert-content p {
                    margin: 0.5rem 0 1rem;
                    opacity: 0.8;
                }

                /* Form Layout */
                .form-layout {
                    display: grid;
                    grid-template-columns: 1fr 320px;
                    gap: 1.5rem;
                    align-items: start;
                }

                .form-main {
                    display: flex;
                    flex-direction: column;
                    gap: 1rem;
                }

                /* Form Sections */
                .form-section {
                    border-radius: 12px !important;
                    border: 1px solid rgba(255, 255, 255, 0.1) !important;
                    background: rgba(30, 30, 46, 0.5) !important;
                }

                .form-section ::deep .rz-fieldset-legend {
                    font-weight: 500;
                    font-size: 0.9rem;
                    padding: 0 0.75rem;
                }

                .form-section ::deep .rz-fieldset-content {
                    padding: 1.25rem !important;
                }

                /* Form Groups */
                .form-group {
                    margin-bottom: 1rem;
                }

                .form-row {
                    display: flex;
                    gap: 1rem;
                    margin-bottom: 1rem;
                }

                .flex-1 { flex: 1; }

                .form-hint {
                    display: block;
                    font-size: 0.75rem;
                    opacity: 0.6;
                    margin-top: 0.25rem;
                }

                .checkbox-group {
                    display: flex;
                    align-items: center;
                    flex-wrap: wrap;
                    gap: 0.5rem;
                }

                .checkbox-label {
                    font-weight: normal;
                    cursor: pointer;
                }

                .certificate-row {
                    display: flex;
                    gap: 0.5rem;
                    align-items: flex-start;
                }

                /* Input Styling */
                .form-section ::deep .rz-textbox,
                .form-section ::deep .rz-textarea,
                .form-section ::deep .rz-dropdown {
                    background: rgba(255, 255, 255, 0.05) !important;
                    border: 1px solid rgba(255, 255, 255, 0.15) !important;
                    border-radius: 6px !important;
                }

                .form-section ::deep .rz-textbox:focus,
                .form-section ::deep .rz-textarea:focus,
                .form-section ::deep .rz-dropdown:focus-within {
                    border-color: #2196F3 !important;
                    box-shadow: 0 0 0 2px rgba(33, 150, 243, 0.15) !important;
                }

                /* Sidebar */
                .form-sidebar {
                    position: sticky;
                    top: 1rem;
                }

                .actions-card {
                    border-radius: 12px !important;
                    padding: 1.25rem !important;
                    background: rgba(30, 30, 46, 0.8) !important;
                    border: 1px solid rgba(255, 255, 255, 0.1) !important;
                }

                .actions-card h4 {
                    margin: 0 0 1rem;
                    font-size: 1rem;
                    font-weight: 500;
                }

                .status-card {
                    border-radius: 12px !important;
                    padding: 1rem !important;
                    background: rgba(30, 30, 46, 0.8) !important;
                    border: 1px solid rgba(255, 255, 255, 0.1) !important;
                }

                .status-display {
                    display: flex;
                    flex-direction: column;
                    gap: 0.5rem;
                }

                .status-text {
                    font-size: 0.8rem;
                    opacity: 0.7;
                }

                .info-card {
                    border-radius: 12px !important;
                    padding: 1rem !important;
                    background: rgba(33, 150, 243, 0.1) !important;
                    border: 1px solid rgba(33, 150, 243, 0.2) !important;
                }

                .info-header {
                    display: flex;
                    align-items: center;
                    gap: 0.5rem;
                    font-weight: 500;
                    margin-bottom: 0.75rem;
                    color: #2196F3;
                }

                .info-content {
                    font-size: 0.8rem;
                    opacity: 0.9;
                }

                .info-content p {
                    margin: 0 0 0.35rem;
                }

                .info-content p:last-child {
                    margin-bottom: 0;
                }

                /* Utilities */
                .mt-3 { margin-top: 1rem; }
                .mb-2 { margin-bottom: 0.5rem; }
                .ms-4 { margin-left: 1.5rem; }

                /* Mobile responsive */
                @media (max-width: 1024px) {
                    .form-layout {
                        grid-template-columns: 1fr;
                    }

                    .form-sidebar {
                        position: static;
                        order: -1;
                    }
                }

                @media (max-width: 768px) {
                    .page-container {
                        padding: 1rem;
                    }

                    .page-header {
                        flex-direction: column;
                        align-items: stretch;
                    }

                    .form-row {
                        flex-direction: column;
                    }

                    .certificate-row {
                        flex-direction: column;
                    }
                }
            </style>
            """);
    }

    /// <summary>
    /// Runs once per component instance. With interactive server rendering and the default
    /// prerendering, the interactive instance runs it again, so both fetches can happen twice per
    /// visit. The first await yields a render while isLoading is still true.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // A null answer is treated as not found and leaves model null; the certificate list is
            // still fetched afterwards.
            var host = await RedirectionHostService.GetByIdAsync(Id);
            if (host != null)
            {
                // Every editable field is copied here, so the initial values declared in
                // RedirectionFormModel are overwritten for a loaded host. CertificateId becomes
                // text: a null id gives an empty string and 12 gives "12".
                model = new RedirectionFormModel
                {
                    ForwardScheme = host.ForwardScheme,
                    ForwardDomainName = host.ForwardDomainName,
                    ForwardHttpCode = host.ForwardHttpCode,
                    PreservePath = host.PreservePath,
                    BlockExploits = host.BlockExploits,
                    AdvancedConfig = host.AdvancedConfig,
                    CertificateId = host.CertificateId?.ToString() ?? "",
                    SslForced = host.SslForced,
                    Enabled = host.Enabled
                };
                // For example, DomainNames [old.example.com, legacy.example.com] becomes the
                // two-line text "old.example.com\nlegacy.example.com", which is the form
                // HandleSubmit splits apart again.
                domainNamesText = string.Join("\n", host.DomainNames);
            }

            certificates = await CertificateService.GetAllAsync();
            // Each option pairs the certificate id as text with a label showing at most two
            // domains. For example, name web with domains a.com, b.com and c.com gives "web
            // (a.com, b.com...)", while a single domain x.com gives "web (x.com)". A null result
            // from the service yields an empty list.
            certificateOptions = certificates?.Select(c => new CertificateOption(
                c.Id.ToString(),
                $"{c.Name} ({string.Join(", ", c.DomainNames.Take(2))}{(c.DomainNames.Count() > 2 ? "..." : "")})")).ToList() ?? [];
        }
        catch (Exception ex)
        {
            // Either fetch can end up here. If the host fetch threw, model is still null and the
            // page shows the not-found alert; if the certificate fetch threw, the form shows with
            // this message in the actions card.
            errorMessage = $"Failed to load redirection host: {ex.Message}";
        }
        finally
        {
            // Cleared in finally so the spinner ends whether the loads succeeded, returned
            // nothing, or threw.
            isLoading = false;
        }
    }

    /// <summary>
    /// Validates the text inputs, maps the model to an UpdateRedirectionHostDto, sends it, and on
    /// success notifies the user and leaves the page. Every failure path keeps the user on the form
    /// with errorMessage set.
    /// </summary>
    private async Task HandleSubmit()
    {
        // Guards the click path; the save button is rendered only when a model exists.
        if (model is null) return;

        isSubmitting = true;
        // Clearing the previous message first means only the outcome of this attempt is shown.
        errorMessage = null;

        try
        {
            // Splits on '\n' and trims each entry, so Windows line endings and blank or space-only
            // lines drop out. For example, "a.com\r\n\r\n  b.com " yields [a.com, b.com].
            // Duplicates and domain format are not checked here.
            var domainNames = domainNamesText
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();

            // Validation returns before any service call, and the finally block below still resets
            // isSubmitting.
            if (domainNames.Length == 0)
            {
                errorMessage = "At least one domain name is required";
                return;
            }

            // The target domain is the only model field checked here; the scheme and code come
            // from dropdowns already holding the host's values.
            if (string.IsNullOrWhiteSpace(model.ForwardDomainName))
            {
                errorMessage = "Target domain name is required";
                return;
            }

            // CertificateId maps an empty or null selection to 0 and otherwise parses the option
            // string, so "12" becomes 12. A non-numeric string would throw FormatException and be
            // caught below.
            var dto = new UpdateRedirectionHostDto(
                DomainNames: domainNames,
                ForwardScheme: model.ForwardScheme,
                ForwardDomainName: model.ForwardDomainName,
                ForwardHttpCode: model.ForwardHttpCode,
                PreservePath: model.PreservePath,
                BlockExploits: model.BlockExploits,
                AdvancedConfig: model.AdvancedConfig,
                Enabled: model.Enabled,
                CertificateId: !string.IsNullOrEmpty(model.CertificateId) ? int.Parse(model.CertificateId) : 0,
                SslForced: model.SslForced);

            // UpdateAsync signals failure by returning false rather than by throwing, so failure
            // is handled both here and in the catch block; either way the message ends up in the
            // actions card.
            if (!await RedirectionHostService.UpdateAsync(Id, dto))
            {
                errorMessage = "Failed to update redirection host: the API returned an error. Check the API logs.";
                return;
            }

            // Raised before navigating away; Radzen reads Duration in milliseconds, so this toast
            // lasts three seconds.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Saved",
                Detail = "Redirection host updated successfully",
                Duration = 3000
            });

            // Reached only when UpdateAsync answers true. On failure the user stays
            // on the form, keeps the edits, and sees the message in the actions card.
            Navigation.NavigateTo("/redirection-hosts");
        }
        catch (Exception ex)
        {
            // Catches service exceptions and any parse error from the DTO mapping; the edits stay
            // in place so the user can try again.
            errorMessage = $"Failed to update redirection host: {ex.Message}";
        }
        finally
        {
            // Reset in finally so every path, including the early validation returns, re-enables
            // the save button.
            isSubmitting = false;
        }
    }

    /// <summary>
    /// Shared by both Cancel buttons and the not-found alert's back button; it does not check for
    /// unsaved changes.
    /// </summary>
    private void Cancel()
    {
        Navigation.NavigateTo("/redirection-hosts");
    }

    /// <summary>
    /// Opens the certificate request dialog with the current source domain text. When the dialog
    /// closes with a CertificateDto, the method reloads the certificate options and selects the new
    /// certificate.
    /// </summary>
    private async Task ShowCertificateRequestDialog()
    {
        // DomainNames is passed as the raw newline-separated text, not the split array. Closing
        // with Esc or an overlay click gives a result that is not a CertificateDto, so nothing
        // changes.
        var result = await DialogService.OpenAsync<CertificateRequestDialog>(
            "Request SSL Certificate",
            new Dictionary<string, object>
            {
                { "DomainNames", domainNamesText }
            },
            new DialogOptions { Width = "500px", CloseDialogOnEsc = true, CloseDialogOnOverlayClick = true });

        if (result is CertificateDto newCert)
        {
            // The full list is fetched again rather than appending newCert, so the dropdown shows
            // whatever the service now returns. The label format matches the one built in
            // OnInitializedAsync.
            certificates = await CertificateService.GetAllAsync();
            certificateOptions = certificates?.Select(c => new CertificateOption(
                c.Id.ToString(),
                $"{c.Name} ({string.Join(", ", c.DomainNames.Take(2))}{(c.DomainNames.Count() > 2 ? "..." : "")})")).ToList() ?? [];

            if (model is not null)
            {
                // Once the new id is selected, CertificateId is no longer empty, so the Request
                // New button disappears on the re-render that follows the handler.
                model.CertificateId = newCert.Id.ToString();
            }
        }
    }

    /// <summary>
    /// Mutable view state bound directly to the inputs. It is built only from a loaded host, and
    /// every property is assigned at that point.
    /// </summary>
    private sealed class RedirectionFormModel
    {
        public string ForwardScheme { get; set; } = "https";
        public string ForwardDomainName { get; set; } = "";
        public int ForwardHttpCode { get; set; } = 301;
        public bool PreservePath { get; set; }
        public bool BlockExploits { get; set; }
        public string? AdvancedConfig { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Kept as a string to match the dropdown's string values; an empty or null value means no
        /// certificate, which is sent as 0.
        /// </summary>
        public string? CertificateId { get; set; }
        public bool SslForced { get; set; }
    }

    /// <summary>
    /// Label is the shown text and Value the string stored in ForwardScheme; both are read by name
    /// through TextProperty and ValueProperty.
    /// </summary>
    private sealed class SchemeOption
    {
        public SchemeOption(string value, string label)
        {
            Value = value;
            Label = label;
        }

        public string Value { get; set; }
        public string Label { get; set; }
    }

    /// <summary>
    /// Same shape as SchemeOption but with an int Value, so it binds to ForwardHttpCode without
    /// conversion.
    /// </summary>
    private sealed class HttpCodeOption
    {
        public HttpCodeOption(int value, string label)
        {
            Value = value;
            Label = label;
        }

        public int Value { get; set; }
        public string Label { get; set; }
    }

    /// <summary>
    /// Value is the certificate id as text, matching model.CertificateId; Label is the
    /// name-and-domains text built in OnInitializedAsync.
    /// </summary>
    private sealed class CertificateOption
    {
        public CertificateOption(string value, string label)
        {
            Value = value;
            Label = label;
        }

        public string Value { get; set; }
        public string Label { get; set; }
    }

    /// <summary>
    /// Gives this class-based page interactive server rendering.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Returns the framework's InteractiveServer mode; the attribute carrying it is applied to
        /// this page at the top of the class.
        /// </summary>
        public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
    }
}
