/*
 * Renders a page, reachable only by authorized users, that lists audit log entries by building the
 * Blazor render tree by hand. The page has a header with two buttons, a card of filters, and then
 * a spinner, an empty notice or a paged grid, depending on state. On initialization it loads log
 * rows through the audit log client service using the current filter values, then loads the event
 * type names that fill the event type dropdown. Every filter change and the Refresh button go back
 * through LoadAuditLogs. That method toggles the shared isLoading flag, which picks the render
 * branch and disables the header buttons. Rows are dynamic objects, so each column template reads
 * their members by name at runtime.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Web.Services;
using Radzen;
using Radzen.Blazor;

namespace GARVIRIO.NET.Web.Components.Pages;

/// <summary>
/// Authorize requires an authenticated user before the /audit-logs route renders this component.
/// </summary>
[Authorize]
[Route("/audit-logs")]
[InteractiveServerRenderMode]
public class AuditLogs : ComponentBase
{
    [Inject] private ILogger<AuditLogs> Logger { get; set; } = default!;
    [Inject] private NotificationService NotificationService { get; set; } = default!;
    [Inject] private DialogService DialogService { get; set; } = default!;
    /// <summary>
    /// The only data source here: both the log query and the event type list come through this
    /// client service.
    /// </summary>
    [Inject] private IAuditLogClientService AuditLogService { get; set; } = default!;

    /// <summary>
    /// Rows are dynamic, so members such as Timestamp, EventType, EntityType, EntityId, EntityName,
    /// Action, UserEmail, IpAddress, NodeId and Success are bound only at runtime. A missing member
    /// or a value of the wrong type throws when the grid renders that cell, not at compile time.
    /// Null means no load has succeeded yet; null and an empty list both show the empty notice.
    /// </summary>
    private List<dynamic>? auditLogs;
    /// <summary>
    /// Raw event type names from the service; LoadEventTypes copies them into eventTypeOptions,
    /// which is what the dropdown actually binds to.
    /// </summary>
    private List<string> eventTypes = new();

    /// <summary>
    /// Starts true so that the first render, which happens while OnInitializedAsync is still
    /// awaiting, shows the spinner instead of the empty notice and keeps both header buttons
    /// disabled.
    /// </summary>
    private bool isLoading = true;

    // Filters
    private string? filterEventType = "";
    /// <summary>
    /// Both type filters start as empty strings rather than null, and that is the value the first
    /// load sends to the service. Each dropdown's Value is bound to the same field its ValueChanged
    /// writes.
    /// </summary>
    private string? filterEntityType = "";
    /// <summary>
    /// Start and end dates stay null until picked; because the pickers have ShowTime on, a chosen
    /// value carries hours and minutes as well as the date.
    /// </summary>
    private DateTime? filterStartDate;
    private DateTime? filterEndDate;

    // Typed options for dropdowns
    private List<TypeOption> eventTypeOptions = new();

    /// <summary>
    /// Fixed entity type choices. Value is what is sent as entityType and Label is what the
    /// dropdown shows; for example, picking "Proxy Host" filters on "ProxyHost".
    /// </summary>
    private readonly List<TypeOption> entityTypeOptions =
    [
        new("ProxyHost", "Proxy Host"),
        new("Stream", "Stream"),
        new("Certificate", "Certificate"),
        new("User", "User"),
        new("Configuration", "Configuration")
    ];

    /// <summary>
    /// Simple typed option for Radzen dropdowns.
    /// </summary>
    private sealed class TypeOption
    {
        /// <summary>
        /// Value and Label are looked up by name through the dropdowns' ValueProperty and
        /// TextProperty strings, so renaming either property breaks the dropdowns without a compile
        /// error.
        /// </summary>
        public string Value { get; set; }
        public string Label { get; set; }

        public TypeOption(string value, string label)
        {
            Value = value;
            Label = label;
        }
    }

    /// <summary>
    /// Builds the page in a fixed order: page title, header, filter card, then exactly one of
    /// spinner, empty notice or log grid, and finally the inline style block. The integer given to
    /// each builder call is a sequence number that Blazor's diff uses to match output between
    /// renders. Each must stay a fixed literal tied to its call. Nested RenderFragment builders
    /// such as BuildFilters number their own frames from zero.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Audit Logs - SolmeRex")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-container");

        // Header
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-header");
        // Static heading HTML goes in as a single markup frame, so its inner elements are not
        // tracked by their own sequence numbers.
        builder.AddMarkupContent(7, "<div class=\"page-title\"><h2>Audit Logs</h2>\n            <p class=\"text-muted\">Track all system changes and user actions</p></div>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "header-actions");

        builder.OpenComponent<RadzenButton>(10);
        builder.AddComponentParameter(11, "Text", "Refresh");
        builder.AddComponentParameter(12, "Icon", "refresh");
        builder.AddComponentParameter(13, "ButtonStyle", ButtonStyle.Light);
        // Creating the callback with this as receiver makes Blazor re-render this component around
        // RefreshLogs: once when it first awaits, which shows the spinner, and again when it
        // completes, which shows the reloaded rows.
        builder.AddComponentParameter(14, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshLogs));
        // Bound to isLoading, so the button stays disabled while a load runs. LoadAuditLogs clears
        // the flag in its finally block, so the button re-enables even after a failed load.
        builder.AddComponentParameter(15, "Disabled", isLoading);
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(16);
        builder.AddComponentParameter(17, "Text", "Cleanup Old Logs");
        builder.AddComponentParameter(18, "Icon", "delete_sweep");
        builder.AddComponentParameter(19, "ButtonStyle", ButtonStyle.Danger);
        builder.AddComponentParameter(20, "Variant", Variant.Outlined);
        builder.AddComponentParameter(21, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCleanupDialog));
        builder.AddComponentParameter(22, "Disabled", isLoading);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // Filters
        builder.OpenComponent<RadzenCard>(23);
        builder.AddComponentParameter(24, "class", "filters-card");
        // BuildFilters is passed as the card's ChildContent, so it runs on each render of the card
        // and reads the current filter fields and event type options each time.
        builder.AddAttribute(25, "ChildContent", (RenderFragment)BuildFilters);
        builder.CloseComponent();

        // Loading takes precedence over data: during a reload the grid is replaced by the spinner,
        // even though auditLogs still holds the previous rows.
        if (isLoading)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "loading-container");
            builder.OpenComponent<RadzenProgressBarCircular>(28);
            builder.AddComponentParameter(29, "ShowValue", false);
            builder.AddComponentParameter(30, "Mode", ProgressBarMode.Indeterminate);
            builder.AddComponentParameter(31, "Size", ProgressBarCircularSize.Medium);
            builder.CloseComponent();
            builder.AddMarkupContent(32, "<span>Loading audit logs...</span>");
            builder.CloseElement();
        }
        else if (auditLogs == null || !auditLogs.Any())
        {
            // Reached when loading has finished with either no list, as after a failed first load,
            // or an empty one. A failed reload after a successful one keeps the old list, so in
            // that case the grid stays instead.
            builder.OpenComponent<RadzenAlert>(33);
            builder.AddComponentParameter(34, "AlertStyle", AlertStyle.Info);
            builder.AddComponentParameter(35, "Shade", Shade.Default);
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenElement(37, "div");
                alert.AddAttribute(38, "class", "d-flex align-items-center gap-2");
                alert.OpenComponent<RadzenIcon>(39);
                alert.AddComponentParameter(40, "Icon", "info");
                alert.CloseComponent();
                alert.AddMarkupContent(41, "<span>No audit logs found.</span>");
                alert.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            // Only on this branch is auditLogs known to be non-null and non-empty, which
            // BuildLogsGrid relies on when it dereferences the list with the null-forgiving
            // operator.
            builder.OpenComponent<RadzenCard>(42);
            builder.AddComponentParameter(43, "class", "logs-card");
            builder.AddAttribute(44, "ChildContent", (RenderFragment)BuildLogsGrid);
            builder.CloseComponent();
        }

        builder.CloseElement();

        // The style block is emitted as raw markup after the page container on every render; the
        // class names it targets must match the ones set in the builder methods.
        builder.AddMarkupContent(45, PageStyles);
    }

    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "filters-header");
        builder.OpenComponent<RadzenIcon>(2);
        builder.AddComponentParameter(3, "Icon", "filter_list");
        builder.CloseComponent();
        builder.AddMarkupContent(4, "<span>Filters</span>");
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "filters-grid");

        // Event type
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "filter-group");
        builder.OpenComponent<RadzenLabel>(9);
        builder.AddComponentParameter(10, "Text", "Event Type");
        builder.CloseComponent();
        builder.OpenComponent<RadzenDropDown<string>>(11);
        // LoadEventTypes replaces eventTypeOptions rather than mutating it. The dropdown shows the
        // new list on the next render, and stays empty if that load failed.
        builder.AddComponentParameter(12, "Data", eventTypeOptions);
        builder.AddComponentParameter(13, "TextProperty", "Label");
        builder.AddComponentParameter(14, "ValueProperty", "Value");
        builder.AddComponentParameter(15, "Style", "width: 100%;");
        builder.AddComponentParameter(16, "AllowClear", true);
        builder.AddComponentParameter(17, "Placeholder", "All Events");
        // ApplyFilters reads the filter fields, not the value passed to Change, so it depends on
        // ValueChanged having stored the new selection first.
        builder.AddComponentParameter(18, "Change", EventCallback.Factory.Create<object>(this, _ => ApplyFilters()));
        builder.AddComponentParameter(19, "Value", filterEventType);
        builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, value => filterEventType = value));
        // ValueExpression identifies the bound field to the component; it must name the same field
        // that ValueChanged assigns.
        builder.AddComponentParameter(21, "ValueExpression", (Expression<Func<string?>>)(() => filterEventType));
        builder.CloseComponent();
        builder.CloseElement();

        // Entity type
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "filter-group");
        builder.OpenComponent<RadzenLabel>(24);
        builder.AddComponentParameter(25, "Text", "Entity Type");
        builder.CloseComponent();
        builder.OpenComponent<RadzenDropDown<string>>(26);
        builder.AddComponentParameter(27, "Data", entityTypeOptions);
        builder.AddComponentParameter(28, "TextProperty", "Label");
        builder.AddComponentParameter(29, "ValueProperty", "Value");
        builder.AddComponentParameter(30, "Style", "width: 100%;");
        builder.AddComponentParameter(31, "AllowClear", true);
        builder.AddComponentParameter(32, "Placeholder", "All Entities");
        builder.AddComponentParameter(33, "Change", EventCallback.Factory.Create<object>(this, _ => ApplyFilters()));
        builder.AddComponentParameter(34, "Value", filterEntityType);
        builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, value => filterEntityType = value));
        builder.AddComponentParameter(36, "ValueExpression", (Expression<Func<string?>>)(() => filterEntityType));
        builder.CloseComponent();
        builder.CloseElement();

        // Start date
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "filter-group");
        builder.OpenComponent<RadzenLabel>(39);
        builder.AddComponentParameter(40, "Text", "Start Date");
        builder.CloseComponent();
        // Typed DateTime? so the field can remain null until a date is chosen. The time of day is
        // included because ShowTime is on and the format shows hours and minutes.
        builder.OpenComponent<RadzenDatePicker<DateTime?>>(41);
        builder.AddComponentParameter(42, "ShowTime", true);
        builder.AddComponentParameter(43, "DateFormat", "yyyy-MM-dd HH:mm");
        builder.AddComponentParameter(44, "Style", "width: 100%;");
        // Each date change triggers a full reload, so picking both a start and an end date runs
        // two separate service calls.
        builder.AddComponentParameter(45, "Change", EventCallback.Factory.Create<DateTime?>(this, _ => ApplyFilters()));
        builder.AddComponentParameter(46, "Value", filterStartDate);
        builder.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => filterStartDate = value));
        builder.AddComponentParameter(48, "ValueExpression", (Expression<Func<DateTime?>>)(() => filterStartDate));
        builder.CloseComponent();
        builder.CloseElement();

        // End date
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "filter-group");
        builder.OpenComponent<RadzenLabel>(51);
        builder.AddComponentParameter(52, "Text", "End Date");
        builder.CloseComponent();
        builder.OpenComponent<RadzenDatePicker<DateTime?>>(53);
        builder.AddComponentParameter(54, "ShowTime", true);
        builder.AddComponentParameter(55, "DateFormat", "yyyy-MM-dd HH:mm");
        builder.AddComponentParameter(56, "Style", "width: 100%;");
        builder.AddComponentParameter(57, "Change", EventCallback.Factory.Create<DateTime?>(this, _ => ApplyFilters()));
        builder.AddComponentParameter(58, "Value", filterEndDate);
        builder.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => filterEndDate = value));
        builder.AddComponentParameter(60, "ValueExpression", (Expression<Func<DateTime?>>)(() => filterEndDate));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the entry-count heading and the data grid. The count is simply the number of rows
    /// currently held in auditLogs.
    /// </summary>
    private void BuildLogsGrid(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "logs-header");
        builder.OpenElement(2, "h5");
        builder.AddContent(3, "Audit Log Entries (");
        builder.AddContent(4, auditLogs!.Count);
        builder.AddContent(5, ")");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<RadzenDataGrid<dynamic>>(6);
        // Rows are ordered newest first by the dynamic Timestamp member on each render. This sets
        // only the initial order; the grid's column sorting can reorder it, and filtering and
        // 20-row paging apply on top. The cast gives the parameter the static IEnumerable<dynamic>
        // type that the grid's Data expects.
        builder.AddComponentParameter(7, "Data", (IEnumerable<dynamic>)auditLogs.OrderByDescending(l => l.Timestamp));
        builder.AddComponentParameter(8, "AllowFiltering", true);
        builder.AddComponentParameter(9, "FilterMode", FilterMode.Simple);
        builder.AddComponentParameter(10, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
        builder.AddComponentParameter(11, "AllowSorting", true);
        builder.AddComponentParameter(12, "AllowPaging", true);
        builder.AddComponentParameter(13, "PageSize", 20);
        builder.AddComponentParameter(14, "PagerHorizontalAlign", HorizontalAlign.Center);
        builder.AddComponentParameter(15, "Density", Density.Compact);
        builder.AddComponentParameter(16, "GridLines", DataGridGridLines.None);
        builder.AddComponentParameter(17, "class", "audit-grid");
        builder.AddAttribute(18, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Defines eight columns, each with a Template that reads members of the dynamic row. Explicit
    /// casts such as (string) and (DateTime) give each value a static type, so the builder call
    /// binds at compile time instead of through runtime binding. A row that lacks a member, or
    /// holds a value of another type, throws from the cast while that cell renders.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        // Timestamp
        builder.OpenComponent<RadzenDataGridColumn<dynamic>>(0);
        builder.AddComponentParameter(1, "Title", "Timestamp");
        builder.AddComponentParameter(2, "Width", "160px");
        builder.AddAttribute(3, "Template", (RenderFragment<dynamic>)(log => cell =>
        {
            cell.OpenElement(4, "span");
            cell.AddAttribute(5, "class", "timestamp");
            // Formats with a 24-hour clock to the second, so an afternoon hour shows as 14 rather
            // than 2. The value is printed as stored, with no time zone conversion here.
            cell.AddContent(6, ((DateTime)log.Timestamp).ToString("yyyy-MM-dd HH:mm:ss"));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        // Event type
        builder.OpenComponent<RadzenDataGridColumn<dynamic>>(7);
        builder.AddComponentParameter(8, "Title", "Event Type");
        builder.AddComponentParameter(9, "Width", "120px");
        builder.AddAttribute(10, "Template", (RenderFragment<dynamic>)(log => cell =>
        {
            cell.OpenComponent<RadzenBadge>(11);
            // The event type is shown as text inside a badge that always uses the primary style,
            // unlike the Action column, which picks a style per value.
            cell.AddComponentParameter(12, "Text", (string)log.EventType);
            cell.AddComponentParameter(13, "BadgeStyle", BadgeStyle.Primary);
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        // Entity
        builder.OpenComponent<RadzenDataGridColumn<dynamic>>(14);
        builder.AddComponentParameter(15, "Title", "Entity");
        builder.AddComponentParameter(16, "Width", "180px");
        builder.AddAttribute(17, "Template", (RenderFragment<dynamic>)(log => cell =>
        {
            // Entity details appear only when EntityType is non-empty. The id is added with a '#'
            // prefix when it is not null, and the name on its own line when it is non-empty; for
            // example, EntityType "User", EntityId 7 and no name render "User #7". Otherwise a
            // dash is shown, even if the id or name is set.
            if (!string.IsNullOrEmpty((string)log.EntityType))
            {
                cell.OpenElement(18, "div");
                cell.AddAttribute(19, "class", "entity-cell");
                cell.OpenElement(20, "strong");
                cell.AddContent(21, (string)log.EntityType);
                cell.CloseElement();
                if (log.EntityId != null)
                {
                    cell.OpenElement(22, "span");
                    cell.AddAttribute(23, "class", "entity-id");
                    cell.AddContent(24, "#");
                    // Cast to object so AddContent takes its object overload, which renders the
                    // id's string form whatever its runtime type.
                    cell.AddContent(25, (object)log.EntityId);
                    cell.CloseElement();
                }
                if (!string.IsNullOrEmpty((string)log.EntityName))
                {
                    cell.OpenElement(26, "small");
                    cell.AddAttribute(27, "class", "entity-name");
                    cell.AddContent(28, (string)log.EntityName);
                    cell.CloseElement();
                }
                cell.CloseElement();
            }
            else
            {
                cell.AddMarkupContent(29, "<span class=\"no-entity\">-</span>");
            }
        }));
        builder.CloseComponent();

        // Action
        builder.OpenComponent<RadzenDataGridColumn<dynamic>>(30);
        builder.AddComponentParameter(31, "Title", "Action");
        builder.AddComponentParameter(32, "Width", "110px");
        builder.AddAttribute(33, "Template", (RenderFragment<dynamic>)(log => cell =>
        {
            cell.OpenComponent<RadzenBadge>(34);
            cell.AddComponentParameter(35, "Text", (string)log.Action);
            // The badge colour comes from GetActionBadgeStyle, so an action name it does not list
            // still gets a badge, in the fallback style.
            cell.AddComponentParameter(36, "BadgeStyle", GetActionBadgeStyle((string)log.Action));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        // User
        builder.OpenComponent<RadzenDataGridColumn<dynamic>>(37);
        builder.AddComponentParameter(38, "Title", "User");
        builder.AddComponentParameter(39, "Width", "180px");
        builder.AddAttribute(40, "Template", (RenderFragment<dynamic>)(log => cell =>
        {
            // A null or empty UserEmail shows as System, and the IP address is then left out even
            // if present. With an email, the IP appears beneath it only when it is non-empty.
            if (!string.IsNullOrEmpty((string)log.UserEmail))
            {
                cell.OpenElement(41, "div");
                cell.AddAttribute(42, "class", "user-cell");
                cell.OpenElement(43, "span");
                cell.AddAttribute(44, "class", "user-email");
                cell.AddContent(45, (string)log.UserEmail);
                cell.CloseElement();
                if (!string.IsNullOrEmpty((string)log.IpAddress))
                {
                    cell.OpenElement(46, "code");
                    cell.AddAttribute(47, "class", "user-ip");
                    cell.AddContent(48, (string)log.IpAddress);
                    cell.CloseElement();
                }
                cell.CloseElement();
            }
            else
            {
                cell.AddMarkupContent(49, "<span class=\"system-user\">System</span>");
            }
        }));
        builder.CloseComponent();

        // Node
        builder.OpenComponent<RadzenDataGridColumn<dynamic>>(50);
        builder.AddComponentParameter(51, "Title", "Node");
        builder.AddComponentParameter(52, "Width", "120px");
        builder.AddAttribute(53, "Template", (RenderFragment<dynamic>)(log => cell =>
        {
            cell.OpenElement(54, "code");
            cell.AddAttribute(55, "class", "node-id");
            // Cast to object so that any node id type renders through the object overload of
            // AddContent.
            cell.AddContent(56, (object)log.NodeId);
            cell.CloseElement();
        }));
        builder.CloseComponent();

        // Status
        builder.OpenComponent<RadzenDataGridColumn<dynamic>>(57);
        builder.AddComponentParameter(58, "Title", "Status");
        builder.AddComponentParameter(59, "Width", "80px");
        builder.AddComponentParameter(60, "TextAlign", TextAlign.Center);
        builder.AddAttribute(61, "Template", (RenderFragment<dynamic>)(log => cell =>
        {
            // Success must convert to bool; a null or non-boolean value throws when the cell
            // renders rather than being treated as a failure.
            if ((bool)log.Success)
            {
                cell.OpenComponent<RadzenIcon>(62);
                cell.AddComponentParameter(63, "Icon", "check_circle");
                cell.AddComponentParameter(64, "class", "success-icon");
                cell.CloseComponent();
            }
            else
            {
                cell.OpenComponent<RadzenIcon>(65);
                cell.AddComponentParameter(66, "Icon", "cancel");
                cell.AddComponentParameter(67, "class", "failure-icon");
                cell.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Details
        builder.OpenComponent<RadzenDataGridColumn<dynamic>>(68);
        // This column has an empty title and no sorting or filtering because it holds only the
        // details button, not row data.
        builder.AddComponentParameter(69, "Title", "");
        builder.AddComponentParameter(70, "Width", "60px");
        builder.AddComponentParameter(71, "TextAlign", TextAlign.Center);
        builder.AddComponentParameter(72, "Sortable", false);
        builder.AddComponentParameter(73, "Filterable", false);
        builder.AddAttribute(74, "Template", (RenderFragment<dynamic>)(log => cell =>
        {
            cell.OpenComponent<RadzenButton>(75);
            cell.AddComponentParameter(76, "Icon", "visibility");
            cell.AddComponentParameter(77, "ButtonStyle", ButtonStyle.Light);
            cell.AddComponentParameter(78, "Variant", Variant.Text);
            cell.AddComponentParameter(79, "Size", ButtonSize.Small);
            // ShowDetails is called with a dynamic argument, so the call is bound at runtime and
            // its result is typed dynamic. The cast to Task turns it back into the Func<Task> the
            // EventCallback factory needs. Each lambda captures its own row, so each button opens
            // its own entry.
            cell.AddComponentParameter(80, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => (Task)ShowDetails(log)));
            cell.AddComponentParameter(81, "title", "View Details");
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads logs first and event types second, one after the other. The page shows the spinner
    /// while the first await is pending, and the event type dropdown stays empty until the second
    /// call finishes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAuditLogs();
        await LoadEventTypes();
    }

    /// <summary>
    /// Shared by the initial load, Refresh and every filter change. It sends all four current
    /// filter values with a limit of 100. On failure it logs the error and shows a five-second
    /// error notification, and auditLogs keeps whatever it held before. The finally block clears
    /// isLoading, so the page leaves the spinner either way.
    /// </summary>
    private async Task LoadAuditLogs()
    {
        try
        {
            // Set again here because isLoading is already false after the first load; the
            // re-render that follows the caller's first await then shows the spinner during a
            // refresh or filter change.
            isLoading = true;

            auditLogs = await AuditLogService.GetAuditLogsAsync(
                eventType: filterEventType,
                entityType: filterEntityType,
                startDate: filterStartDate,
                endDate: filterEndDate,
                limit: 100);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error loading audit logs");
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Error loading audit logs: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Errors here are only logged, with no notification, which leaves eventTypes and
    /// eventTypeOptions unchanged. Each returned name becomes both the value and the label, so a
    /// name X is both shown and sent as X.
    /// </summary>
    private async Task LoadEventTypes()
    {
        try
        {
            eventTypes = await AuditLogService.GetEventTypesAsync();
            eventTypeOptions = eventTypes.Select(e => new TypeOption(e, e)).ToList();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error loading event types");
        }
    }

    /// <summary>
    /// Reloads using the current filters rather than clearing them, then shows a two-second success
    /// notification once LoadAuditLogs returns.
    /// </summary>
    private async Task RefreshLogs()
    {
        await LoadAuditLogs();
        NotificationService.Notify(new NotificationMessage
        {
            Severity = NotificationSeverity.Success,
            Summary = "Refreshed",
            Detail = "Audit logs refreshed successfully.",
            Duration = 2000
        });
    }

    /// <summary>
    /// Every filter control's Change callback routes here. It takes no argument because
    /// LoadAuditLogs reads the filter fields, which ValueChanged has already updated.
    /// </summary>
    private async Task ApplyFilters()
    {
        await LoadAuditLogs();
    }

    /// <summary>
    /// Builds a plain-text summary from the dynamic row, with one line per field; a null UserEmail
    /// prints as System, and other null members interpolate as empty text.
    /// </summary>
    private async Task ShowDetails(dynamic log)
    {
        await DialogService.Alert(
            $"Event: {log.EventType}\n" +
            $"Action: {log.Action}\n" +
            $"Entity: {log.EntityType} #{log.EntityId}\n" +
            $"User: {log.UserEmail ?? "System"}\n" +
            $"Node: {log.NodeId}",
            "Audit Log Details",
            new AlertOptions { OkButtonText = "Close" });
    }

    private async Task ShowCleanupDialog()
    {
        var result = await DialogService.Confirm(
            "This will permanently delete old audit logs. Are you sure you want to continue?",
            "Cleanup Old Logs",
            new ConfirmOptions
            {
                OkButtonText = "Cleanup",
                CancelButtonText = "Cancel"
            });

        // Confirm yields a nullable bool, so any result other than true, including null, counts as
        // declined.
        if (result == true)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Info,
                Summary = "Info",
                Detail = "Cleanup feature available in Cluster Configuration settings.",
                Duration = 4000
            });
        }
    }

    /// <summary>
    /// Matches the action name exactly and case-sensitively. Deleted and Failed share the danger
    /// style. Any other value, including "created" in lower case or null, falls back to Secondary.
    /// </summary>
    private static BadgeStyle GetActionBadgeStyle(string action) => action switch
    {
        "Created" => BadgeStyle.Success,
        "Updated" => BadgeStyle.Info,
        "Deleted" => BadgeStyle.Danger,
        "Synced" => BadgeStyle.Primary,
        "Failed" => BadgeStyle.Danger,
        "Conflicted" => BadgeStyle.Warning,
        _ => BadgeStyle.Secondary
    };

    /// <summary>
    /// An attribute type, private to this component, that reports the interactive server render
    /// mode through its Mode override.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// A raw string literal holding the page's CSS, added as markup after the page container on
    /// every render. The media queries reduce the filter grid from four columns to two below 1200px
    /// wide and to one below 768px.
    /// </summary>
    private const string PageStyles = """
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

    .header-actions {
        display: flex;
        gap: 0.5rem;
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

    /* Filters Card */
    .filters-card {
        padding: 1rem 1.25rem !important;
        border-radius: 12px !important;
        background: rgba(30, 30, 46, 0.5) !important;
        border: 1px solid rgba(255, 255, 255, 0.1) !important;
        margin-bottom: 1rem;
    }

    .filters-header {
        display: flex;
        align-items: center;
        gap: 0.5rem;
        font-weight: 500;
        margin-bottom: 1rem;
    }

    .filters-grid {
        display: grid;
        grid-template-columns: repeat(4, 1fr);
        gap: 1rem;
    }

    .filter-group {
        display: flex;
        flex-direction: column;
        gap: 0.25rem;
    }

    .filters-card ::deep .rz-textbox,
    .filters-card ::deep .rz-dropdown,
    .filters-card ::deep .rz-datepicker {
        background: rgba(255, 255, 255, 0.05) !important;
        border: 1px solid rgba(255, 255, 255, 0.15) !important;
        border-radius: 6px !important;
    }

    /* Logs Card */
    .logs-card {
        padding: 0 !important;
        border-radius: 12px !important;
        background: rgba(30, 30, 46, 0.5) !important;
        border: 1px solid rgba(255, 255, 255, 0.1) !important;
        overflow: hidden;
    }

    .logs-header {
        padding: 0.75rem 1rem;
        background: rgba(0, 0, 0, 0.2);
        border-bottom: 1px solid rgba(255, 255, 255, 0.1);
    }

    .logs-header h5 {
        margin: 0;
        font-size: 0.9rem;
        font-weight: 500;
    }

    .audit-grid {
        border: none !important;
    }

    .audit-grid ::deep .rz-data-row {
        border-bottom: 1px solid rgba(255, 255, 255, 0.05);
    }

    .audit-grid ::deep .rz-data-row:hover {
        background: rgba(255, 255, 255, 0.03) !important;
    }

    .audit-grid ::deep .rz-data-row.failure-row {
        background: rgba(244, 67, 54, 0.1) !important;
    }

    .audit-grid ::deep th {
        background: rgba(0, 0, 0, 0.2) !important;
        font-weight: 500;
        font-size: 0.75rem;
        text-transform: uppercase;
        letter-spacing: 0.05em;
        opacity: 0.8;
    }

    .audit-grid ::deep td {
        padding: 0.6rem 1rem !important;
        vertical-align: middle;
    }

    .timestamp {
        font-size: 0.8rem;
        font-family: 'JetBrains Mono', monospace;
    }

    .entity-cell {
        display: flex;
        flex-direction: column;
        gap: 0.15rem;
    }

    .entity-id {
        font-size: 0.7rem;
        opacity: 0.6;
    }

    .entity-name {
        opacity: 0.7;
    }

    .no-entity {
        opacity: 0.4;
    }

    .user-cell {
        display: flex;
        flex-direction: column;
        gap: 0.15rem;
    }

    .user-email {
        font-size: 0.85rem;
    }

    .user-ip {
        font-size: 0.7rem;
        opacity: 0.7;
    }

    .system-user {
        opacity: 0.5;
        font-style: italic;
    }

    .node-id {
        font-size: 0.75rem;
    }

    .success-icon {
        color: #4CAF50;
    }

    .failure-icon {
        color: #f44336;
    }

    /* Mobile responsive */
    @media (max-width: 1200px) {
        .filters-grid {
            grid-template-columns: repeat(2, 1fr);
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

        .header-actions {
            flex-direction: column;
        }

        .filters-grid {
            grid-template-columns: 1fr;
        }
    }
</style>
""";
}
