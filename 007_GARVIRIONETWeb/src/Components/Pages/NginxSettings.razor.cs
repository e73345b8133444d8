/*
 * Renders an admin page, routed and authorized through attributes, for editing the fleet-wide
 * nginx proxy defaults: three upstream timeouts, a maximum upload size and two default flags for
 * new proxy hosts. The page is built in C# with RenderTreeBuilder calls instead of Razor markup.
 * OnInitializedAsync loads one shared NginxSettingsDto from the injected client service, and
 * BuildRenderTree uses isLoading and model to choose between a spinner, an error alert and the
 * form. The field helpers bind each Radzen input straight to a property of that model through
 * setter callbacks. HandleSubmit range-checks the edited model, sends it to the service and swaps
 * in the returned copy, and each outcome is reported through NotificationService.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;
using Radzen.Blazor;

namespace GARVIRIO.NET.Web.Components.Pages;

/// <summary>
/// Nginx global settings page.
/// Route: /settings/nginx
/// </summary>
[Authorize]
[Route("/settings/nginx")]
[NginxSettings.InteractiveServerRenderMode]
public class NginxSettings : ComponentBase
{
    /// <summary>
    /// The dependency injection container sets these before any lifecycle method runs; the null!
    /// initializer only quiets nullable warnings.
    /// </summary>
    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private INginxSettingsClientService NginxSettingsService { get; set; } = null!;

    /// <summary>
    /// Null while loading and also after a failed load. isLoading tells those two cases apart, and
    /// every form render path dereferences this with the null-forgiving operator.
    /// </summary>
    private NginxSettingsDto? model;
    /// <summary>
    /// Starts true so the first render, which happens before the fetch in OnInitializedAsync
    /// completes, shows the spinner rather than the error alert.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Drives the save button's text, icon, Disabled and IsBusy values, so the button cannot be
    /// clicked again while a save is in flight.
    /// </summary>
    private bool isSaving;

    /// <summary>
    /// Emitted inline after the page container on every render. The layout is a two-column grid
    /// with a 320px sidebar. Below 1024px it collapses to one column, the sidebar moves above the
    /// form (order -1) and the three-wide timeout row stacks. Below 768px the padding shrinks and
    /// flex rows stack vertically.
    /// </summary>
    private const string StyleSheet = """
<style>
    .page-container {
        padding: 1.5rem;
        max-width: 1400px;
        margin: 0 auto;
    }

    .page-header {
        margin-bottom: 1.5rem;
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

    /* Settings Layout */
    .settings-layout {
        display: grid;
        grid-template-columns: 1fr 320px;
        gap: 1.5rem;
        align-items: start;
    }

    .settings-main {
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

    .form-row-3 {
        display: grid;
        grid-template-columns: repeat(3, 1fr);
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

    /* Timeout Guide */
    .timeout-guide {
        padding: 1rem;
        background: rgba(255, 255, 255, 0.03);
        border-radius: 8px;
    }

    .timeout-guide h6 {
        margin: 0 0 0.75rem;
        font-size: 0.875rem;
        font-weight: 500;
    }

    .timeout-guide ul {
        margin: 0;
        padding-left: 1.25rem;
        font-size: 0.8rem;
    }

    .timeout-guide li {
        margin-bottom: 0.35rem;
        opacity: 0.8;
    }

    .timeout-guide li:last-child {
        margin-bottom: 0;
    }

    /* Size Guide */
    .size-guide {
        padding: 1rem;
        background: rgba(255, 255, 255, 0.03);
        border-radius: 8px;
    }

    .size-guide h6 {
        margin: 0 0 0.75rem;
        font-size: 0.875rem;
        font-weight: 500;
    }

    .size-options {
        display: flex;
        flex-direction: column;
        gap: 0.5rem;
    }

    .size-option {
        display: flex;
        align-items: center;
        gap: 0.75rem;
        font-size: 0.8rem;
        opacity: 0.8;
    }

    /* Override Info */
    .override-info {
        display: flex;
        gap: 0.75rem;
        align-items: flex-start;
    }

    .override-info .info-icon {
        color: #2196F3;
        margin-top: 2px;
    }

    .override-info p {
        margin: 0 0 0.5rem;
        font-size: 0.875rem;
        opacity: 0.8;
    }

    /* Input Styling */
    .form-section ::deep .rz-textbox,
    .form-section ::deep .rz-spinner,
    .form-section ::deep .rz-dropdown {
        background: rgba(255, 255, 255, 0.05) !important;
        border: 1px solid rgba(255, 255, 255, 0.15) !important;
        border-radius: 6px !important;
    }

    /* Sidebar */
    .settings-sidebar {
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

    /* Utilities */
    .mt-3 { margin-top: 1rem; }
    .mb-2 { margin-bottom: 0.5rem; }
    .mb-3 { margin-bottom: 1rem; }

    /* Mobile responsive */
    @media (max-width: 1024px) {
        .settings-layout {
            grid-template-columns: 1fr;
        }

        .settings-sidebar {
            position: static;
            order: -1;
        }

        .form-row-3 {
            grid-template-columns: 1fr;
        }
    }

    @media (max-width: 768px) {
        .page-container {
            padding: 1rem;
        }

        .form-row {
            flex-direction: column;
        }
    }
</style>
""";

    /// <summary>
    /// Sequence numbers here are fixed literals, one per source position and not computed, because
    /// Blazor diffs successive render trees by these numbers. Each helper below opens its own
    /// region so it can restart numbering at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The PageTitle component sets the browser tab title from this child content.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Nginx Proxy Settings - SolmeRex")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-container");
        builder.AddMarkupContent(4, "<div class=\"page-header\"><div class=\"page-title\"><h2>Nginx Proxy Settings</h2>\n            <p class=\"text-muted\">Configure default timeout and upload limits for proxy hosts</p></div></div>");

        // Three states: still loading, loaded with no model, or ready. Only the last one touches
        // model, which is why the render helpers can use model! safely.
        if (isLoading)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "loading-container");
            builder.OpenComponent<RadzenProgressBarCircular>(7);
            builder.AddComponentParameter(8, "ShowValue", false);
            builder.AddComponentParameter(9, "Mode", ProgressBarMode.Indeterminate);
            builder.AddComponentParameter(10, "Size", ProgressBarCircularSize.Medium);
            builder.CloseComponent();
            builder.AddMarkupContent(11, "<span>Loading nginx settings...</span>");
            builder.CloseElement();
        }
        else if (model == null)
        {
            // Reached only when loading has finished and model is still null. A null service
            // result is replaced with defaults in OnInitializedAsync, so this happens when the
            // fetch threw.
            builder.OpenComponent<RadzenAlert>(12);
            builder.AddComponentParameter(13, "AlertStyle", AlertStyle.Danger);
            builder.AddComponentParameter(14, "Shade", Shade.Lighter);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(alert => alert.AddMarkupContent(0, "Failed to load nginx settings.")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "settings-layout");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "settings-main");
            // Each section body is passed as a method group converted to RenderFragment, and each
            // call gets its own outer sequence (20 to 24). Inside RenderFieldset the region lets
            // all five reuse inner numbers 0 to 3 without clashing.
            RenderFieldset(builder, 20, "Timeout Settings", RenderTimeoutSettings);
            RenderFieldset(builder, 21, "Upload Size Limit", RenderUploadSizeLimit);
            RenderFieldset(builder, 22, "Blazor WASM Optimization", RenderBlazorWasmOptimization);
            RenderFieldset(builder, 23, "Auto-Generated Location Blocks", RenderAutoGeneratedLocations);
            RenderFieldset(builder, 24, "Per-Domain Overrides", RenderPerDomainOverrides);
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "settings-sidebar");
            builder.OpenComponent<RadzenCard>(27);
            builder.AddComponentParameter(28, "class", "actions-card");
            // The actions card content is re-evaluated on each render, so the button picks up
            // changes to isSaving.
            builder.AddAttribute(29, "ChildContent", (RenderFragment)RenderActions);
            builder.CloseComponent();
            builder.OpenComponent<RadzenCard>(30);
            builder.AddComponentParameter(31, "class", "info-card mt-3");
            builder.AddAttribute(32, "ChildContent", (RenderFragment)RenderInfo);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        // The style block sits outside the page-container div but is still emitted in every render
        // state, including the loading and error states.
        builder.AddMarkupContent(33, StyleSheet);
    }

    /// <summary>
    /// Static because it uses no instance state. The content delegate passed in carries the
    /// instance through its method-group target.
    /// </summary>
    private static void RenderFieldset(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenFieldset>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "class", "form-section");
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderTimeoutSettings(RenderTreeBuilder builder)
    {
        // These bounds limit the numeric inputs and match the 1 to 3600 checks in HandleSubmit,
        // which repeats them on save. Change both together.
        const int minTimeout = 1;
        const int maxTimeout = 3600;

        builder.OpenComponent<RadzenAlert>(0);
        builder.AddComponentParameter(1, "AlertStyle", AlertStyle.Info);
        builder.AddComponentParameter(2, "Shade", Shade.Lighter);
        builder.AddComponentParameter(3, "class", "mb-3");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenElement(0, "div");
            alert.AddAttribute(1, "class", "d-flex align-items-start gap-2");
            alert.OpenComponent<RadzenIcon>(2);
            alert.AddComponentParameter(3, "Icon", "info");
            alert.CloseComponent();
            alert.AddMarkupContent(4, "<span>These settings control how long nginx waits when communicating with upstream servers. Increase these values for slow backends, large file transfers, or long-running API calls.</span>");
            alert.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "form-row-3");
        // Value passes the current number down, and the setter writes edits back into model. For
        // example, typing 120 calls the lambda, which sets DefaultConnectTimeoutSeconds to 120,
        // and the next render passes 120 back as Value. The expression names the bound property
        // for the component.
        RenderNumericField(builder, 7, "form-group", "Connect Timeout (seconds) *", "connectTimeout", minTimeout, maxTimeout,
            model!.DefaultConnectTimeoutSeconds, value => model!.DefaultConnectTimeoutSeconds = value, () => model!.DefaultConnectTimeoutSeconds,
            "Time to establish connection to upstream (default: 90s)");
        RenderNumericField(builder, 8, "form-group", "Send Timeout (seconds) *", "sendTimeout", minTimeout, maxTimeout,
            model!.DefaultSendTimeoutSeconds, value => model!.DefaultSendTimeoutSeconds = value, () => model!.DefaultSendTimeoutSeconds,
            "Time between write operations to upstream (default: 90s)");
        RenderNumericField(builder, 9, "form-group", "Read Timeout (seconds) *", "readTimeout", minTimeout, maxTimeout,
            model!.DefaultReadTimeoutSeconds, value => model!.DefaultReadTimeoutSeconds = value, () => model!.DefaultReadTimeoutSeconds,
            "Time between read operations from upstream (default: 90s)");
        builder.CloseElement();

        builder.AddMarkupContent(10, "<div class=\"timeout-guide\"><h6>When to increase timeouts:</h6>\n"
            + "<ul><li><strong>Connect:</strong> Slow network routes, distant servers, VPN connections</li>\n"
            + "<li><strong>Send:</strong> Large file uploads, slow client connections</li>\n"
            + "<li><strong>Read:</strong> Long-running APIs, large file downloads, video processing, slow backend databases</li></ul></div>");
    }

    private void RenderUploadSizeLimit(RenderTreeBuilder builder)
    {
        const int minBodySize = 1;
        // Matches the 1 to 10000 MB check in HandleSubmit.
        const int maxBodySize = 10000;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-row");
        RenderNumericField(builder, 2, "form-group flex-1", "Maximum Upload Size (MB) *", "maxBodySize", minBodySize, maxBodySize,
            model!.DefaultMaxBodySizeMB, value => model!.DefaultMaxBodySizeMB = value, () => model!.DefaultMaxBodySizeMB,
            "Maximum allowed size of client request body (uploads). Default: 100MB");
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "size-guide");
        builder.AddMarkupContent(5, "<h6>Recommended values:</h6>");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "size-options");
        // These badges only give guidance. Nothing here reads from or writes to the model.
        RenderSizeOption(builder, 8, "100 MB", "Standard web applications");
        RenderSizeOption(builder, 9, "500 MB", "Git repositories, medium file sharing");
        RenderSizeOption(builder, 10, "2000 MB", "Docker registries, large file uploads");
        RenderSizeOption(builder, 11, "5000+ MB", "Video uploads, backup systems");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderBlazorWasmOptimization(RenderTreeBuilder builder)
    {
        // The last argument is raw HTML, because RenderCheckboxField adds it as markup rather than
        // as encoded text.
        RenderCheckboxField(builder, 0, "defaultBlazorWasm", "Enable Blazor WASM Optimization by Default",
            model!.DefaultBlazorWasmOptimization, value => model!.DefaultBlazorWasmOptimization = value, () => model!.DefaultBlazorWasmOptimization,
            "<small class=\"form-hint d-block ms-4\">When enabled, new proxy hosts will automatically add a /_framework/ location with disabled response buffering to prevent HTTP/2 protocol errors with large WASM file downloads.</small>");
    }

    private void RenderAutoGeneratedLocations(RenderTreeBuilder builder)
    {
        // The label and hint describe a default for newly created hosts. Here the value is only a
        // boolean on the shared model, saved together with the other fields.
        RenderCheckboxField(builder, 0, "defaultDisableAutoLocations", "Suppress auto-generated location blocks by default",
            model!.DefaultDisableAutoGeneratedLocations, value => model!.DefaultDisableAutoGeneratedLocations = value, () => model!.DefaultDisableAutoGeneratedLocations,
            "<small class=\"form-hint d-block ms-4\">\n"
            + "Fleet-wide default for the per-host <code>DisableAutoGeneratedLocations</code> toggle.\n"
            + "When on, GARVIRIO.NET will NOT auto-emit the default <code>location /</code> + Blazor <code>/_blazor</code> / <code>/_framework/</code> / <code>/_content/</code> blocks\n"
            + "unless an individual host opts back in. Operators are then responsible for routing those paths via Advanced Configuration.\n"
            + "Hosts that need cert-forwarding for mTLS auth (<code>X-Client-Verify</code> / <code>X-Client-Cert</code>) on every path are the canonical use case.\n"
            + "Leave <strong>off</strong> to preserve pre-toggle behaviour.\n"
            + "</small>");
    }

    private void RenderPerDomainOverrides(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "override-info");
        builder.OpenComponent<RadzenIcon>(2);
        builder.AddComponentParameter(3, "Icon", "info_outline");
        builder.AddComponentParameter(4, "class", "info-icon");
        builder.CloseComponent();
        builder.AddMarkupContent(5, "<div><p>You can override these global settings for individual domains when editing a Proxy Host.</p>\n"
            + "<p class=\"mb-0\">Edit any Proxy Host and look for the \"Custom Max Upload Size\" and \"Custom Timeouts\" options.</p></div>");
        builder.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        // Called through the actions card's ChildContent. It reads isSaving each time it renders,
        // so the button reflects the save in progress.
        builder.AddMarkupContent(0, "<h4>Actions</h4>");

        builder.OpenComponent<RadzenButton>(1);
        builder.AddComponentParameter(2, "Text", isSaving ? "Saving..." : "Save Settings");
        // The icon is cleared while saving, and Text switches to "Saving...".
        builder.AddComponentParameter(3, "Icon", isSaving ? "" : "save");
        builder.AddComponentParameter(4, "ButtonStyle", ButtonStyle.Primary);
        // Using this page as the EventCallback receiver makes Blazor re-render the page after
        // HandleSubmit. That render shows isSaving from the first await and again once the save
        // finishes.
        builder.AddComponentParameter(5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
        builder.AddComponentParameter(6, "Disabled", isSaving);
        builder.AddComponentParameter(7, "IsBusy", isSaving);
        builder.AddComponentParameter(8, "Style", "width: 100%;");
        builder.AddComponentParameter(9, "class", "mb-2");
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(10);
        builder.AddComponentParameter(11, "Text", "Cancel");
        builder.AddComponentParameter(12, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(13, "Variant", Variant.Flat);
        // Bound to Cancel, which leaves the page without calling the service.
        builder.AddComponentParameter(14, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(15, "Style", "width: 100%;");
        builder.CloseComponent();
    }

    private void RenderInfo(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "info-header");
        builder.OpenComponent<RadzenIcon>(2);
        builder.AddComponentParameter(3, "Icon", "dns");
        builder.CloseComponent();
        builder.AddMarkupContent(4, "<span>Nginx Settings</span>");
        builder.CloseElement();
        builder.AddMarkupContent(5, "<div class=\"info-content\"><p>These settings apply as defaults to all proxy hosts unless overridden individually.</p>\n"
            + "<p class=\"mb-0\">Changes will regenerate all proxy host configurations.</p></div>");
    }

    /// <summary>
    /// Wraps a label, a RadzenNumeric&lt;int&gt; and a text hint in one div. The region keeps the
    /// inner sequence numbers 0 to 15 local to each call, so three calls in one row (sequences 7,
    /// 8, 9) do not collide. The label's Component value equals the input's Name, which pairs the
    /// two.
    /// </summary>
    private void RenderNumericField(RenderTreeBuilder builder, int sequence, string groupClass, string label, string name,
        int min, int max, int value, Action<int> setValue, Expression<Func<int>> valueExpression, string hint)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", groupClass);
        builder.OpenComponent<RadzenLabel>(2);
        builder.AddComponentParameter(3, "Text", label);
        builder.AddComponentParameter(4, "Component", name);
        builder.CloseComponent();
        builder.OpenComponent<RadzenNumeric<int>>(5);
        builder.AddComponentParameter(6, "Name", name);
        // Min and Max are cast to decimal? to match the parameter type that the component
        // declares. Parameters set through the builder are assigned by type and are not converted.
        builder.AddComponentParameter(7, "Min", (decimal?)min);
        builder.AddComponentParameter(8, "Max", (decimal?)max);
        builder.AddComponentParameter(9, "Style", "width: 100%;");
        builder.AddComponentParameter(10, "Value", value);
        // Creating the callback with this as receiver triggers a re-render of this page after each
        // value change, so every field sees the updated model.
        builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        // Supplies the expression that markup's @bind-Value would otherwise generate, so the
        // component can identify which property it edits.
        builder.AddComponentParameter(12, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.OpenElement(13, "small");
        builder.AddAttribute(14, "class", "form-hint");
        // AddContent HTML-encodes the hint, so plain text is expected here. RenderCheckboxField
        // instead injects its hint as raw markup.
        builder.AddContent(15, hint);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same region pattern as RenderNumericField. The checkbox comes before its label, and
    /// hintMarkup is inserted unescaped, so callers must pass well-formed HTML.
    /// </summary>
    private void RenderCheckboxField(RenderTreeBuilder builder, int sequence, string name, string label,
        bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression, string hintMarkup)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-group");
        builder.OpenComponent<RadzenCheckBox<bool>>(2);
        builder.AddComponentParameter(3, "Name", name);
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.OpenComponent<RadzenLabel>(7);
        builder.AddComponentParameter(8, "Text", label);
        builder.AddComponentParameter(9, "Component", name);
        builder.AddComponentParameter(10, "class", "ms-2 checkbox-label");
        builder.CloseComponent();
        builder.AddMarkupContent(11, hintMarkup);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderSizeOption(RenderTreeBuilder builder, int sequence, string size, string description)
    {
        // A region per option lets the four calls (sequences 8 to 11) reuse inner numbers 0 to 6.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "size-option");
        builder.OpenComponent<RadzenBadge>(2);
        builder.AddComponentParameter(3, "Text", size);
        builder.AddComponentParameter(4, "BadgeStyle", BadgeStyle.Secondary);
        builder.CloseComponent();
        builder.OpenElement(5, "span");
        builder.AddContent(6, description);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs once when the component is initialized. While it awaits the service, the spinner render
    /// shown during that await uses isLoading as true. After it completes, Blazor renders again
    /// with the loaded or default model.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            model = await NginxSettingsService.GetSettingsAsync();
            // A null result is taken to mean that no settings are stored. The defaults built here
            // (90 s for each timeout, 100 MB) are the values that the form hints call default.
            if (model == null)
            {
                // No settings exist yet - create default
                model = new NginxSettingsDto
                {
                    DefaultConnectTimeoutSeconds = 90,
                    DefaultSendTimeoutSeconds = 90,
                    DefaultReadTimeoutSeconds = 90,
                    DefaultMaxBodySizeMB = 100
                };
            }
        }
        catch (Exception ex)
        {
            // model is still null here because the await threw before the assignment, so the next
            // render shows the failure alert instead of the form.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Error loading settings: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            // Cleared in every case, success, null result or exception, so the page never stays on
            // the spinner.
            isLoading = false;
        }
    }

    private async Task HandleSubmit()
    {
        // No-op when the initial load failed and there is nothing to save.
        if (model == null) return;

        // Set before any await. The validation branches below return synchronously, and finally
        // resets the flag on those paths as well.
        isSaving = true;

        // The checks run in order and stop at the first out-of-range value, with nothing sent to
        // the service. For example, connect timeout 0 and read timeout 5000 report only the
        // connect error. Users can edit the values after one save attempt and retry.
        try
        {
            // Validate timeouts (1-3600 seconds)
            if (model.DefaultConnectTimeoutSeconds < 1 || model.DefaultConnectTimeoutSeconds > 3600)
            {
                ShowValidationError("Connect timeout must be between 1 and 3600 seconds");
                return;
            }

            if (model.DefaultSendTimeoutSeconds < 1 || model.DefaultSendTimeoutSeconds > 3600)
            {
                ShowValidationError("Send timeout must be between 1 and 3600 seconds");
                return;
            }

            if (model.DefaultReadTimeoutSeconds < 1 || model.DefaultReadTimeoutSeconds > 3600)
            {
                ShowValidationError("Read timeout must be between 1 and 3600 seconds");
                return;
            }

            // Validate max body size (1-10000 MB)
            if (model.DefaultMaxBodySizeMB < 1 || model.DefaultMaxBodySizeMB > 10000)
            {
                ShowValidationError("Max body size must be between 1 and 10000 MB");
                return;
            }

            // The whole model is sent at once, including the two boolean defaults, which are not
            // validated.
            var result = await NginxSettingsService.UpdateSettingsAsync(model);

            if (result != null)
            {
                // Replaces the edited instance with the copy the service returned. The next render
                // then shows stored values through the same setter bindings.
                model = result;
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Saved",
                    Detail = "Nginx settings saved successfully! All proxy host configurations have been regenerated.",
                    Duration = 4000
                });
            }
            else
            {
                // model keeps the user's edits here, so a retry resends the same values.
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to save settings. Please try again.",
                    Duration = 5000
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the service are shown as a notification with the exception message.
            // The edited model is kept.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Error saving settings: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            // Runs after every return path in the try block, including the validation returns, so
            // the button is always re-enabled.
            isSaving = false;
        }
    }

    /// <summary>
    /// Warning severity with a 3-second duration, shorter than the 5-second error notifications.
    /// Used only by the range checks in HandleSubmit.
    /// </summary>
    private void ShowValidationError(string message)
    {
        NotificationService.Notify(new NotificationMessage
        {
            Severity = NotificationSeverity.Warning,
            Summary = "Validation",
            Detail = message,
            Duration = 3000
        });
    }

    private void Cancel()
    {
        // Navigates to the root without calling the service, so edits made to model are not saved.
        Navigation.NavigateTo("/");
    }

    /// <summary>
    /// The class is applied as NginxSettings.InteractiveServerRenderMode, and C# resolves that name
    /// to this type by appending the Attribute suffix. Blazor reads the Mode from the
    /// RenderModeAttribute base.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Interactive server mode runs the event handlers and re-renders on the server over a live
        /// connection, which is what lets the field callbacks mutate model directly.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
