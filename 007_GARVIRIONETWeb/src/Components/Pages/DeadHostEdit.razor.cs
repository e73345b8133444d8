/*
 * Renders and runs an edit form for one 404 host, chosen by the integer id in the route.
 * OnInitializedAsync fetches the host and the certificate list. It fills the form state from them,
 * and BuildRenderTree then shows a spinner, a not-found alert or the form, depending on isLoading
 * and model. Edits go through two-way bindings into model and domainNamesText. HandleSubmit turns
 * that state into an UpdateDeadHostDto, sends it, then notifies and leaves the page.
 * ShowCertificateDialog can create a certificate, reload the dropdown options and select the new
 * one.
 */
#pragma warning disable 1591

namespace GARVIRIO.NET.Web.Components.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.JSInterop;
    using Radzen;
    using Radzen.Blazor;
    using Radzen.Blazor.Rendering;
    using GARVIRIO.NET.Shared.DTOs;
    using GARVIRIO.NET.Shared.Models;
    using GARVIRIO.NET.Web.Services;

    [Authorize]
    [Route("/dead-hosts/edit/{id:int}")]
    [DeadHostEdit.InteractiveServerRenderModeAttribute]
    public class DeadHostEdit : ComponentBase
    {
        /// <summary>
        /// Holds the certificate choice and the enabled flag being edited. It stays null until a
        /// host is found, and a null value selects the not-found branch when rendering. It also
        /// makes HandleSubmit return without doing anything.
        /// </summary>
        private DeadHostFormModel? model;
        /// <summary>
        /// The host's domain names as one newline-separated string, kept outside model because the
        /// text area binds to a single string. It is joined from the host's list on load and split
        /// back into an array on submit.
        /// </summary>
        private string domainNamesText = "";
        /// <summary>
        /// The last certificate list fetched by LoadCertificates. The dropdown reads
        /// certificateOptions instead, which is built from this list.
        /// </summary>
        private IEnumerable<CertificateDto>? certificates;
        /// <summary>
        /// True only while HandleSubmit runs. The Save button reads it to switch its text and icon
        /// and to turn disabled and busy.
        /// </summary>
        private bool isSubmitting;
        /// <summary>
        /// Starts true so the first render, which can happen before OnInitializedAsync finishes,
        /// shows the spinner rather than the not-found alert. It is cleared in a finally block, so
        /// loading always ends even if a fetch throws.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Message shown in a dismissible alert in the actions card. Null or empty hides the alert.
        /// It is only rendered in the form branch, so it does not appear while loading or when the
        /// host was not found.
        /// </summary>
        private string? errorMessage;
        /// <summary>
        /// Starts as an empty list so the dropdown always has a non-null Data source, even before
        /// certificates load or if loading fails.
        /// </summary>
        private List<CertificateOption> certificateOptions = new();

        /// <summary>
        /// The services below are filled by dependency injection before any lifecycle method runs.
        /// The null-forgiving initialisers only silence nullable warnings.
        /// </summary>
        [Inject] private NotificationService NotificationService { get; set; } = null!;
        [Inject] private DialogService DialogService { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private ICertificateClientService CertificateService { get; set; } = null!;
        [Inject] private IDeadHostClientService DeadHostService { get; set; } = null!;

        /// <summary>
        /// Bound from the {id:int} route segment. Non-integer URLs do not match this route, so the
        /// page always receives a whole number. It is read in OnInitializedAsync to fetch the host
        /// and in HandleSubmit to address the update.
        /// </summary>
        [Parameter] public int Id { get; set; }

        /// <summary>
        /// Editable fields besides the domain names. CertificateId is a string because the dropdown
        /// binds string values, and an empty string stands for no certificate. Enabled defaults to
        /// true but is overwritten from the loaded host.
        /// </summary>
        private sealed class DeadHostFormModel
        {
            public string CertificateId { get; set; } = "";
            public bool Enabled { get; set; } = true;
        }

        /// <summary>
        /// One dropdown entry. The dropdown finds these members by the names "Label" and "Value"
        /// passed as TextProperty and ValueProperty, so renaming either property breaks the list's
        /// text or its selected value.
        /// </summary>
        private sealed class CertificateOption
        {
            /// <summary>
            /// The certificate id as text. The selected option's Value is written into
            /// model.CertificateId.
            /// </summary>
            public string Value { get; set; }
            public string Label { get; set; }

            public CertificateOption(string value, string label)
            {
                Value = value;
                Label = label;
            }
        }

        /// <summary>
        /// Applied to the page so it runs in interactive server mode, which lets the button clicks,
        /// bindings and dialog callbacks below reach this instance.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
        }

        /// <summary>
        /// Builds the page in three states, chosen in order: loading, host missing, or the full
        /// form. The title and the header with its Cancel button are emitted in every state. The
        /// integer before each call is a fixed sequence number that Blazor uses to match elements
        /// between renders, so each must stay unique and unchanged when the output is edited.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Edit 404 Host - SolmeRex")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "page-container");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "page-header");
            builder.AddMarkupContent(8, "<div class=\"page-title\"><h2>Edit 404 Host</h2>\r\n            <p class=\"text-muted\">Modify 404 page configuration for your domains</p></div>\r\n        ");
            builder.OpenComponent<RadzenButton>(9);
            builder.AddComponentParameter(10, "Text", "Cancel");
            builder.AddComponentParameter(11, "Icon", "close");
            builder.AddComponentParameter(12, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(13, "Variant", Variant.Flat);
            // This Cancel button sits in the header, so the user can leave in all three states,
            // including while loading.
            builder.AddComponentParameter(14, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.CloseComponent();
            builder.CloseElement();

            // isLoading must be tested before model, because model is also null while loading.
            // Testing model first would flash the not-found alert on the first render.
            if (isLoading)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "loading-container");
                builder.OpenComponent<RadzenProgressBarCircular>(17);
                builder.AddComponentParameter(18, "ShowValue", false);
                builder.AddComponentParameter(19, "Mode", ProgressBarMode.Indeterminate);
                builder.AddComponentParameter(20, "Size", ProgressBarCircularSize.Medium);
                builder.CloseComponent();
                builder.AddMarkupContent(21, "\r\n            ");
                builder.AddMarkupContent(22, "<span>Loading 404 host...</span>");
                builder.CloseElement();
            }
            else if (model == null)
            {
                // Reached once loading has finished and model is still null. That happens when
                // GetByIdAsync returned null or threw before model was assigned.
                builder.OpenComponent<RadzenAlert>(23);
                builder.AddComponentParameter(24, "AlertStyle", AlertStyle.Danger);
                builder.AddComponentParameter(25, "Shade", Shade.Lighter);
                builder.AddComponentParameter(26, "class", "not-found-alert");
                builder.AddAttribute(27, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenElement(28, "div");
                    alert.AddAttribute(29, "class", "alert-content");
                    alert.OpenComponent<RadzenIcon>(30);
                    alert.AddComponentParameter(31, "Icon", "error");
                    alert.AddComponentParameter(32, "class", "alert-icon");
                    alert.CloseComponent();
                    alert.AddMarkupContent(33, "\r\n                ");
                    alert.OpenElement(34, "div");
                    alert.AddMarkupContent(35, "<strong>404 Host Not Found</strong>\r\n                    ");
                    alert.AddMarkupContent(36, "<p>The requested 404 host could not be found.</p>\r\n                    ");
                    alert.OpenComponent<RadzenButton>(37);
                    alert.AddComponentParameter(38, "Text", "Back to 404 Hosts");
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
                // Form branch: model is non-null here, so the closures below dereference it
                // without checks.
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "form-layout");

                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "form-main");

                builder.OpenComponent<RadzenFieldset>(46);
                builder.AddComponentParameter(47, "Text", "Domain Details");
                builder.AddComponentParameter(48, "class", "form-section");
                builder.AddAttribute(49, "ChildContent", (RenderFragment)(section =>
                {
                    section.OpenElement(50, "div");
                    section.AddAttribute(51, "class", "form-group");
                    section.OpenComponent<RadzenLabel>(52);
                    section.AddComponentParameter(53, "Text", "Domain Names *");
                    section.AddComponentParameter(54, "Component", "domains");
                    section.CloseComponent();
                    section.AddMarkupContent(55, "\r\n                        ");
                    // Two-way binding on the domain text. Value feeds the current text,
                    // ValueChanged writes edits back into domainNamesText, and ValueExpression
                    // names the bound field for form infrastructure. The placeholder's line break
                    // shows the one-domain-per-line format that HandleSubmit expects when it
                    // splits on newlines.
                    section.OpenComponent<RadzenTextArea>(56);
                    section.AddComponentParameter(57, "id", "domains");
                    section.AddComponentParameter(58, "Rows", 3);
                    section.AddComponentParameter(59, "Placeholder", "unused.example.com\nparked.example.com");
                    section.AddComponentParameter(60, "Style", "width: 100%;");
                    section.AddComponentParameter(61, "Value", domainNamesText);
                    section.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { domainNamesText = value; }));
                    section.AddComponentParameter(63, "ValueExpression", (Expression<Func<string>>)(() => domainNamesText));
                    section.CloseComponent();
                    section.AddMarkupContent(64, "\r\n                        ");
                    section.AddMarkupContent(65, "<small class=\"form-hint\">One domain per line - these domains will serve 404 pages</small>");
                    section.CloseElement();
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(66, "\r\n\r\n                \r\n                ");

                builder.OpenComponent<RadzenFieldset>(67);
                builder.AddComponentParameter(68, "Text", "SSL");
                builder.AddComponentParameter(69, "class", "form-section");
                builder.AddAttribute(70, "ChildContent", (RenderFragment)(section =>
                {
                    section.OpenElement(71, "div");
                    section.AddAttribute(72, "class", "form-group");
                    section.OpenComponent<RadzenLabel>(73);
                    section.AddComponentParameter(74, "Text", "SSL Certificate");
                    section.AddComponentParameter(75, "Component", "certificate");
                    section.CloseComponent();
                    section.AddMarkupContent(76, "\r\n                        ");
                    section.OpenElement(77, "div");
                    section.AddAttribute(78, "class", "cert-row");
                    // The dropdown lists certificateOptions, shows each Label and stores the
                    // chosen Value as a string in model.CertificateId. The "None" placeholder
                    // shows while no certificate is chosen.
                    section.OpenComponent<RadzenDropDown<string>>(79);
                    section.AddComponentParameter(80, "Data", certificateOptions);
                    section.AddComponentParameter(81, "TextProperty", "Label");
                    section.AddComponentParameter(82, "ValueProperty", "Value");
                    section.AddComponentParameter(83, "Style", "flex: 1;");
                    section.AddComponentParameter(84, "AllowClear", true);
                    section.AddComponentParameter(85, "Placeholder", "None");
                    section.AddComponentParameter(86, "Value", model.CertificateId);
                    // Writing through model is safe because this fragment only renders in the
                    // branch where model is non-null. Because the callback is created with this as
                    // receiver, the page re-renders after a change, which updates the Request New
                    // button below.
                    section.AddComponentParameter(87, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { model.CertificateId = value; }));
                    section.AddComponentParameter(88, "ValueExpression", (Expression<Func<string>>)(() => model.CertificateId));
                    section.CloseComponent();
                    // The Request New button appears only when no certificate is chosen. Picking
                    // one hides it on the next render, and clearing the dropdown brings it back.
                    if (string.IsNullOrEmpty(model.CertificateId))
                    {
                        section.OpenComponent<RadzenButton>(89);
                        section.AddComponentParameter(90, "Text", "Request New");
                        section.AddComponentParameter(91, "Icon", "add");
                        section.AddComponentParameter(92, "ButtonStyle", ButtonStyle.Secondary);
                        section.AddComponentParameter(93, "Variant", Variant.Outlined);
                        section.AddComponentParameter(94, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCertificateDialog));
                        section.CloseComponent();
                    }
                    section.CloseElement();
                    section.AddMarkupContent(95, "\r\n                        ");
                    section.AddMarkupContent(96, "<small class=\"form-hint\">Optional: Serve 404 pages over HTTPS for these domains</small>");
                    section.CloseElement();
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(97, "\r\n\r\n                \r\n                ");

                builder.OpenComponent<RadzenFieldset>(98);
                builder.AddComponentParameter(99, "Text", "Options");
                builder.AddComponentParameter(100, "class", "form-section");
                builder.AddAttribute(101, "ChildContent", (RenderFragment)(section =>
                {
                    section.OpenElement(102, "div");
                    section.AddAttribute(103, "class", "form-group checkbox-group");
                    // Two-way binding for the enabled flag. The status card further down reads the
                    // same model.Enabled, so toggling here changes its icon and badge on the next
                    // render.
                    section.OpenComponent<RadzenCheckBox<bool>>(104);
                    section.AddComponentParameter(105, "Name", "enabled");
                    section.AddComponentParameter(106, "Value", model.Enabled);
                    section.AddComponentParameter(107, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { model.Enabled = value; }));
                    section.AddComponentParameter(108, "ValueExpression", (Expression<Func<bool>>)(() => model.Enabled));
                    section.CloseComponent();
                    section.AddMarkupContent(109, "\r\n                        ");
                    // Component "enabled" ties this label to the checkbox whose Name is "enabled",
                    // so clicking the label toggles the box.
                    section.OpenComponent<RadzenLabel>(110);
                    section.AddComponentParameter(111, "Text", "Enabled");
                    section.AddComponentParameter(112, "Component", "enabled");
                    section.AddComponentParameter(113, "class", "checkbox-label");
                    section.CloseComponent();
                    section.AddMarkupContent(114, "\r\n                        ");
                    section.AddMarkupContent(115, "<small class=\"form-hint ms-4\">Disabled hosts will not serve 404 pages</small>");
                    section.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(116, "\r\n\r\n            \r\n            ");

                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "form-sidebar");

                builder.OpenComponent<RadzenCard>(119);
                builder.AddComponentParameter(120, "class", "actions-card");
                builder.AddAttribute(121, "ChildContent", (RenderFragment)(card =>
                {
                    card.AddMarkupContent(122, "<h4>Actions</h4>\r\n                    ");
                    card.OpenComponent<RadzenButton>(123);
                    // Disabled and IsBusy follow isSubmitting. While HandleSubmit awaits the
                    // update, the button shows "Saving..." without an icon and cannot be clicked
                    // again.
                    card.AddComponentParameter(124, "Text", isSubmitting ? "Saving..." : "Save Changes");
                    card.AddComponentParameter(125, "Icon", isSubmitting ? "" : "save");
                    card.AddComponentParameter(126, "ButtonStyle", ButtonStyle.Primary);
                    card.AddComponentParameter(127, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
                    card.AddComponentParameter(128, "Disabled", isSubmitting);
                    card.AddComponentParameter(129, "IsBusy", isSubmitting);
                    card.AddComponentParameter(130, "Style", "width: 100%;");
                    card.AddComponentParameter(131, "class", "mb-2");
                    card.CloseComponent();
                    card.AddMarkupContent(132, "\r\n                    ");
                    card.OpenComponent<RadzenButton>(133);
                    card.AddComponentParameter(134, "Text", "Cancel");
                    card.AddComponentParameter(135, "ButtonStyle", ButtonStyle.Light);
                    card.AddComponentParameter(136, "Variant", Variant.Flat);
                    card.AddComponentParameter(137, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                    card.AddComponentParameter(138, "Style", "width: 100%;");
                    card.CloseComponent();
                    // The alert appears only when errorMessage has text. It can be set by a failed
                    // load, by validation, by a failed update or by an exception during submit.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        card.OpenComponent<RadzenAlert>(139);
                        card.AddComponentParameter(140, "AlertStyle", AlertStyle.Danger);
                        card.AddComponentParameter(141, "Shade", Shade.Lighter);
                        card.AddComponentParameter(142, "AllowClose", true);
                        // Closing the alert clears errorMessage. The callback is bound to this
                        // page, so the page re-renders and the alert disappears.
                        card.AddComponentParameter(143, "Close", EventCallback.Factory.Create(this, () => { errorMessage = null; }));
                        card.AddComponentParameter(144, "class", "mt-3");
                        card.AddAttribute(145, "ChildContent", (RenderFragment)(alert => alert.AddContent(146, errorMessage)));
                        card.CloseComponent();
                    }
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(147, "\r\n\r\n                ");

                builder.OpenComponent<RadzenCard>(148);
                builder.AddComponentParameter(149, "class", "status-card mt-3");
                builder.AddAttribute(150, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenElement(151, "div");
                    card.AddAttribute(152, "class", "info-header");
                    card.OpenComponent<RadzenIcon>(153);
                    // The status icon and the badge below both come from model.Enabled, so the
                    // card shows the unsaved checkbox state, not the state stored on the server.
                    card.AddComponentParameter(154, "Icon", model.Enabled ? "check_circle" : "cancel");
                    card.CloseComponent();
                    card.AddMarkupContent(155, "\r\n                        ");
                    card.AddMarkupContent(156, "<span>Status</span>");
                    card.CloseElement();
                    card.AddMarkupContent(157, "\r\n                    ");
                    card.OpenElement(158, "div");
                    card.AddAttribute(159, "class", "status-display");
                    // Enabled shows a green "Active" badge, and disabled shows a grey "Inactive"
                    // badge with its own caption.
                    if (model.Enabled)
                    {
                        card.OpenComponent<RadzenBadge>(160);
                        card.AddComponentParameter(161, "Text", "Active");
                        card.AddComponentParameter(162, "BadgeStyle", BadgeStyle.Success);
                        card.CloseComponent();
                        card.AddMarkupContent(163, "\r\n                            ");
                        card.AddMarkupContent(164, "<span class=\"status-text\">404 host is serving pages</span>");
                    }
                    else
                    {
                        card.OpenComponent<RadzenBadge>(165);
                        card.AddComponentParameter(166, "Text", "Inactive");
                        card.AddComponentParameter(167, "BadgeStyle", BadgeStyle.Secondary);
                        card.CloseComponent();
                        card.AddMarkupContent(168, "\r\n                            ");
                        card.AddMarkupContent(169, "<span class=\"status-text\">404 host is disabled</span>");
                    }
                    card.CloseElement();
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(170, "\r\n\r\n                ");

                builder.OpenComponent<RadzenCard>(171);
                builder.AddComponentParameter(172, "class", "info-card mt-3");
                builder.AddAttribute(173, "ChildContent", (RenderFragment)(card =>
                {
                    // Static explanatory card. It reads no state, so its content is the same on
                    // every render.
                    card.OpenElement(174, "div");
                    card.AddAttribute(175, "class", "info-header");
                    card.OpenComponent<RadzenIcon>(176);
                    card.AddComponentParameter(177, "Icon", "block");
                    card.CloseComponent();
                    card.AddMarkupContent(178, "\r\n                        ");
                    card.AddMarkupContent(179, "<span>About 404 Hosts</span>");
                    card.CloseElement();
                    card.AddMarkupContent(180, "\r\n                    ");
                    card.AddMarkupContent(181, "<div class=\"info-content\"><p>404 Hosts return \"Not Found\" responses, protecting unused domains from exploitation.</p>\r\n                        <p>Add SSL certificates to support HTTPS connections.</p></div>");
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes the outer page-container div opened before the branches, so it ends every
            // state.
            builder.CloseElement();
            builder.AddMarkupContent(182, "\r\n\r\n\r\n");
            // The style block is emitted as raw markup after the page container on every render,
            // in all three states.
            builder.AddMarkupContent(183, PageStyles);
        }

        /// <summary>
        /// Page-local CSS, inserted as a style element. The form uses a two-column grid: a flexible
        /// main column and a 320px sticky sidebar. At 1024px or narrower it becomes one column and
        /// the sidebar moves above the form through order -1. At 768px or narrower the header
        /// stacks and the certificate row places the Request New button under the dropdown.
        /// </summary>
        private const string PageStyles = """
            <style>
                .page-container {
                    padding: 1.5rem;
                    max-width: 1200px;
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

                .form-group:last-child {
                    margin-bottom: 0;
                }

                .form-hint {
                    display: block;
                    font-size: 0.75rem;
                    opacity: 0.6;
                    margin-top: 0.25rem;
                }

                .cert-row {
                    display: flex;
                    gap: 0.5rem;
                    align-items: flex-start;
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
                    background: rgba(255, 152, 0, 0.1) !important;
                    border: 1px solid rgba(255, 152, 0, 0.2) !important;
                }

                .info-header {
                    display: flex;
                    align-items: center;
                    gap: 0.5rem;
                    font-weight: 500;
                    margin-bottom: 0.75rem;
                    color: #FF9800;
                }

                .info-content {
                    font-size: 0.8rem;
                    opacity: 0.9;
                }

                .info-content p {
                    margin: 0 0 0.5rem;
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

                    .cert-row {
                        flex-direction: column;
                    }
                }
            </style>
            """;

        /// <summary>
        /// Loads the page's data once when the component starts. For a host with CertificateId 7,
        /// Enabled false and domains ["a.com", "b.com"], model gets CertificateId "7" and Enabled
        /// false, and domainNamesText becomes "a.com\nb.com". A null CertificateId becomes "",
        /// which the dropdown shows as None. Any exception lands in errorMessage, and the finally
        /// block always ends the loading state.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                var host = await DeadHostService.GetByIdAsync(Id);
                if (host != null)
                {
                    model = new DeadHostFormModel
                    {
                        CertificateId = host.CertificateId?.ToString() ?? "",
                        Enabled = host.Enabled
                    };
                    domainNamesText = string.Join("\n", host.DomainNames);
                }

                // Runs even when the host was not found. If it throws after model was set, the
                // form still shows, with an empty certificate list and the error message in the
                // actions card.
                await LoadCertificates();
            }
            catch (Exception ex)
            {
                errorMessage = $"Failed to load 404 host: {ex.Message}";
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// Fetches every certificate and rebuilds the dropdown options from it. The label shows the
        /// name and at most two domains, with "..." appended when there are more. Names "Main" with
        /// [a, b, c] give "Main (a, b...)", [a, b] gives "Main (a, b)", and no domains give "Main
        /// ()". A null list yields an empty option list. Exceptions are not caught here and pass to
        /// the caller.
        /// </summary>
        private async Task LoadCertificates()
        {
            certificates = await CertificateService.GetAllAsync();
            certificateOptions = certificates?.Select(c => new CertificateOption(
                c.Id.ToString(),
                $"{c.Name} ({string.Join(", ", c.DomainNames.Take(2))}{(c.DomainNames.Count() > 2 ? "..." : "")})"
            )).ToList() ?? new List<CertificateOption>();
        }

        /// <summary>
        /// Validates the form, sends the update, and on success notifies the user and returns to
        /// the list page. Any failure leaves the user on the page with errorMessage set.
        /// isSubmitting is reset in the finally block on every path, including the early returns
        /// inside the try.
        /// </summary>
        private async Task HandleSubmit()
        {
            // Without a loaded host there is nothing to update. This also covers a submit that
            // arrives before loading finished.
            if (model == null) return;

            // Clearing the previous error first means only the outcome of this attempt is shown.
            isSubmitting = true;
            errorMessage = null;

            try
            {
                // Splits the text into one domain per line. TrimEntries strips spaces and the \r
                // of Windows line endings, and blank lines are dropped. For example, "a.com\r\n\n
                // b.com " gives ["a.com", "b.com"]. Duplicate lines and malformed names are passed
                // on unchanged.
                var domainNames = domainNamesText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(d => !string.IsNullOrWhiteSpace(d))
                    .ToArray();

                // Returning here still runs the finally block, so the Save button becomes usable
                // again while the message is shown.
                if (domainNames.Length == 0)
                {
                    errorMessage = "At least one domain name is required";
                    return;
                }

                // An empty or null CertificateId is sent as 0, which removes the certificate. The
                // dropdown's AllowClear can set the value to null, which IsNullOrEmpty also
                // covers. int.Parse throws on a non-numeric value, and the catch below turns that
                // into errorMessage.
                var dto = new UpdateDeadHostDto(
                    domainNames,
                    !string.IsNullOrEmpty(model.CertificateId) ? int.Parse(model.CertificateId) : 0,
                    model.Enabled
                );

                // UpdateAsync reports failure by returning false rather than throwing. In that
                // case the user stays on the page with the form contents intact so they can retry.
                if (!await DeadHostService.UpdateAsync(Id, dto))
                {
                    errorMessage = "Failed to update 404 host: the API returned an error. Check the API logs.";
                    return;
                }

                // Success toast, shown for 3000 ms. It is raised before navigation so it stays
                // visible on the list page.
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Saved",
                    Detail = "404 host updated successfully",
                    Duration = 3000
                });

                // Leaves the edit page after a successful save. The finally block still runs
                // afterwards.
                Navigation.NavigateTo("/dead-hosts");
            }
            catch (Exception ex)
            {
                // Catches transport errors, the int.Parse failure described above, and any other
                // exception, and shows its message in the actions card.
                errorMessage = $"Failed to update 404 host: {ex.Message}";
            }
            finally
            {
                isSubmitting = false;
            }
        }

        /// <summary>
        /// Leaves without saving and without asking. Unsaved edits to the domains, certificate and
        /// enabled flag are dropped.
        /// </summary>
        private void Cancel()
        {
            Navigation.NavigateTo("/dead-hosts");
        }

        /// <summary>
        /// Opens the certificate request dialog, passing the current text-area contents as
        /// DefaultDomains. This is the raw newline-separated text, not the cleaned array that
        /// HandleSubmit builds. If the dialog closes with anything other than a CertificateDto,
        /// such as null on dismissal, nothing changes.
        /// </summary>
        private async Task ShowCertificateDialog()
        {
            var result = await DialogService.OpenAsync<Components.Shared.CertificateRequestDialog>(
                "Request SSL Certificate",
                new Dictionary<string, object>
                {
                    { "DefaultDomains", domainNamesText }
                },
                new DialogOptions { Width = "500px", Height = "auto", Resizable = false, Draggable = true });

            if (result is CertificateDto certificate)
            {
                // Options are reloaded before the new id is selected, so the dropdown's data
                // already holds a matching entry and can show its label. An exception here is not
                // caught in this method.
                await LoadCertificates();
                if (model != null)
                {
                    // Selecting the new certificate hides the Request New button on the next
                    // render. The null check covers a dialog that finishes after model is gone.
                    model.CertificateId = certificate.Id.ToString();
                }
                // Requests a render so the refreshed options and the new selection appear at once.
                StateHasChanged();
            }
        }
    }
}
#pragma warning restore 1591
