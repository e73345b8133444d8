/*
 * Renders a settings page, restricted to the admin role, for a HAProxy integration, and builds its
 * Blazor render tree by hand instead of from markup. OnInitializedAsync loads the stored settings
 * into a mutable SettingsModel and fetches the process status, and isLoading keeps the page on a
 * spinner until that finishes. The form controls write straight into that model through
 * ValueChanged callbacks, and SaveSettings copies the model into an update DTO for the service.
 * The sidebar buttons call the service to test, reload, start or stop the process. Each handler
 * reports its outcome through the shared message and messageStyle fields, and most of them refresh
 * status so the badge and buttons follow the process state.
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

namespace GARVIRIO.NET.Web.Components.Pages.Settings;

/// <summary>
/// HAProxy settings configuration page.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/settings/haproxy")]
[InteractiveServerRenderMode]
public class HaProxySettings : ComponentBase
{
    /// <summary>
    /// Written out as raw markup by the last step of BuildRenderTree, so it comes after the page
    /// container on every render. Below 1024px the media query collapses the two-column grid (main
    /// form plus a 320px sidebar) into one column and sets order -1 on the sidebar, so the actions
    /// come before the form. Below 768px the form rows stack vertically.
    /// </summary>
    private const string PageStyles = "<style>\n    .page-container { padding: 1.5rem; max-width: 1200px; margin: 0 auto; }\n    .page-header { display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 1.5rem; flex-wrap: wrap; gap: 1rem; }\n    .page-title h2 { margin: 0; font-size: 1.75rem; font-weight: 600; }\n    .page-title .text-muted { margin-top: 0.25rem; opacity: 0.7; font-size: 0.875rem; }\n    .header-actions { display: flex; align-items: center; gap: 0.75rem; }\n    .version-text { font-size: 0.75rem; opacity: 0.5; font-family: 'JetBrains Mono', monospace; }\n    .loading-container { display: flex; flex-direction: column; align-items: center; justify-content: center; padding: 3rem; gap: 1rem; opacity: 0.7; }\n    .form-layout { display: grid; grid-template-columns: 1fr 320px; gap: 1.5rem; align-items: start; }\n    .form-main { display: flex; flex-direction: column; gap: 1rem; }\n    .form-section { border-radius: 12px !important; border: 1px solid rgba(255, 255, 255, 0.1) !important; background: rgba(30, 30, 46, 0.5) !important; }\n    .form-section ::deep .rz-fieldset-legend { font-weight: 500; font-size: 0.9rem; padding: 0 0.75rem; }\n    .form-section ::deep .rz-fieldset-content { padding: 1.25rem !important; }\n    .form-group { margin-bottom: 1rem; }\n    .form-row { display: flex; gap: 1rem; margin-bottom: 1rem; }\n    .flex-1 { flex: 1; }\n    .form-hint { display: block; font-size: 0.75rem; opacity: 0.6; margin-top: 0.25rem; }\n    .checkbox-group { display: flex; align-items: center; gap: 0.5rem; }\n    .checkbox-label { cursor: pointer; }\n    .form-section ::deep .rz-textbox, .form-section ::deep .rz-spinner, .form-section ::deep .rz-dropdown { background: rgba(255, 255, 255, 0.05) !important; border: 1px solid rgba(255, 255, 255, 0.15) !important; border-radius: 6px !important; }\n    .form-sidebar { position: sticky; top: 1rem; }\n    .actions-card { border-radius: 12px !important; padding: 1.25rem !important; background: rgba(30, 30, 46, 0.8) !important; border: 1px solid rgba(255, 255, 255, 0.1) !important; }\n    .actions-card h4 { margin: 0 0 1rem; font-size: 1rem; font-weight: 500; }\n    .info-card { border-radius: 12px !important; padding: 1rem !important; background: rgba(33, 150, 243, 0.1) !important; border: 1px solid rgba(33, 150, 243, 0.2) !important; }\n    .warning-card { border-radius: 12px !important; padding: 1rem !important; background: rgba(255, 152, 0, 0.1) !important; border: 1px solid rgba(255, 152, 0, 0.2) !important; }\n    .info-header { display: flex; align-items: center; gap: 0.5rem; font-weight: 500; margin-bottom: 0.75rem; color: #2196F3; }\n    .info-header.warning { color: #FF9800; }\n    .info-content { font-size: 0.8rem; opacity: 0.9; }\n    .info-content p { margin: 0 0 0.5rem; }\n    .info-content code { background: rgba(255, 255, 255, 0.1); padding: 0.25rem 0.5rem; border-radius: 4px; font-family: 'JetBrains Mono', monospace; font-size: 0.85em; display: inline-block; margin-top: 0.25rem; }\n    .mt-3 { margin-top: 1rem; }\n    .mb-2 { margin-bottom: 0.5rem; }\n    .mb-3 { margin-bottom: 1rem; }\n    @media (max-width: 1024px) { .form-layout { grid-template-columns: 1fr; } .form-sidebar { position: static; order: -1; } }\n    @media (max-width: 768px) { .page-container { padding: 1rem; } .form-row { flex-direction: column; } }\n</style>";

    /// <summary>
    /// Set by dependency injection before initialization; the null-forgiving initializer only
    /// silences the nullable warning.
    /// </summary>
    [Inject]
    private NotificationService NotificationService { get; set; } = null!;

    /// <summary>
    /// The only source of settings, status and process control for this page; every handler goes
    /// through it.
    /// </summary>
    [Inject]
    private IHaProxyClientService HaProxyService { get; set; } = null!;

    /// <summary>
    /// Stays null until GetSettingsAsync returns a non-null result. While it is null, the form
    /// branch of BuildRenderTree renders nothing.
    /// </summary>
    private SettingsModel? settings;
    /// <summary>
    /// Null until the first GetStatusAsync call succeeds, which hides the header badge, the action
    /// buttons and the not-installed card. Handlers replace it after actions that can change the
    /// process state.
    /// </summary>
    private HaProxyStatusDto? status;
    /// <summary>
    /// Starts true so that the render ComponentBase performs while OnInitializedAsync is still
    /// awaiting shows the spinner and not an empty form.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// True only while SaveSettings runs; it relabels the save button and disables it, so a second
    /// click cannot start an overlapping save.
    /// </summary>
    private bool isSaving;
    /// <summary>
    /// A null or empty value hides the alert in the actions card. Each handler overwrites it, and
    /// the alert's close button sets it back to null.
    /// </summary>
    private string? message;
    private AlertStyle messageStyle = AlertStyle.Info;

    /// <summary>
    /// The dropdown stores Value in SettingsModel.ProcessMode and shows Label. A stored mode that
    /// matches none of these three values has no entry to show as selected.
    /// </summary>
    private readonly List<OptionItem> processModeOptions =
    [
        new("auto", "Auto-detect"),
        new("systemd", "systemd (bare metal)"),
        new("docker", "Docker (USR2 signal)")
    ];

    /// <summary>
    /// Sequence numbers are fixed per call site, so the diff algorithm can match frames between
    /// renders. Helper methods take a base number and use consecutive offsets from it, and callers
    /// space the bases so the ranges never overlap. For example, AddNumeric at 92 takes 92 through
    /// 99, and the next control starts at 101.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Sets the document title through the PageTitle component; the content is a nested
        // fragment with its own sequence number.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "HAProxy Settings - SolmeRex")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-container");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-header");
        builder.AddMarkupContent(8, "<div class=\"page-title\"><h2>HAProxy Settings</h2>\n            <p class=\"text-muted\">Configure Layer 4 SNI routing via HAProxy</p></div>\n        ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "header-actions");
        // No badge appears until a status fetch has succeeded, so a failed load leaves the header
        // actions empty.
        if (status is not null)
        {
            if (status.IsInstalled)
            {
                builder.OpenComponent<RadzenBadge>(11);
                builder.AddComponentParameter(12, "Text", status.IsRunning ? "Running" : "Stopped");
                builder.AddComponentParameter(13, "BadgeStyle", status.IsRunning ? BadgeStyle.Success : BadgeStyle.Warning);
                builder.CloseComponent();
                // Version is optional in the status; when it is null only the badge shows.
                if (status.Version is not null)
                {
                    builder.OpenElement(14, "span");
                    builder.AddAttribute(15, "class", "version-text");
                    builder.AddContent(16, status.Version);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenComponent<RadzenBadge>(17);
                builder.AddComponentParameter(18, "Text", "Not Installed");
                builder.AddComponentParameter(19, "BadgeStyle", BadgeStyle.Danger);
                builder.CloseComponent();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        // This branch wins while loading. After loading, the form appears only if settings were
        // obtained, so a null result or a load exception leaves just the header.
        if (isLoading)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "loading-container");
            builder.OpenComponent<RadzenProgressBarCircular>(22);
            builder.AddComponentParameter(23, "ShowValue", false);
            builder.AddComponentParameter(24, "Mode", ProgressBarMode.Indeterminate);
            builder.AddComponentParameter(25, "Size", ProgressBarCircularSize.Medium);
            builder.CloseComponent();
            builder.AddMarkupContent(27, "<span>Loading settings...</span>");
            builder.CloseElement();
        }
        else if (settings is not null)
        {
            // Copies the field into a local, so every lambda below captures a reference that the
            // compiler knows is non-null. The setters in those lambdas write into this same
            // SettingsModel instance, which SaveSettings later reads.
            var model = settings;

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "form-layout");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "form-main");

            // Each fieldset body is a RenderFragment that the fieldset component invokes with its
            // own builder. Its sequence numbers are kept distinct from the outer ones all the
            // same.
            AddFieldset(builder, 32, "Integration", section =>
            {
                section.OpenElement(36, "div");
                section.AddAttribute(37, "class", "checkbox-group mb-3");
                // The switch takes slots 38 through 42 and its label starts at 44. The label's
                // target "enabled" matches the switch Name, so clicking the label toggles the
                // switch.
                AddSwitch(section, 38, "enabled", model.Enabled, v => model.Enabled = v, () => model.Enabled);
                AddLabel(section, 44, "Enable HAProxy Integration", "enabled", "checkbox-label");
                section.CloseElement();
                section.AddMarkupContent(49, "<small class=\"form-hint\">When enabled, SolmeRex manages HAProxy configuration for SNI-based TCP routing.</small>");

                section.OpenElement(50, "div");
                section.AddAttribute(51, "class", "form-group mt-3");
                AddLabel(section, 52, "Config File Path", "configPath");
                // The text box takes slots 56 through 61, so the next block starts at 63. The id
                // passed here is the same string the label above targets.
                AddTextBox(section, 56, "configPath", model.ConfigPath, v => model.ConfigPath = v, () => model.ConfigPath);
                section.CloseElement();

                section.OpenElement(63, "div");
                section.AddAttribute(64, "class", "form-group");
                AddLabel(section, 65, "Process Mode", "processMode");
                section.OpenComponent<RadzenDropDown<string>>(69);
                section.AddComponentParameter(70, "Data", processModeOptions);
                section.AddComponentParameter(71, "TextProperty", "Label");
                section.AddComponentParameter(72, "ValueProperty", "Value");
                section.AddComponentParameter(73, "Style", "width: 100%;");
                // Value, ValueChanged and ValueExpression together form a two-way binding. The
                // callback stores the chosen option's Value string into the model, and the
                // expression identifies the bound property for the component.
                section.AddComponentParameter(74, "Value", model.ProcessMode);
                // Because the callback is created with this component as the receiver, the page
                // re-renders after the model changes.
                section.AddComponentParameter(75, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.ProcessMode = v));
                section.AddComponentParameter(76, "ValueExpression", (Expression<Func<string>>)(() => model.ProcessMode));
                section.CloseComponent();
                section.AddMarkupContent(78, "<small class=\"form-hint\">How to manage the HAProxy process (auto-detected by default)</small>");
                section.CloseElement();
            });

            AddFieldset(builder, 80, "Performance", section =>
            {
                section.OpenElement(84, "div");
                section.AddAttribute(85, "class", "form-row");

                section.OpenElement(86, "div");
                section.AddAttribute(87, "class", "form-group flex-1");
                AddLabel(section, 88, "Global Max Connections", "maxConn");
                // The control accepts only 100 to 1,000,000 connections. The model itself has no
                // bounds, so these limits act only while the user is editing in this form.
                AddNumeric(section, 92, "maxConn", 100, 1000000, "width: 100%;", model.GlobalMaxConnections, v => model.GlobalMaxConnections = v, () => model.GlobalMaxConnections);
                section.CloseElement();

                section.OpenElement(101, "div");
                section.AddAttribute(102, "class", "form-group flex-1");
                AddLabel(section, 103, "Health Check Interval (s)", "healthInterval");
                // The interval is in seconds and limited to 1–300, while the three timeouts below
                // are in milliseconds, so their limits are larger.
                AddNumeric(section, 107, "healthInterval", 1, 300, "width: 100%;", model.DefaultHealthCheckIntervalSeconds, v => model.DefaultHealthCheckIntervalSeconds = v, () => model.DefaultHealthCheckIntervalSeconds);
                section.CloseElement();

                section.CloseElement();

                section.OpenElement(116, "div");
                section.AddAttribute(117, "class", "form-row");

                section.OpenElement(118, "div");
                section.AddAttribute(119, "class", "form-group flex-1");
                AddLabel(section, 120, "Connect Timeout (ms)", "connectTimeout");
                // A connect timeout can go as low as 100 ms, while the client and server timeouts
                // below start at 1000 ms and go up to 3,600,000 ms, which is one hour.
                AddNumeric(section, 124, "connectTimeout", 100, 300000, "width: 100%;", model.DefaultConnectTimeoutMs, v => model.DefaultConnectTimeoutMs = v, () => model.DefaultConnectTimeoutMs);
                section.CloseElement();

                section.OpenElement(133, "div");
                section.AddAttribute(134, "class", "form-group flex-1");
                AddLabel(section, 135, "Client Timeout (ms)", "clientTimeout");
                AddNumeric(section, 139, "clientTimeout", 1000, 3600000, "width: 100%;", model.DefaultClientTimeoutMs, v => model.DefaultClientTimeoutMs = v, () => model.DefaultClientTimeoutMs);
                section.CloseElement();

                section.OpenElement(148, "div");
                section.AddAttribute(149, "class", "form-group flex-1");
                AddLabel(section, 150, "Server Timeout (ms)", "serverTimeout");
                AddNumeric(section, 154, "serverTimeout", 1000, 3600000, "width: 100%;", model.DefaultServerTimeoutMs, v => model.DefaultServerTimeoutMs = v, () => model.DefaultServerTimeoutMs);
                section.CloseElement();

                section.CloseElement();
            });

            AddFieldset(builder, 163, "Privacy & Security", section =>
            {
                section.OpenElement(167, "div");
                section.AddAttribute(168, "class", "checkbox-group mb-3");
                // Same switch-plus-label pattern as the integration switch: the switch takes slots
                // 169 through 173 and its label starts at 175.
                AddSwitch(section, 169, "rejectUnmatched", model.RejectUnmatchedSni, v => model.RejectUnmatchedSni = v, () => model.RejectUnmatchedSni);
                AddLabel(section, 175, "Reject Unmatched SNI", "rejectUnmatched", "checkbox-label");
                section.CloseElement();
                section.AddMarkupContent(180, "<small class=\"form-hint mb-3\">Close connections with unknown SNI hostnames instead of routing to a default backend.</small>");

                section.OpenElement(181, "div");
                section.AddAttribute(182, "class", "checkbox-group mb-3");
                AddSwitch(section, 183, "logMetadata", model.LogConnectionMetadata, v => model.LogConnectionMetadata = v, () => model.LogConnectionMetadata);
                AddLabel(section, 189, "Log Connection Metadata", "logMetadata", "checkbox-label");
                section.CloseElement();
                section.AddMarkupContent(194, "<small class=\"form-hint mb-3\">Log timestamps, ports, and SNI hostnames (never traffic content). Disabled by default for privacy.</small>");

                // The retention field appears only while logging is switched on. Toggling the
                // switch re-renders the page through its callback, so the field appears or
                // disappears at once. A hidden value stays in the model and is still sent on save.
                if (model.LogConnectionMetadata)
                {
                    section.OpenElement(195, "div");
                    section.AddAttribute(196, "class", "form-group");
                    AddLabel(section, 197, "Log Retention (days)", "logRetention");
                    // The width is fixed at 200px here, while the other numeric fields stretch to
                    // their column.
                    AddNumeric(section, 201, "logRetention", 1, 365, "width: 200px;", model.LogRetentionDays, v => model.LogRetentionDays = v, () => model.LogRetentionDays);
                    section.CloseElement();
                }
            });

            AddFieldset(builder, 210, "Statistics Dashboard", section =>
            {
                section.OpenElement(214, "div");
                section.AddAttribute(215, "class", "checkbox-group mb-3");
                AddSwitch(section, 216, "statsEnabled", model.StatsEnabled, v => model.StatsEnabled = v, () => model.StatsEnabled);
                AddLabel(section, 222, "Enable Stats Page", "statsEnabled", "checkbox-label");
                section.CloseElement();

                // Same show-on-toggle rule as the retention field. The bind address and port stay
                // in the model and are saved even while the section is hidden.
                if (model.StatsEnabled)
                {
                    section.OpenElement(226, "div");
                    section.AddAttribute(227, "class", "form-row");

                    section.OpenElement(228, "div");
                    section.AddAttribute(229, "class", "form-group flex-1");
                    AddLabel(section, 230, "Stats Bind Address", "statsAddr");
                    AddTextBox(section, 234, "statsAddr", model.StatsBindAddress, v => model.StatsBindAddress = v, () => model.StatsBindAddress);
                    section.AddMarkupContent(241, "<small class=\"form-hint\">Recommend: 127.0.0.1 (localhost only for privacy)</small>");
                    section.CloseElement();

                    section.OpenElement(243, "div");
                    section.AddAttribute(244, "class", "form-group");
                    // The fixed width keeps the port box narrow beside the flexible address column
                    // in the same row.
                    section.AddAttribute(245, "style", "width: 160px;");
                    AddLabel(section, 246, "Stats Port", "statsPort");
                    // The limits 1–65535 match the range of valid TCP port numbers.
                    AddNumeric(section, 250, "statsPort", 1, 65535, "width: 100%;", model.StatsPort, v => model.StatsPort = v, () => model.StatsPort);
                    section.CloseElement();

                    section.CloseElement();
                }
            });

            builder.CloseElement();

            builder.OpenElement(259, "div");
            builder.AddAttribute(260, "class", "form-sidebar");

            builder.OpenComponent<RadzenCard>(261);
            builder.AddComponentParameter(262, "class", "actions-card");
            // Everything inside this card is rebuilt on each render, so the button label, disabled
            // state and alert reflect the current field values.
            builder.AddAttribute(263, "ChildContent", (RenderFragment)(card =>
            {
                card.AddMarkupContent(264, "<h4>Actions</h4>");

                card.OpenComponent<RadzenButton>(265);
                card.AddComponentParameter(266, "Text", isSaving ? "Saving..." : "Save Settings");
                // An empty icon while saving leaves room for the busy indicator that IsBusy shows.
                card.AddComponentParameter(267, "Icon", isSaving ? "" : "save");
                card.AddComponentParameter(268, "ButtonStyle", ButtonStyle.Primary);
                // Wraps SaveSettings with this component as the receiver. ComponentBase re-renders
                // once SaveSettings first awaits and again when it completes, so the Saving state
                // becomes visible.
                card.AddComponentParameter(269, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
                card.AddComponentParameter(270, "Disabled", isSaving);
                card.AddComponentParameter(271, "IsBusy", isSaving);
                card.AddComponentParameter(272, "Style", "width: 100%;");
                card.AddComponentParameter(273, "class", "mb-2");
                card.CloseComponent();

                // Checks the form's current Enabled value, not the saved one, so switching the
                // integration on shows these buttons even before saving. The buttons also need a
                // known status that reports HAProxy as installed.
                if (model.Enabled && status is not null && status.IsInstalled)
                {
                    AddActionButton(card, 274, "Test Config", "check_circle", ButtonStyle.Info, TestConfig, "mb-2");

                    // A running process offers reload and stop; a stopped one offers only start.
                    // The set changes after a handler refreshes status.
                    if (status.IsRunning)
                    {
                        AddActionButton(card, 282, "Reload HAProxy", "refresh", ButtonStyle.Warning, ReloadHaProxy, "mb-2");
                        AddActionButton(card, 291, "Stop HAProxy", "stop", ButtonStyle.Danger, StopHaProxy);
                    }
                    else
                    {
                        AddActionButton(card, 298, "Start HAProxy", "play_arrow", ButtonStyle.Success, StartHaProxy);
                    }
                }

                // The alert is rendered only inside this card, and its style comes from the
                // handler that last set the message.
                if (!string.IsNullOrEmpty(message))
                {
                    card.OpenComponent<RadzenAlert>(305);
                    card.AddComponentParameter(306, "AlertStyle", messageStyle);
                    card.AddComponentParameter(307, "Shade", Shade.Lighter);
                    card.AddComponentParameter(308, "AllowClose", true);
                    // Clearing the message is enough to hide the alert, because the callback's
                    // re-render skips this block when the message is empty.
                    card.AddComponentParameter(309, "Close", EventCallback.Factory.Create(this, () => { message = null; }));
                    card.AddComponentParameter(310, "class", "mt-3");
                    card.AddAttribute(311, "ChildContent", (RenderFragment)(alert => alert.AddContent(312, message)));
                    card.CloseComponent();
                }
            }));
            builder.CloseComponent();

            // Shown only when a status was obtained and reports no installation. An unknown status
            // shows neither this card nor the action buttons.
            if (status is not null && !status.IsInstalled)
            {
                builder.OpenComponent<RadzenCard>(313);
                builder.AddComponentParameter(314, "class", "warning-card mt-3");
                builder.AddAttribute(315, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenElement(316, "div");
                    card.AddAttribute(317, "class", "info-header warning");
                    card.OpenComponent<RadzenIcon>(318);
                    card.AddComponentParameter(319, "Icon", "warning");
                    card.CloseComponent();
                    card.AddMarkupContent(321, "<span>HAProxy Not Found</span>");
                    card.CloseElement();
                    card.AddMarkupContent(323, "<div class=\"info-content\"><p>HAProxy is not installed on this system. Install it to enable SNI routing:</p>\n                            <code>apt install haproxy</code></div>");
                }));
                builder.CloseComponent();
            }

            // A fixed informational card that is always rendered in the sidebar once the form
            // branch is reached.
            builder.OpenComponent<RadzenCard>(324);
            builder.AddComponentParameter(325, "class", "info-card mt-3");
            builder.AddAttribute(326, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(327, "div");
                card.AddAttribute(328, "class", "info-header");
                card.OpenComponent<RadzenIcon>(329);
                card.AddComponentParameter(330, "Icon", "security");
                card.CloseComponent();
                card.AddMarkupContent(332, "<span>Privacy First</span>");
                card.CloseElement();
                card.AddMarkupContent(334, "<div class=\"info-content\"><p>HAProxy stats are bound to localhost only. Connection logging is disabled by default.</p>\n                        <p>Unmatched SNI connections are rejected to prevent domain probing.</p></div>");
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        // The style block sits outside the page container and uses the last sequence number in the
        // method.
        builder.AddMarkupContent(336, PageStyles);
    }

    /// <summary>
    /// Takes slots from sequence to sequence+3. The caller's content becomes the fieldset's
    /// ChildContent and is rendered by the fieldset with its own builder.
    /// </summary>
    private static void AddFieldset(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
    {
        builder.OpenComponent<RadzenFieldset>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "class", "form-section");
        builder.AddAttribute(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// The component argument must equal the Name or id given to the control it labels, which links
    /// the two. The class slot at sequence+3 is reserved even when no class is passed, so the next
    /// base must be at least sequence+4; for example, a label at 44 sets the next start at 48 or
    /// later.
    /// </summary>
    private static void AddLabel(RenderTreeBuilder builder, int sequence, string text, string component, string? cssClass = null)
    {
        builder.OpenComponent<RadzenLabel>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "Component", component);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(sequence + 3, "class", cssClass);
        }
        builder.CloseComponent();
    }

    /// <summary>
    /// Takes slots from sequence to sequence+4. The ValueChanged callback is bound to this
    /// component, so each toggle runs the setter and then re-renders the page, which the
    /// conditional sections depend on.
    /// </summary>
    private void AddSwitch(RenderTreeBuilder builder, int sequence, string name, bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression)
    {
        builder.OpenComponent<RadzenSwitch>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Value", value);
        builder.AddComponentParameter(sequence + 3, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
        builder.AddComponentParameter(sequence + 4, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Takes six slots, from sequence to sequence+5. The id parameter is passed as an unmatched
    /// attribute and becomes the input's id, which the matching label targets.
    /// </summary>
    private void AddTextBox(RenderTreeBuilder builder, int sequence, string id, string value, Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        builder.OpenComponent<RadzenTextBox>(sequence);
        builder.AddComponentParameter(sequence + 1, "id", id);
        builder.AddComponentParameter(sequence + 2, "Style", "width: 100%;");
        builder.AddComponentParameter(sequence + 3, "Value", value);
        builder.AddComponentParameter(sequence + 4, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(sequence + 5, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Takes eight slots, from sequence to sequence+7; a call at 92 uses 92 through 99. Min and Max
    /// are passed as nullable decimals to match the numeric control's bound parameters, while the
    /// value itself stays an int.
    /// </summary>
    private void AddNumeric(RenderTreeBuilder builder, int sequence, string name, decimal min, decimal max, string style, int value, Action<int> setValue, Expression<Func<int>> valueExpression)
    {
        builder.OpenComponent<RadzenNumeric<int>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        // The widening casts turn the caller's decimal limits into the nullable type the control's
        // Min and Max parameters are declared with.
        builder.AddComponentParameter(sequence + 2, "Min", (decimal?)min);
        builder.AddComponentParameter(sequence + 3, "Max", (decimal?)max);
        builder.AddComponentParameter(sequence + 4, "Style", style);
        builder.AddComponentParameter(sequence + 5, "Value", value);
        builder.AddComponentParameter(sequence + 6, "ValueChanged", EventCallback.Factory.Create<int>(this, setValue));
        builder.AddComponentParameter(sequence + 7, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Takes slots from sequence to sequence+7, with the optional class in the last one; a call at
    /// 274 leaves the next free number at 282. All action buttons share the outlined variant and
    /// full width, and the async handler is wrapped with this component as receiver so its message
    /// and status changes are rendered after it finishes.
    /// </summary>
    private void AddActionButton(RenderTreeBuilder builder, int sequence, string text, string icon, ButtonStyle buttonStyle, Func<Task> onClick, string? cssClass = null)
    {
        builder.OpenComponent<RadzenButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "Icon", icon);
        builder.AddComponentParameter(sequence + 3, "ButtonStyle", buttonStyle);
        builder.AddComponentParameter(sequence + 4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(sequence + 5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(sequence + 6, "Style", "width: 100%;");
        if (cssClass is not null)
        {
            builder.AddComponentParameter(sequence + 7, "class", cssClass);
        }
        builder.CloseComponent();
    }

    /// <summary>
    /// The settings are fetched before the status. If the settings call throws, the status is never
    /// fetched and stays null, and the finally block still ends the loading state, so the page
    /// always leaves the spinner.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var data = await HaProxyService.GetSettingsAsync();
            // A null result skips building the model, so settings stays null and the form branch
            // does not render, even though the status fetch below still runs.
            if (data is not null)
            {
                // Copies all fourteen properties of the loaded settings, so none of the
                // SettingsModel defaults survive this path.
                settings = new SettingsModel
                {
                    Enabled = data.Enabled,
                    ConfigPath = data.ConfigPath,
                    GlobalMaxConnections = data.GlobalMaxConnections,
                    DefaultConnectTimeoutMs = data.DefaultConnectTimeoutMs,
                    DefaultClientTimeoutMs = data.DefaultClientTimeoutMs,
                    DefaultServerTimeoutMs = data.DefaultServerTimeoutMs,
                    StatsEnabled = data.StatsEnabled,
                    StatsPort = data.StatsPort,
                    StatsBindAddress = data.StatsBindAddress,
                    LogConnectionMetadata = data.LogConnectionMetadata,
                    LogRetentionDays = data.LogRetentionDays,
                    RejectUnmatchedSni = data.RejectUnmatchedSni,
                    DefaultHealthCheckIntervalSeconds = data.DefaultHealthCheckIntervalSeconds,
                    ProcessMode = data.ProcessMode
                };
            }

            status = await HaProxyService.GetStatusAsync();
        }
        catch (Exception ex)
        {
            message = $"Failed to load settings: {ex.Message}";
            messageStyle = AlertStyle.Danger;
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task SaveSettings()
    {
        // Guards the DTO construction below; the save button only exists when settings is
        // non-null, so this mainly covers unexpected calls.
        if (settings is null) return;

        isSaving = true;
        // Clears any earlier alert so that a stale success or error message does not show beside
        // the new save.
        message = null;

        try
        {
            // Sends every form value, including those in currently hidden sections, so toggling a
            // section off does not discard its other values.
            var dto = new UpdateHaProxySettingsDto(
                Enabled: settings.Enabled,
                ConfigPath: settings.ConfigPath,
                GlobalMaxConnections: settings.GlobalMaxConnections,
                DefaultConnectTimeoutMs: settings.DefaultConnectTimeoutMs,
                DefaultClientTimeoutMs: settings.DefaultClientTimeoutMs,
                DefaultServerTimeoutMs: settings.DefaultServerTimeoutMs,
                StatsEnabled: settings.StatsEnabled,
                StatsPort: settings.StatsPort,
                StatsBindAddress: settings.StatsBindAddress,
                LogConnectionMetadata: settings.LogConnectionMetadata,
                LogRetentionDays: settings.LogRetentionDays,
                RejectUnmatchedSni: settings.RejectUnmatchedSni,
                DefaultHealthCheckIntervalSeconds: settings.DefaultHealthCheckIntervalSeconds,
                ProcessMode: settings.ProcessMode
            );

            await HaProxyService.UpdateSettingsAsync(dto);

            // The toast is shown for 3000 ms, which is three seconds. It reports success without
            // using the alert card.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Saved",
                Detail = "HAProxy settings updated successfully",
                Duration = 3000
            });

            // Saving can change the configured mode or enablement, so the status is fetched again.
            // If only this refresh throws, the toast has already appeared and the catch then sets
            // an error alert as well.
            status = await HaProxyService.GetStatusAsync();
        }
        catch (Exception ex)
        {
            message = $"Failed to save: {ex.Message}";
            messageStyle = AlertStyle.Danger;
        }
        finally
        {
            // Runs on success and on failure, so the save button becomes usable again in either
            // case.
            isSaving = false;
        }
    }

    private async Task TestConfig()
    {
        try
        {
            var result = await HaProxyService.TestConfigAsync();

            // A null result counts as a failure, just like an explicit Success of false. Neither
            // case refreshes status, because a test does not change the process state.
            if (result?.Success == true)
            {
                message = "Configuration test passed";
                messageStyle = AlertStyle.Success;
            }
            else
            {
                // When neither a result nor an error text is available, the message reads "Unknown
                // error".
                message = $"Config test failed: {result?.ErrorMessage ?? "Unknown error"}";
                messageStyle = AlertStyle.Danger;
            }
        }
        catch (Exception ex)
        {
            message = $"Error: {ex.Message}";
            messageStyle = AlertStyle.Danger;
        }
    }

    private async Task ReloadHaProxy()
    {
        try
        {
            // The service reports reload success as a boolean rather than throwing, so both
            // outcomes are handled here before the status is refreshed.
            var success = await HaProxyService.ReloadAsync();
            if (success)
            {
                message = "HAProxy reloaded successfully";
                messageStyle = AlertStyle.Success;
            }
            else
            {
                message = "Failed to reload HAProxy";
                messageStyle = AlertStyle.Danger;
            }

            // Runs whatever the reload result was, so the badge reflects the real state after a
            // failed reload too. An exception from the reload itself skips this refresh.
            status = await HaProxyService.GetStatusAsync();
        }
        catch (Exception ex)
        {
            message = $"Error: {ex.Message}";
            messageStyle = AlertStyle.Danger;
        }
    }

    private async Task StartHaProxy()
    {
        try
        {
            await HaProxyService.StartAsync();
            // The success message is set before the status refresh. If that refresh throws, the
            // catch replaces it with an error, even though the start call itself succeeded.
            message = "HAProxy started";
            messageStyle = AlertStyle.Success;
            status = await HaProxyService.GetStatusAsync();
        }
        catch (Exception ex)
        {
            message = $"Error: {ex.Message}";
            messageStyle = AlertStyle.Danger;
        }
    }

    private async Task StopHaProxy()
    {
        try
        {
            await HaProxyService.StopAsync();
            message = "HAProxy stopped";
            // A successful stop is shown in warning style rather than success, and the status
            // refresh that follows swaps the stop and reload buttons for the start button.
            messageStyle = AlertStyle.Warning;
            status = await HaProxyService.GetStatusAsync();
        }
        catch (Exception ex)
        {
            message = $"Error: {ex.Message}";
            messageStyle = AlertStyle.Danger;
        }
    }

    /// <summary>
    /// A mutable copy of the settings that the form controls edit in place, with one property for
    /// each field of the update DTO. The initializers are defaults only; the one construction in
    /// OnInitializedAsync overwrites every property.
    /// </summary>
    private sealed class SettingsModel
    {
        public bool Enabled { get; set; }
        public string ConfigPath { get; set; } = "/etc/haproxy/haproxy.cfg";
        public int GlobalMaxConnections { get; set; } = 10000;
        public int DefaultConnectTimeoutMs { get; set; } = 5000;
        public int DefaultClientTimeoutMs { get; set; } = 50000;
        public int DefaultServerTimeoutMs { get; set; } = 50000;
        public bool StatsEnabled { get; set; } = true;
        public int StatsPort { get; set; } = 8404;
        public string StatsBindAddress { get; set; } = "127.0.0.1";
        public bool LogConnectionMetadata { get; set; }
        public int LogRetentionDays { get; set; } = 7;
        public bool RejectUnmatchedSni { get; set; } = true;
        public int DefaultHealthCheckIntervalSeconds { get; set; } = 5;
        public string ProcessMode { get; set; } = "auto";
    }

    /// <summary>
    /// The dropdown reads these properties by the names "Label" and "Value" given as TextProperty
    /// and ValueProperty, so renaming either property breaks the option text or the stored value.
    /// </summary>
    private sealed class OptionItem
    {
        public string Value { get; set; }
        public string Label { get; set; }

        public OptionItem(string value, string label)
        {
            Value = value;
            Label = label;
        }
    }

    /// <summary>
    /// Reports the interactive server render mode, under which the ValueChanged and Click callbacks
    /// on this page run over a live server connection.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
