/*
 * Renders an authenticated, server-interactive page for editing request rate-limit settings and
 * viewing rate-limit metrics, built by hand with RenderTreeBuilder calls rather than Razor markup.
 * OnInitializedAsync fetches the settings from IRateLimitClientService, substituting defaults when
 * none come back, and then fetches the metrics. BuildRenderTree uses isLoading and model to choose
 * between a spinner, an error alert and the full form. Form inputs write straight into the model
 * object through ValueChanged callbacks, and HandleSubmit validates that object, sends it back
 * through the service and replaces it with the returned copy. LoadMetrics fills the metrics fields
 * at start-up and again from the Refresh button, and a constant style block is emitted at the end
 * of every render.
 */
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
/// Makes the class a routable page at this path that requires an authenticated user, and applies
/// the nested attribute below so the page gets the interactive server render mode, under which the
/// switch, inputs and buttons run their C# callbacks on the server.
/// </summary>
[Authorize]
[Route("/settings/rate-limiting")]
[RateLimitSettings.InteractiveServerMode]
public class RateLimitSettings : ComponentBase
{
    /// <summary>
    /// The dependency injector fills these properties when the component is created, before
    /// OnInitializedAsync runs; the default! initializers only silence nullable warnings.
    /// </summary>
    [Inject] private NotificationService NotificationService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IRateLimitClientService RateLimitService { get; set; } = default!;

    /// <summary>
    /// Holds the settings being edited. It stays null only when loading threw before anything was
    /// assigned, because a null result from the service is replaced with defaults; BuildRenderTree
    /// shows the failure alert in that case.
    /// </summary>
    private RateLimitSettingsDto? model;
    /// <summary>
    /// Starts as true so that the first render, which happens while OnInitializedAsync is still
    /// awaiting, shows the spinner instead of the form.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// While true, the save button shows "Saving...", drops its icon and is disabled and busy, so a
    /// second click cannot start another save during the await.
    /// </summary>
    private bool isSaving;
    /// <summary>
    /// Switches the metrics panel to its small spinner and marks the Refresh button busy while
    /// LoadMetrics is running.
    /// </summary>
    private bool metricsLoading;
    /// <summary>
    /// Null until a summary has been loaded; while it is null, the metrics panel shows its "No
    /// metrics available" text instead of cards and tables.
    /// </summary>
    private RateLimitMetricsSummaryDto? metricsSummary;
    /// <summary>
    /// Starts as an empty collection so the Any() checks in RenderMetrics work before the first
    /// load completes.
    /// </summary>
    private IEnumerable<TopBlockedIpDto> topBlockedIps = [];
    private IEnumerable<DomainMetricsDto> domainMetrics = [];

    /// <summary>
    /// Entries for the policy dropdown, shown in this order; each pairs an enum value with the
    /// label the user sees.
    /// </summary>
    private readonly List<PolicyTypeOption> policyTypeOptions =
    [
        new(RateLimitPolicyTypeDto.FixedWindow, "Fixed Window (simple, resets at fixed intervals)"),
        new(RateLimitPolicyTypeDto.SlidingWindow, "Sliding Window (smooth, rolling time window)"),
        new(RateLimitPolicyTypeDto.TokenBucket, "Token Bucket (allows bursts)"),
        new(RateLimitPolicyTypeDto.Concurrency, "Concurrency (limits simultaneous connections)")
    ];

    /// <summary>
    /// The dropdown finds Label and Value by the property-name strings passed as TextProperty and
    /// ValueProperty, so renaming either property also needs those strings changed.
    /// </summary>
    private sealed class PolicyTypeOption
    {
        public RateLimitPolicyTypeDto Value { get; set; }
        public string Label { get; set; }

        public PolicyTypeOption(RateLimitPolicyTypeDto value, string label)
        {
            Value = value;
            Label = label;
        }
    }

    /// <summary>
    /// Supplies RenderMode.InteractiveServer through the RenderModeAttribute base, so applying this
    /// attribute to the page has the same effect as declaring that render mode in markup.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// Each sequence number marks a fixed call site and must not change between renders, because
    /// the diffing algorithm matches frames by these numbers; the three branches below use separate
    /// ranges (5–11, 12–15, 16–25) so that switching from loading to loaded replaces frames instead
    /// of mixing them up.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle takes its text as a ChildContent render fragment, whose own sequence numbering
        // restarts at 0.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent",
            (RenderFragment)(title => title.AddContent(0, "Rate Limiting Settings - SolmeRex")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-container");
        // Static HTML added as a single markup frame; it is inserted as raw markup rather than
        // being diffed element by element.
        builder.AddMarkupContent(4,
            "<div class=\"page-header\"><div class=\"page-title\"><h2>Rate Limiting Settings</h2>" +
            "<p class=\"text-muted\">Configure request rate limiting to protect your services</p></div></div>");

        // Shown until OnInitializedAsync reaches its finally block, which covers both the settings
        // fetch and the first metrics fetch.
        if (isLoading)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "loading-container");
            builder.OpenComponent<RadzenProgressBarCircular>(7);
            builder.AddComponentParameter(8, "ShowValue", false);
            builder.AddComponentParameter(9, "Mode", ProgressBarMode.Indeterminate);
            builder.AddComponentParameter(10, "Size", ProgressBarCircularSize.Medium);
            builder.CloseComponent();
            builder.AddMarkupContent(11, "<span>Loading rate limiting settings...</span>");
            builder.CloseElement();
        }
        else if (model is null)
        {
            // Reached only when GetSettingsAsync threw, because a successful call that returns
            // null has already been replaced by a default model.
            builder.OpenComponent<RadzenAlert>(12);
            builder.AddComponentParameter(13, "AlertStyle", AlertStyle.Danger);
            builder.AddComponentParameter(14, "Shade", Shade.Darker);
            builder.AddComponentParameter(15, "ChildContent",
                (RenderFragment)(alert => alert.AddContent(0, "Failed to load rate limiting settings.")));
            builder.CloseComponent();
        }
        else
        {
            // Two-column grid from PageStyles: the three fieldsets on the left and the sticky
            // actions sidebar on the right, which collapses to one column below 1024px.
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "settings-layout");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "settings-main");
            // RenderGlobalSettings is called again on every render with the current model, so its
            // callbacks always write into the instance that is now held, including the one
            // HandleSubmit puts in place after a save.
            AddFieldset(builder, 20, "Global Rate Limiting", RenderGlobalSettings(model));
            AddFieldset(builder, 21, "Per-Domain Overrides", RenderOverrideInfo());
            AddFieldset(builder, 22, "Rate Limiting Metrics", RenderMetrics());
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "settings-sidebar");
            builder.AddContent(25, RenderSidebar());
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        // Added on every render and in all three states, after the page container closes, so the
        // styles apply whichever branch ran.
        builder.AddMarkupContent(26, PageStyles);
    }

    /// <summary>
    /// Wraps a RadzenFieldset in a region so its inner sequence numbers can restart at 0 without
    /// clashing with the caller's numbers; the caller passes a distinct outer sequence (20, 21, 22)
    /// for each fieldset.
    /// </summary>
    private static void AddFieldset(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenFieldset>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "class", "form-section");
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private RenderFragment RenderGlobalSettings(RateLimitSettingsDto settings) => builder =>
    {
        builder.OpenComponent<RadzenAlert>(0);
        builder.AddComponentParameter(1, "AlertStyle", AlertStyle.Info);
        builder.AddComponentParameter(2, "Shade", Shade.Darker);
        builder.AddComponentParameter(3, "class", "mb-3");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenElement(0, "div");
            alert.AddAttribute(1, "class", "d-flex align-items-start gap-2");
            alert.OpenComponent<RadzenIcon>(2);
            alert.AddComponentParameter(3, "Icon", "info");
            alert.CloseComponent();
            alert.AddMarkupContent(4,
                "<span>Rate limiting helps protect your services from abuse by limiting requests from a single IP address. This is disabled by default for safety.</span>");
            alert.CloseElement();
        }));
        builder.CloseComponent();

        // Enable switch
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "form-group");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "enable-switch");
        builder.OpenComponent<RadzenSwitch>(9);
        builder.AddComponentParameter(10, "Name", "ratelimitEnabled");
        builder.AddComponentParameter(11, "Value", settings.IsEnabled);
        // Because the callback is created with this as its receiver, the component re-renders
        // after the value is set, which updates the ENABLED/DISABLED hint just below.
        builder.AddComponentParameter(12, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, value => settings.IsEnabled = value));
        builder.AddComponentParameter(13, "ValueExpression",
            (System.Linq.Expressions.Expression<Func<bool>>)(() => settings.IsEnabled));
        builder.CloseComponent();
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "switch-content");
        builder.OpenComponent<RadzenLabel>(16);
        builder.AddComponentParameter(17, "Text", "Enable Rate Limiting");
        builder.AddComponentParameter(18, "Component", "ratelimitEnabled");
        builder.AddComponentParameter(19, "class", "switch-label");
        builder.CloseComponent();
        builder.OpenElement(20, "small");
        builder.AddAttribute(21, "class", "form-hint");
        // Chosen from the current value at render time; the two branches use different sequence
        // numbers (22 and 23) so the diff swaps one span for the other.
        if (settings.IsEnabled)
        {
            builder.AddMarkupContent(22, "<span class=\"status-enabled\">Rate limiting is currently ENABLED</span>");
        }
        else
        {
            builder.AddMarkupContent(23, "<span class=\"status-disabled\">Rate limiting is currently DISABLED</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Requests per minute and window size
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "form-row");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "form-group flex-1");
        builder.OpenComponent<RadzenLabel>(28);
        builder.AddComponentParameter(29, "Text", "Default Requests Per Minute *");
        builder.AddComponentParameter(30, "Component", "requestsPerMin");
        builder.CloseComponent();
        builder.OpenComponent<RadzenNumeric<int>>(31);
        builder.AddComponentParameter(32, "Name", "requestsPerMin");
        // Min and Max are cast to decimal? so the boxed value has the parameter's type, since
        // parameters passed by name through the builder are not converted. The 1–10000 range is
        // enforced only by the input; HandleSubmit checks only the lower bound of 1.
        builder.AddComponentParameter(33, "Min", (decimal?)1);
        builder.AddComponentParameter(34, "Max", (decimal?)10000);
        builder.AddComponentParameter(35, "Style", "width: 100%;");
        builder.AddComponentParameter(36, "Value", settings.DefaultRequestsPerMinute);
        builder.AddComponentParameter(37, "ValueChanged",
            EventCallback.Factory.Create<int>(this, value => settings.DefaultRequestsPerMinute = value));
        builder.AddComponentParameter(38, "ValueExpression",
            (System.Linq.Expressions.Expression<Func<int>>)(() => settings.DefaultRequestsPerMinute));
        builder.CloseComponent();
        builder.AddMarkupContent(39, "<small class=\"form-hint\">Maximum requests allowed from a single IP per minute</small>");
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "form-group flex-1");
        builder.OpenComponent<RadzenLabel>(42);
        builder.AddComponentParameter(43, "Text", "Window Size (Seconds) *");
        builder.AddComponentParameter(44, "Component", "windowSize");
        builder.CloseComponent();
        builder.OpenComponent<RadzenNumeric<int>>(45);
        builder.AddComponentParameter(46, "Name", "windowSize");
        builder.AddComponentParameter(47, "Min", (decimal?)1);
        // Limits the window to between 1 second and 3600 seconds (one hour) in the input;
        // HandleSubmit again checks only that the value is at least 1.
        builder.AddComponentParameter(48, "Max", (decimal?)3600);
        builder.AddComponentParameter(49, "Style", "width: 100%;");
        builder.AddComponentParameter(50, "Value", settings.DefaultWindowSizeSeconds);
        builder.AddComponentParameter(51, "ValueChanged",
            EventCallback.Factory.Create<int>(this, value => settings.DefaultWindowSizeSeconds = value));
        builder.AddComponentParameter(52, "ValueExpression",
            (System.Linq.Expressions.Expression<Func<int>>)(() => settings.DefaultWindowSizeSeconds));
        builder.CloseComponent();
        builder.AddMarkupContent(53, "<small class=\"form-hint\">Time window for counting requests</small>");
        builder.CloseElement();

        builder.CloseElement();

        // Policy type
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "form-group");
        builder.OpenComponent<RadzenLabel>(56);
        builder.AddComponentParameter(57, "Text", "Policy Type");
        builder.AddComponentParameter(58, "Component", "policyType");
        builder.CloseComponent();
        builder.OpenComponent<RadzenDropDown<RateLimitPolicyTypeDto>>(59);
        // The dropdown lists policyTypeOptions, shows each entry's Label and writes its Value into
        // settings.PolicyType, so Value has the enum type and not the option object.
        builder.AddComponentParameter(60, "Data", policyTypeOptions);
        builder.AddComponentParameter(61, "TextProperty", "Label");
        builder.AddComponentParameter(62, "ValueProperty", "Value");
        builder.AddComponentParameter(63, "Style", "width: 100%;");
        builder.AddComponentParameter(64, "Value", settings.PolicyType);
        builder.AddComponentParameter(65, "ValueChanged",
            EventCallback.Factory.Create<RateLimitPolicyTypeDto>(this, value => settings.PolicyType = value));
        builder.AddComponentParameter(66, "ValueExpression",
            (System.Linq.Expressions.Expression<Func<RateLimitPolicyTypeDto>>)(() => settings.PolicyType));
        builder.CloseComponent();
        builder.OpenElement(67, "small");
        builder.AddAttribute(68, "class", "form-hint");
        // Evaluated on each render, so the hint follows the dropdown after the re-render that its
        // ValueChanged callback triggers; an enum value with no matching case gives an empty hint.
        builder.AddContent(69, GetPolicyDescription(settings.PolicyType));
        builder.CloseElement();
        builder.CloseElement();

        // Whitelisted IPs
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "form-group");
        builder.OpenComponent<RadzenLabel>(72);
        builder.AddComponentParameter(73, "Text", "Whitelisted IP Addresses");
        builder.AddComponentParameter(74, "Component", "whitelist");
        builder.CloseComponent();
        // The whitelist is kept as one raw string exactly as typed; this page does no splitting or
        // IP parsing, and the comma-separated format appears only in the hint text.
        builder.OpenComponent<RadzenTextArea>(75);
        builder.AddComponentParameter(76, "id", "whitelist");
        builder.AddComponentParameter(77, "Rows", 3);
        builder.AddComponentParameter(78, "Placeholder", "127.0.0.1, 10.0.0.1, 192.168.1.100");
        builder.AddComponentParameter(79, "Style", "width: 100%;");
        builder.AddComponentParameter(80, "Value", settings.WhitelistIps);
        builder.AddComponentParameter(81, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => settings.WhitelistIps = value));
        builder.AddComponentParameter(82, "ValueExpression",
            (System.Linq.Expressions.Expression<Func<string>>)(() => settings.WhitelistIps));
        builder.CloseComponent();
        builder.AddMarkupContent(83, "<small class=\"form-hint\">Comma-separated list of IPs that bypass rate limiting</small>");
        builder.CloseElement();

        // Exceeded message
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "form-group");
        builder.OpenComponent<RadzenLabel>(86);
        builder.AddComponentParameter(87, "Text", "Rate Limit Exceeded Message");
        builder.AddComponentParameter(88, "Component", "exceededMsg");
        builder.CloseComponent();
        // Bound to RateLimitExceededMessage; according to the hint, an empty value means the
        // default message, which this page sends unchanged.
        builder.OpenComponent<RadzenTextBox>(89);
        builder.AddComponentParameter(90, "id", "exceededMsg");
        builder.AddComponentParameter(91, "Placeholder", "Too many requests. Please slow down.");
        builder.AddComponentParameter(92, "Style", "width: 100%;");
        builder.AddComponentParameter(93, "Value", settings.RateLimitExceededMessage);
        builder.AddComponentParameter(94, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => settings.RateLimitExceededMessage = value));
        builder.AddComponentParameter(95, "ValueExpression",
            (System.Linq.Expressions.Expression<Func<string>>)(() => settings.RateLimitExceededMessage));
        builder.CloseComponent();
        builder.AddMarkupContent(96, "<small class=\"form-hint\">Custom message when rate limit is exceeded (leave empty for default)</small>");
        builder.CloseElement();
    };

    /// <summary>
    /// Static because it reads no component state; the text is fixed markup pointing users to the
    /// per-host settings.
    /// </summary>
    private static RenderFragment RenderOverrideInfo() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "override-info");
        builder.OpenComponent<RadzenIcon>(2);
        builder.AddComponentParameter(3, "Icon", "info_outline");
        builder.AddComponentParameter(4, "class", "info-icon");
        builder.CloseComponent();
        builder.AddMarkupContent(5,
            "<div><p>You can override these global settings for individual domains when editing a Proxy Host.</p>" +
            "<p class=\"mb-0\">Edit any Proxy Host and expand the \"Rate Limiting\" section to configure domain-specific limits.</p></div>");
        builder.CloseElement();
    };

    /// <summary>
    /// Shows a Refresh header and then one of three bodies: a spinner while metricsLoading is set,
    /// cards and tables when metricsSummary exists, or an explanatory paragraph otherwise.
    /// </summary>
    private RenderFragment RenderMetrics() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metrics-header");
        builder.AddMarkupContent(2, "<span>Activity Summary (Last 7 Days)</span>");
        builder.OpenComponent<RadzenButton>(3);
        builder.AddComponentParameter(4, "Text", "Refresh");
        builder.AddComponentParameter(5, "Icon", "refresh");
        builder.AddComponentParameter(6, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(7, "Variant", Variant.Text);
        builder.AddComponentParameter(8, "Size", ButtonSize.Small);
        // Runs LoadMetrics on click. Event handling in ComponentBase re-renders when the handler
        // first awaits and again when it completes, so the spinner and busy state appear during
        // the fetch.
        builder.AddComponentParameter(9, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMetrics));
        builder.AddComponentParameter(10, "IsBusy", metricsLoading);
        builder.CloseComponent();
        builder.CloseElement();

        if (metricsLoading)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "metrics-loading");
            builder.OpenComponent<RadzenProgressBarCircular>(13);
            builder.AddComponentParameter(14, "ShowValue", false);
            builder.AddComponentParameter(15, "Mode", ProgressBarMode.Indeterminate);
            builder.AddComponentParameter(16, "Size", ProgressBarCircularSize.Small);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (metricsSummary is not null)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "metrics-cards");
            // "N0" formats with group separators and no decimals in the current culture, so 12345
            // shows as "12,345" under en-US.
            builder.AddContent(19, MetricCard("metric-blocked", "Blocked", metricsSummary.TotalBlocked.ToString("N0")));
            builder.AddContent(20, MetricCard("metric-allowed", "Allowed", metricsSummary.TotalAllowed.ToString("N0")));
            builder.AddContent(21, MetricCard("metric-whitelisted", "Whitelisted", metricsSummary.TotalWhitelisted.ToString("N0")));
            builder.AddContent(22, MetricCard("metric-ips", "Unique IPs Blocked", metricsSummary.UniqueIpsBlocked.ToString("N0")));
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "metrics-tables");

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "metrics-table-wrapper");
            builder.AddMarkupContent(27, "<h6>Top Blocked IPs</h6>");
            // An empty sequence shows a short placeholder paragraph instead of an empty grid.
            if (topBlockedIps.Any())
            {
                builder.OpenComponent<RadzenDataGrid<TopBlockedIpDto>>(28);
                builder.AddComponentParameter(29, "Data", topBlockedIps);
                builder.AddComponentParameter(30, "Density", Density.Compact);
                builder.AddComponentParameter(31, "Columns", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<RadzenDataGridColumn<TopBlockedIpDto>>(0);
                    columns.AddComponentParameter(1, "Property", "IpAddress");
                    columns.AddComponentParameter(2, "Title", "IP Address");
                    // Property names the column's field by string, and Template replaces the
                    // default cell with a code element holding the IP text.
                    columns.AddComponentParameter(3, "Template",
                        (RenderFragment<TopBlockedIpDto>)(ip => CodeCell(ip.IpAddress)));
                    columns.CloseComponent();

                    columns.OpenComponent<RadzenDataGridColumn<TopBlockedIpDto>>(4);
                    columns.AddComponentParameter(5, "Property", "BlockCount");
                    columns.AddComponentParameter(6, "Title", "Blocks");
                    columns.AddComponentParameter(7, "Width", "100px");
                    columns.AddComponentParameter(8, "TextAlign", TextAlign.End);
                    // The count is converted with plain ToString(), so unlike the cards it has no
                    // group separators: 1500 shows as "1500", not "1,500".
                    columns.AddComponentParameter(9, "Template",
                        (RenderFragment<TopBlockedIpDto>)(ip => CountBadge(ip.BlockCount.ToString(), BadgeStyle.Danger)));
                    columns.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.AddMarkupContent(32, "<p class=\"text-muted small\">No blocked IPs yet</p>");
            }
            builder.CloseElement();

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "metrics-table-wrapper");
            builder.AddMarkupContent(35, "<h6>Metrics by Domain</h6>");
            if (domainMetrics.Any())
            {
                builder.OpenComponent<RadzenDataGrid<DomainMetricsDto>>(36);
                builder.AddComponentParameter(37, "Data", domainMetrics);
                builder.AddComponentParameter(38, "Density", Density.Compact);
                builder.AddComponentParameter(39, "Columns", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<RadzenDataGridColumn<DomainMetricsDto>>(0);
                    columns.AddComponentParameter(1, "Property", "Domain");
                    columns.AddComponentParameter(2, "Title", "Domain");
                    // Domain names are shown in code cells; the Blocked and Allowed columns below
                    // use red and green badges.
                    columns.AddComponentParameter(3, "Template",
                        (RenderFragment<DomainMetricsDto>)(dm => CodeCell(dm.Domain)));
                    columns.CloseComponent();

                    columns.OpenComponent<RadzenDataGridColumn<DomainMetricsDto>>(4);
                    columns.AddComponentParameter(5, "Property", "Blocked");
                    columns.AddComponentParameter(6, "Title", "Blocked");
                    columns.AddComponentParameter(7, "Width", "80px");
                    columns.AddComponentParameter(8, "TextAlign", TextAlign.End);
                    columns.AddComponentParameter(9, "Template",
                        (RenderFragment<DomainMetricsDto>)(dm => CountBadge(dm.Blocked.ToString(), BadgeStyle.Danger)));
                    columns.CloseComponent();

                    columns.OpenComponent<RadzenDataGridColumn<DomainMetricsDto>>(10);
                    columns.AddComponentParameter(11, "Property", "Allowed");
                    columns.AddComponentParameter(12, "Title", "Allowed");
                    columns.AddComponentParameter(13, "Width", "80px");
                    columns.AddComponentParameter(14, "TextAlign", TextAlign.End);
                    columns.AddComponentParameter(15, "Template",
                        (RenderFragment<DomainMetricsDto>)(dm => CountBadge(dm.Allowed.ToString(), BadgeStyle.Success)));
                    columns.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.AddMarkupContent(40, "<p class=\"text-muted small\">No domain metrics yet</p>");
            }
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "metrics-timerange");
            builder.OpenComponent<RadzenIcon>(43);
            builder.AddComponentParameter(44, "Icon", "schedule");
            builder.CloseComponent();
            builder.OpenElement(45, "span");
            builder.AddContent(46, "Showing metrics from ");
            // The interactive server mode runs this code on the server, so ToLocalTime converts to
            // the server's time zone; "g" is the short date plus short time pattern of the current
            // culture.
            builder.AddContent(47, metricsSummary.From.ToLocalTime().ToString("g"));
            builder.AddContent(48, " to ");
            builder.AddContent(49, metricsSummary.To.ToLocalTime().ToString("g"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Shown when no summary is held: either loading has not produced one or the summary
            // call returned null or threw.
            builder.AddMarkupContent(50,
                "<p class=\"text-muted\">No metrics available. Metrics will appear once rate limiting is enabled and traffic is processed.</p>");
        }
    };

    /// <summary>
    /// Draws one colored summary tile; the class becomes, for example, "metric-card
    /// metric-blocked", and PageStyles gives each second class its own color.
    /// </summary>
    private static RenderFragment MetricCard(string cssClass, string label, string value) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metric-card " + cssClass);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "metric-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "metric-value");
        builder.AddContent(7, value);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Wraps a grid cell's text in a code element so IPs and domains appear in monospace.
    /// </summary>
    private static RenderFragment CodeCell(string text) => builder =>
    {
        builder.OpenElement(0, "code");
        builder.AddContent(1, text);
        builder.CloseElement();
    };

    /// <summary>
    /// Shows a count as a RadzenBadge in the given style, Danger for blocked counts and Success for
    /// allowed ones.
    /// </summary>
    private static RenderFragment CountBadge(string text, BadgeStyle style) => builder =>
    {
        builder.OpenComponent<RadzenBadge>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "BadgeStyle", style);
        builder.CloseComponent();
    };

    /// <summary>
    /// Builds the actions card (Save and Cancel) and a static card describing the four policy
    /// types.
    /// </summary>
    private RenderFragment RenderSidebar() => builder =>
    {
        builder.OpenComponent<RadzenCard>(0);
        builder.AddComponentParameter(1, "class", "actions-card");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(card =>
        {
            card.AddMarkupContent(0, "<h4>Actions</h4>");
            card.OpenComponent<RadzenButton>(1);
            // Text, icon, Disabled and IsBusy all follow isSaving, so they change only on a render
            // after HandleSubmit sets or clears it.
            card.AddComponentParameter(2, "Text", isSaving ? "Saving..." : "Save Settings");
            card.AddComponentParameter(3, "Icon", isSaving ? "" : "save");
            card.AddComponentParameter(4, "ButtonStyle", ButtonStyle.Primary);
            // The click runs HandleSubmit, which saves the current model object holding everything
            // typed into the bound inputs.
            card.AddComponentParameter(5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
            card.AddComponentParameter(6, "Disabled", isSaving);
            card.AddComponentParameter(7, "IsBusy", isSaving);
            card.AddComponentParameter(8, "Style", "width: 100%;");
            card.AddComponentParameter(9, "class", "mb-2");
            card.CloseComponent();

            card.OpenComponent<RadzenButton>(10);
            card.AddComponentParameter(11, "Text", "Cancel");
            card.AddComponentParameter(12, "ButtonStyle", ButtonStyle.Light);
            card.AddComponentParameter(13, "Variant", Variant.Flat);
            // Cancel leaves the page without saving; edits exist only in the in-memory model, so
            // they are lost with the component.
            card.AddComponentParameter(14, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            card.AddComponentParameter(15, "Style", "width: 100%;");
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<RadzenCard>(3);
        builder.AddComponentParameter(4, "class", "info-card mt-3");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(0, "div");
            card.AddAttribute(1, "class", "info-header");
            card.OpenComponent<RadzenIcon>(2);
            card.AddComponentParameter(3, "Icon", "speed");
            card.CloseComponent();
            card.AddMarkupContent(4, "<span>Rate Limiting</span>");
            card.CloseElement();
            // Fixed text that repeats the policy summaries in the dropdown labels; it does not
            // react to the selected policy.
            card.AddMarkupContent(5,
                "<div class=\"info-content\">" +
                "<p><strong>Fixed Window:</strong> Simple, resets at intervals</p>" +
                "<p><strong>Sliding Window:</strong> Smooth, rolling time window</p>" +
                "<p><strong>Token Bucket:</strong> Allows controlled bursts</p>" +
                "<p class=\"mb-0\"><strong>Concurrency:</strong> Limits simultaneous connections</p></div>");
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Loads the settings first and the metrics second, both while isLoading is still true, so the
    /// form appears only after both finish. Any exception from the settings fetch leaves model null
    /// and turns into an error notification.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            model = await RateLimitService.GetSettingsAsync();

            // A null result is treated as "nothing stored yet" and replaced by a disabled policy
            // of 100 requests per 60-second fixed window with an empty whitelist, so the form
            // always has an object to bind to.
            if (model is null)
            {
                // Initialize with defaults if no settings exist
                model = new RateLimitSettingsDto
                {
                    IsEnabled = false,
                    DefaultRequestsPerMinute = 100,
                    DefaultWindowSizeSeconds = 60,
                    PolicyType = RateLimitPolicyTypeDto.FixedWindow,
                    WhitelistIps = string.Empty
                };
            }

            // LoadMetrics catches every exception itself, so a metrics failure neither triggers
            // the error notification below nor stops the form from showing.
            await LoadMetrics();
        }
        catch (Exception ex)
        {
            // Shows the exception's message to the user for 5000 ms; model stays as it was, which
            // is null when GetSettingsAsync itself threw.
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
            // Cleared in finally so the spinner goes away on success and on failure; ComponentBase
            // re-renders once OnInitializedAsync completes.
            isLoading = false;
        }
    }

    /// <summary>
    /// Fetches the summary, the top blocked IPs and the per-domain metrics one after another.
    /// Errors are swallowed, so if a later call throws, the fields assigned by earlier calls keep
    /// their new values and the rest keep their old ones.
    /// </summary>
    private async Task LoadMetrics()
    {
        metricsLoading = true;
        try
        {
            // The window is the last seven days counted back from the current UTC time, which
            // matches the "Last 7 Days" header; for example, a call at noon UTC asks for data
            // since noon UTC seven days earlier.
            var from = DateTime.UtcNow.AddDays(-7);
            metricsSummary = await RateLimitService.GetMetricsSummaryAsync(from);
            // Asks the service for at most the top 10 blocked IPs.
            topBlockedIps = await RateLimitService.GetTopBlockedIpsAsync(10);
            // Unlike the summary, this call is given no start time, so its range is whatever the
            // service defaults to.
            domainMetrics = await RateLimitService.GetMetricsByDomainAsync();
        }
        catch
        {
            // Metrics are optional, don't show error
        }
        finally
        {
            // Cleared in finally so that a failed load still removes the spinner and frees the
            // Refresh button.
            metricsLoading = false;
        }
    }

    /// <summary>
    /// Validates the model, saves it through the service and notifies the user of the outcome. A
    /// null model, possible only after a failed load, makes it return without doing anything.
    /// </summary>
    private async Task HandleSubmit()
    {
        if (model is null)
            return;

        // No render happens before the first await, so a validation failure returns without
        // "Saving..." ever being shown.
        isSaving = true;

        try
        {
            // Basic validation
            if (model.DefaultRequestsPerMinute < 1)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Warning,
                    Summary = "Validation",
                    Detail = "Requests per minute must be at least 1",
                    Duration = 3000
                });
                // Returning from inside try still runs the finally block, so isSaving is reset on
                // validation failures too.
                return;
            }

            if (model.DefaultWindowSizeSeconds < 1)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Warning,
                    Summary = "Validation",
                    Detail = "Window size must be at least 1 second",
                    Duration = 3000
                });
                return;
            }

            // Sends the same object the inputs edit; a non-null reply is taken as success.
            var result = await RateLimitService.UpdateSettingsAsync(model);

            if (result is not null)
            {
                // Replaces the edited object with the server's copy; the next render rebinds every
                // input to this new instance because RenderGlobalSettings is called with model
                // each time.
                model = result;
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Saved",
                    Detail = "Rate limiting settings saved successfully",
                    Duration = 3000
                });
            }
            else
            {
                // On a null reply, model keeps the user's edits, so fixing the problem and
                // clicking Save again resends them.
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
            // Exceptions from the save call are shown with their message for 5000 ms, and the
            // edited model is kept.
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
            // Cleared in finally so the save button is enabled again after success, failure,
            // validation rejection or an exception.
            isSaving = false;
        }
    }

    private void Cancel()
    {
        // Navigates to the site root without saving or asking for confirmation.
        Navigation.NavigateTo("/");
    }

    /// <summary>
    /// Maps each policy type to the longer hint shown under the dropdown; an enum value not listed
    /// here gives an empty string.
    /// </summary>
    private static string GetPolicyDescription(RateLimitPolicyTypeDto policyType)
    {
        return policyType switch
        {
            RateLimitPolicyTypeDto.FixedWindow =>
                "Fixed Window: Requests reset at fixed intervals. Simple but can allow bursts at window boundaries.",
            RateLimitPolicyTypeDto.SlidingWindow =>
                "Sliding Window: Considers requests in a rolling time window. More accurate but slightly more resource-intensive.",
            RateLimitPolicyTypeDto.TokenBucket =>
                "Token Bucket: Allows short bursts while enforcing average rate. Good for APIs with variable traffic.",
            RateLimitPolicyTypeDto.Concurrency =>
                "Concurrency: Limits simultaneous connections rather than requests per time. Good for long-running requests.",
            _ => ""
        };
    }

    /// <summary>
    /// Raw string literal emitted as a style element on every render. Below 1024px the layout
    /// becomes one column, the sidebar moves above the form (order: -1), and the metric cards go
    /// from four to two per row; below 768px the request and window inputs stack vertically.
    /// </summary>
    private const string PageStyles = """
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

            .flex-1 { flex: 1; }

            .form-hint {
                display: block;
                font-size: 0.75rem;
                opacity: 0.6;
                margin-top: 0.25rem;
            }

            /* Enable Switch */
            .enable-switch {
                display: flex;
                align-items: flex-start;
                gap: 0.75rem;
                padding: 1rem;
                background: rgba(255, 255, 255, 0.03);
                border-radius: 8px;
            }

            .switch-content {
                flex: 1;
            }

            .switch-label {
                font-weight: 500;
                cursor: pointer;
            }

            .status-enabled {
                color: #4CAF50;
            }

            .status-disabled {
                opacity: 0.6;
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

            /* Metrics */
            .metrics-header {
                display: flex;
                justify-content: space-between;
                align-items: center;
                margin-bottom: 1rem;
                font-weight: 500;
            }

            .metrics-loading {
                display: flex;
                justify-content: center;
                padding: 2rem;
            }

            .metrics-cards {
                display: grid;
                grid-template-columns: repeat(4, 1fr);
                gap: 1rem;
                margin-bottom: 1.5rem;
            }

            .metric-card {
                padding: 1rem;
                border-radius: 8px;
                text-align: center;
            }

            .metric-label {
                font-size: 0.75rem;
                opacity: 0.8;
                margin-bottom: 0.25rem;
            }

            .metric-value {
                font-size: 1.5rem;
                font-weight: 600;
            }

            .metric-blocked {
                background: rgba(244, 67, 54, 0.15);
                color: #F44336;
            }

            .metric-allowed {
                background: rgba(76, 175, 80, 0.15);
                color: #4CAF50;
            }

            .metric-whitelisted {
                background: rgba(33, 150, 243, 0.15);
                color: #2196F3;
            }

            .metric-ips {
                background: rgba(255, 152, 0, 0.15);
                color: #FF9800;
            }

            .metrics-tables {
                display: grid;
                grid-template-columns: 1fr 1fr;
                gap: 1.5rem;
                margin-bottom: 1rem;
            }

            .metrics-table-wrapper h6 {
                margin: 0 0 0.75rem;
                font-size: 0.875rem;
                font-weight: 500;
            }

            .metrics-timerange {
                display: flex;
                align-items: center;
                gap: 0.5rem;
                font-size: 0.75rem;
                opacity: 0.6;
            }

            /* Input Styling */
            .form-section ::deep .rz-textbox,
            .form-section ::deep .rz-textarea,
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

                .metrics-cards {
                    grid-template-columns: repeat(2, 1fr);
                }

                .metrics-tables {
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
}
