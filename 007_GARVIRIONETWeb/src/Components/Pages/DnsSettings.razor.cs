/*
 * Renders an admin-only DNS integration page for proxy hosts, building its whole render tree in C#
 * instead of Razor markup. RefreshAllAsync loads the integration status, the provider list and the
 * managed records from IDnsClientService into fields. BuildRenderTree then draws a status panel, a
 * provider grid, an optional inline provider editor, a record grid and a sidebar from those
 * fields. Buttons call async handlers that go through the service, report the outcome through
 * NotificationService and, after a change succeeds, reload everything. The editor's state is
 * editingProvider, showProviderForm and availableZones; the open and cancel methods set all three
 * together, and SaveProviderAsync turns the bound model into a create or an update call depending
 * on its Id.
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
/// The attributes restrict the page to users in the "admin" role, map it to the /settings/dns route
/// and select its render mode through the nested attribute declared at the bottom of the class.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/settings/dns")]
[DnsSettings.ServerRenderMode]
public class DnsSettings : ComponentBase
{
    /// <summary>
    /// The injected services are filled in by dependency injection before any lifecycle method
    /// runs; the null! initializers only silence the nullable warning and are never read as null.
    /// </summary>
    [Inject] private DialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    /// <summary>
    /// Every load, save, delete, activate, test and zone lookup goes through this client; the page
    /// keeps no data of its own beyond what the last RefreshAllAsync returned.
    /// </summary>
    [Inject] private IDnsClientService DnsService { get; set; } = null!;

    /// <summary>
    /// Stays null until the first successful status call; the status panel then falls back to
    /// "Disabled", "None" and zero counts instead of failing.
    /// </summary>
    private DnsIntegrationStatusDto? integrationStatus;
    private List<DnsProviderDto> providers = new();
    private List<DnsRecordDto> managedRecords = new();
    /// <summary>
    /// Starts true so the render that happens while OnInitializedAsync is still awaiting shows the
    /// spinner rather than empty grids.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// True only while SaveProviderAsync is awaiting the service; it drives the save button's busy
    /// state and disables it, so a second click cannot send a duplicate request.
    /// </summary>
    private bool isSaving = false;

    // Provider form
    private bool showProviderForm = false;
    /// <summary>
    /// Must be non-null whenever showProviderForm is true, because BuildProviderForm dereferences
    /// it with the null-forgiving operator; an Id of 0 marks a provider that has not been saved
    /// yet.
    /// </summary>
    private EditProviderModel? editingProvider;
    /// <summary>
    /// Filled by FetchZonesAsync and cleared whenever the form is opened or closed, so zones
    /// fetched for one provider never appear as suggestions for another.
    /// </summary>
    private List<string> availableZones = new();
    /// <summary>
    /// The provider type dropdown offers just these entries; the single value matches the default
    /// set in ShowAddProviderDialog and EditProviderModel.
    /// </summary>
    private readonly List<string> providerTypes = new() { "Technitium" };

    /// <summary>
    /// Builds the whole page by hand: a page title, a header, then either the loading spinner or a
    /// two-column layout, followed by the inline style block. Sequence numbers are fixed constants
    /// for each source position so the Blazor diff can match frames between renders; the helper
    /// methods receive a base number and add offsets to it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "DNS Integration - SolmeRex")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-container");
        builder.AddMarkupContent(6, "<div class=\"page-header\"><div class=\"page-title\"><h2>DNS Integration</h2>\n<p class=\"text-muted\">Configure automatic DNS record management for proxy hosts</p></div></div>");

        // While loading, nothing below the header is rendered, including an open provider form;
        // its model stays in the fields and reappears once loading ends.
        if (isLoading)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "loading-container");
            builder.OpenComponent<RadzenProgressBarCircular>(9);
            builder.AddComponentParameter(10, "ShowValue", false);
            builder.AddComponentParameter(11, "Mode", ProgressBarMode.Indeterminate);
            builder.AddComponentParameter(12, "Size", ProgressBarCircularSize.Medium);
            builder.CloseComponent();
            builder.AddMarkupContent(14, "<span>Loading DNS configuration...</span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "settings-layout");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "settings-main");
            BuildStatusSection(builder);
            BuildProvidersSection(builder);
            // The editor appears between the provider grid and the record grid only while
            // showProviderForm is set; closing it removes its whole subtree from the render.
            if (showProviderForm)
            {
                BuildProviderForm(builder);
            }
            BuildRecordsSection(builder);
            builder.CloseElement();

            // The sidebar is emitted inside settings-layout but after settings-main, making it the
            // second grid column (320px wide in PageStyles).
            BuildSidebar(builder);
            builder.CloseElement();
        }

        builder.CloseElement();
        // The style block is added as raw markup after the page container on every render, so the
        // page carries its own CSS without a separate stylesheet.
        builder.AddMarkupContent(537, PageStyles);
    }

    /// <summary>
    /// Draws five status tiles inside a fieldset: the enabled indicator and four value tiles. All
    /// values come from integrationStatus with fallbacks, so a failed or pending load still
    /// renders.
    /// </summary>
    private void BuildStatusSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenFieldset>(19);
        builder.AddComponentParameter(20, "Text", "Integration Status");
        builder.AddComponentParameter(21, "class", "form-section status-section");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(content =>
        {
            // A null status and an explicit false both count as disabled, which selects the
            // "disabled" indicator class and the grey dot.
            var enabled = integrationStatus?.IsEnabled ?? false;

            content.OpenElement(23, "div");
            content.AddAttribute(24, "class", "status-grid");

            content.OpenElement(25, "div");
            content.AddAttribute(26, "class", "status-item primary");
            content.OpenElement(27, "div");
            content.AddAttribute(28, "class", "status-indicator " + (enabled ? "enabled" : "disabled"));
            content.AddMarkupContent(29, "<span class=\"indicator-dot\"></span>");
            content.OpenElement(30, "span");
            content.AddAttribute(31, "class", "indicator-text");
            content.AddContent(32, enabled ? "Enabled" : "Disabled");
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(34, "<div class=\"status-label\">DNS Integration</div>");
            content.CloseElement();

            // The base sequences 36, 44, 52 and 60 are 8 apart because AddStatusItem uses offsets
            // 0 through 6 from its base; a smaller gap would give two frames the same sequence
            // number.
            AddStatusItem(content, 36, "status-value", integrationStatus?.ActiveProviderName ?? "None", "Active Provider");
            // The counts are boxed to object and written as text; for example a status with 12
            // managed records shows "12", and a missing status shows "0".
            AddStatusItem(content, 44, "status-value", integrationStatus?.TotalManagedRecords ?? 0, "Managed Records");
            AddStatusItem(content, 52, "status-value success", integrationStatus?.SyncedRecords ?? 0, "Synced");
            // The lifted comparison is false when the status is null, giving "status-value " with
            // no modifier; with FailedRecords = 3 the class becomes "status-value error" and the
            // tile turns red.
            AddStatusItem(content, 60, "status-value " + (integrationStatus?.FailedRecords > 0 ? "error" : ""), integrationStatus?.FailedRecords ?? 0, "Failed");

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes one tile: a value div with the given class and a label div. The label is pasted into
    /// raw markup without HTML encoding, so callers must pass plain fixed text, as all four calls
    /// in BuildStatusSection do.
    /// </summary>
    private static void AddStatusItem(RenderTreeBuilder builder, int sequence, string valueClass, object value, string label)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "status-item");
        builder.OpenElement(sequence + 2, "div");
        builder.AddAttribute(sequence + 3, "class", valueClass);
        builder.AddContent(sequence + 4, value);
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 6, $"<div class=\"status-label\">{label}</div>");
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the provider fieldset: an info alert, then the provider grid or an empty-state
    /// message, then an Add Provider button.
    /// </summary>
    private void BuildProvidersSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenFieldset>(68);
        builder.AddComponentParameter(69, "Text", "DNS Providers");
        builder.AddComponentParameter(70, "class", "form-section");
        builder.AddAttribute(71, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<RadzenAlert>(72);
            content.AddComponentParameter(73, "AlertStyle", AlertStyle.Info);
            content.AddComponentParameter(74, "Shade", Shade.Lighter);
            content.AddComponentParameter(75, "class", "mb-3");
            content.AddAttribute(76, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenElement(77, "div");
                alert.AddAttribute(78, "class", "d-flex align-items-start gap-2");
                alert.OpenComponent<RadzenIcon>(79);
                alert.AddComponentParameter(80, "Icon", "info");
                alert.CloseComponent();
                alert.AddMarkupContent(82, "<span>Configure DNS providers to automatically create and manage DNS records when proxy hosts are created. Only one provider can be active at a time.</span>");
                alert.CloseElement();
            }));
            content.CloseComponent();

            // Any() on an empty list selects the placeholder instead of an empty grid.
            if (providers.Any())
            {
                content.OpenComponent<RadzenDataGrid<DnsProviderDto>>(83);
                // The cast matches the grid's Data parameter type exactly, because values passed
                // through the render tree builder are assigned to parameters without conversion.
                content.AddComponentParameter(84, "Data", (IEnumerable<DnsProviderDto>)providers);
                content.AddComponentParameter(85, "class", "providers-grid");
                content.AddComponentParameter(86, "Density", Density.Compact);
                content.AddComponentParameter(87, "AllowSorting", true);
                // The method group becomes the Columns render fragment, so BuildProviderColumns
                // runs whenever the grid renders its columns.
                content.AddAttribute(88, "Columns", (RenderFragment)BuildProviderColumns);
                content.CloseComponent();
            }
            else
            {
                // The empty-state sequence numbers continue from 166, after the range 89 to 165
                // used by BuildProviderColumns, keeping every number in the page unique.
                content.OpenElement(166, "div");
                content.AddAttribute(167, "class", "no-providers");
                content.OpenComponent<RadzenIcon>(168);
                content.AddComponentParameter(169, "Icon", "dns");
                content.AddComponentParameter(170, "class", "no-providers-icon");
                content.CloseComponent();
                content.AddMarkupContent(172, "<span>No DNS providers configured. Add a provider to enable automatic DNS management.</span>");
                content.CloseElement();
            }

            content.OpenElement(173, "div");
            content.AddAttribute(174, "class", "provider-actions");
            content.OpenComponent<RadzenButton>(175);
            content.AddComponentParameter(176, "Text", "Add Provider");
            content.AddComponentParameter(177, "Icon", "add");
            content.AddComponentParameter(178, "ButtonStyle", ButtonStyle.Primary);
            // Clicking it opens a new blank editor, discarding whatever an open editor held,
            // including one that was editing an existing provider.
            content.AddComponentParameter(179, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddProviderDialog));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Defines six columns for the provider grid. The Property names set what each column sorts on,
    /// and the Template fragments control what each cell shows; columns without a template display
    /// the raw property value.
    /// </summary>
    private void BuildProviderColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<RadzenDataGridColumn<DnsProviderDto>>(89);
        columns.AddComponentParameter(90, "Property", "Name");
        columns.AddComponentParameter(91, "Title", "Name");
        columns.AddComponentParameter(92, "Width", "180px");
        // The name cell gets a green "Active" badge when the provider is the active one; at most
        // one should carry it, going by the page's own alert text.
        columns.AddAttribute(93, "Template", (RenderFragment<DnsProviderDto>)(provider => cell =>
        {
            cell.OpenElement(94, "div");
            cell.AddAttribute(95, "class", "provider-name");
            cell.AddContent(96, provider.Name);
            if (provider.IsActive)
            {
                cell.OpenComponent<RadzenBadge>(97);
                cell.AddComponentParameter(98, "Text", "Active");
                cell.AddComponentParameter(99, "BadgeStyle", BadgeStyle.Success);
                cell.AddComponentParameter(100, "class", "ms-2");
                cell.CloseComponent();
            }
            cell.CloseElement();
        }));
        columns.CloseComponent();

        columns.OpenComponent<RadzenDataGridColumn<DnsProviderDto>>(102);
        columns.AddComponentParameter(103, "Property", "ProviderType");
        columns.AddComponentParameter(104, "Title", "Type");
        columns.AddComponentParameter(105, "Width", "120px");
        columns.CloseComponent();

        columns.OpenComponent<RadzenDataGridColumn<DnsProviderDto>>(107);
        columns.AddComponentParameter(108, "Property", "DefaultZone");
        columns.AddComponentParameter(109, "Title", "Default Zone");
        columns.AddComponentParameter(110, "Width", "150px");
        columns.AddAttribute(111, "Template", (RenderFragment<DnsProviderDto>)(provider => cell =>
        {
            // A provider with no default zone shows "-" instead of an empty cell.
            cell.AddContent(112, provider.DefaultZone ?? "-");
        }));
        columns.CloseComponent();

        columns.OpenComponent<RadzenDataGridColumn<DnsProviderDto>>(114);
        columns.AddComponentParameter(115, "Property", "IsEnabled");
        columns.AddComponentParameter(116, "Title", "Enabled");
        columns.AddComponentParameter(117, "Width", "80px");
        columns.AddAttribute(118, "Template", (RenderFragment<DnsProviderDto>)(provider => cell =>
        {
            cell.OpenComponent<RadzenBadge>(119);
            cell.AddComponentParameter(120, "Text", provider.IsEnabled ? "Yes" : "No");
            cell.AddComponentParameter(121, "BadgeStyle", provider.IsEnabled ? BadgeStyle.Success : BadgeStyle.Light);
            cell.CloseComponent();
        }));
        columns.CloseComponent();

        columns.OpenComponent<RadzenDataGridColumn<DnsProviderDto>>(123);
        // Sorting uses LastTestSuccess while the cell's content depends on LastTestedAt, so the
        // sort order and the shown badges can differ for providers that have never been tested.
        columns.AddComponentParameter(124, "Property", "LastTestSuccess");
        columns.AddComponentParameter(125, "Title", "Last Test");
        columns.AddComponentParameter(126, "Width", "100px");
        columns.AddAttribute(127, "Template", (RenderFragment<DnsProviderDto>)(provider => cell =>
        {
            // A provider with no recorded test time gets a muted dash whatever LastTestSuccess
            // holds.
            if (provider.LastTestedAt.HasValue)
            {
                // When a test time exists but LastTestSuccess is null, GetValueOrDefault gives
                // false and the cell shows "Fail".
                var passed = provider.LastTestSuccess.GetValueOrDefault();
                cell.OpenComponent<RadzenBadge>(128);
                cell.AddComponentParameter(129, "Text", passed ? "Pass" : "Fail");
                cell.AddComponentParameter(130, "BadgeStyle", passed ? BadgeStyle.Success : BadgeStyle.Danger);
                cell.CloseComponent();
            }
            else
            {
                cell.AddMarkupContent(131, "<span class=\"text-muted\">-</span>");
            }
        }));
        columns.CloseComponent();

        columns.OpenComponent<RadzenDataGridColumn<DnsProviderDto>>(133);
        columns.AddComponentParameter(134, "Title", "Actions");
        columns.AddComponentParameter(135, "Width", "200px");
        // Sorting is turned off because this column has no Property to sort on.
        columns.AddComponentParameter(136, "Sortable", false);
        columns.AddAttribute(137, "Template", (RenderFragment<DnsProviderDto>)(provider => cell =>
        {
            cell.OpenElement(138, "div");
            cell.AddAttribute(139, "class", "action-buttons");
            // The activate button is left out for the provider that is already active, so the
            // Actions cell holds three buttons for it and four for the others.
            if (!provider.IsActive)
            {
                cell.OpenComponent<RadzenButton>(140);
                cell.AddComponentParameter(141, "Icon", "check_circle");
                cell.AddComponentParameter(142, "Size", ButtonSize.Small);
                cell.AddComponentParameter(143, "ButtonStyle", ButtonStyle.Success);
                cell.AddComponentParameter(144, "title", "Activate");
                // The lambda captures this row's provider, so each row's button calls the handler
                // with its own Id.
                cell.AddComponentParameter(145, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateProviderAsync(provider.Id)));
                cell.CloseComponent();
            }

            cell.OpenComponent<RadzenButton>(146);
            cell.AddComponentParameter(147, "Icon", "network_check");
            cell.AddComponentParameter(148, "Size", ButtonSize.Small);
            cell.AddComponentParameter(149, "ButtonStyle", ButtonStyle.Info);
            cell.AddComponentParameter(150, "title", "Test Connection");
            cell.AddComponentParameter(151, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => TestProviderAsync(provider.Id)));
            cell.CloseComponent();

            cell.OpenComponent<RadzenButton>(153);
            cell.AddComponentParameter(154, "Icon", "edit");
            cell.AddComponentParameter(155, "Size", ButtonSize.Small);
            cell.AddComponentParameter(156, "ButtonStyle", ButtonStyle.Secondary);
            cell.AddComponentParameter(157, "title", "Edit");
            // Edit copies the row into a new EditProviderModel instead of binding to the grid
            // item, so changes stay off the grid until they are saved and the page reloads.
            cell.AddComponentParameter(158, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditProvider(provider)));
            cell.CloseComponent();

            cell.OpenComponent<RadzenButton>(160);
            cell.AddComponentParameter(161, "Icon", "delete");
            cell.AddComponentParameter(162, "Size", ButtonSize.Small);
            cell.AddComponentParameter(163, "ButtonStyle", ButtonStyle.Danger);
            cell.AddComponentParameter(164, "title", "Delete");
            cell.AddComponentParameter(165, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteProviderAsync(provider.Id)));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        columns.CloseComponent();
    }

    /// <summary>
    /// Draws the inline editor bound directly to editingProvider, which must be non-null when this
    /// runs. Every input writes back through a ValueChanged callback, so the model always holds
    /// what is on screen and SaveProviderAsync reads it without any collection step.
    /// </summary>
    private void BuildProviderForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenFieldset>(180);
        // Id > 0 means the model came from an existing provider; a null model compares as false
        // and would show "Add Provider".
        builder.AddComponentParameter(181, "Text", editingProvider?.Id > 0 ? "Edit Provider" : "Add Provider");
        builder.AddComponentParameter(182, "class", "form-section");
        builder.AddAttribute(183, "ChildContent", (RenderFragment)(form =>
        {
            // Name and type
            form.OpenElement(184, "div");
            form.AddAttribute(185, "class", "form-row");

            form.OpenElement(186, "div");
            form.AddAttribute(187, "class", "form-group flex-1");
            AddLabel(form, 188, "Provider Name", "providerName");
            // The text box receives the current value, a setter that writes into the model and an
            // expression naming the bound property, which together make up Radzen's two-way
            // binding.
            AddTextBox(form, 192, "providerName", "e.g., My Technitium Server", "width: 100%;",
                editingProvider!.Name, value => editingProvider!.Name = value, () => editingProvider!.Name);
            form.AddMarkupContent(200, "<small class=\"form-hint\">A friendly name for this provider</small>");
            form.CloseElement();

            form.OpenElement(202, "div");
            form.AddAttribute(203, "class", "form-group");
            AddLabel(form, 204, "Provider Type", "providerType");
            form.OpenComponent<RadzenDropDown<string>>(208);
            form.AddComponentParameter(209, "id", "providerType");
            form.AddComponentParameter(210, "Data", providerTypes);
            form.AddComponentParameter(211, "Style", "width: 200px;");
            form.AddComponentParameter(212, "Value", editingProvider!.ProviderType);
            // The dropdown writes the chosen type straight into the model; with only one entry in
            // providerTypes the choice is effectively fixed.
            form.AddComponentParameter(213, "ValueChanged", EventCallback.Factory.Create<string>(this, value => editingProvider!.ProviderType = value));
            form.AddComponentParameter(214, "ValueExpression", (Expression<Func<string>>)(() => editingProvider!.ProviderType));
            form.CloseComponent();
            form.AddMarkupContent(216, "<small class=\"form-hint\">DNS provider software</small>");
            form.CloseElement();

            form.CloseElement();

            // API connection
            form.OpenElement(218, "div");
            form.AddAttribute(219, "class", "form-row");

            form.OpenElement(220, "div");
            form.AddAttribute(221, "class", "form-group flex-1");
            AddLabel(form, 222, "API Base URL", "apiUrl");
            AddTextBox(form, 226, "apiUrl", "e.g., http://dns-server:5380", "width: 100%;",
                editingProvider!.ApiBaseUrl, value => editingProvider!.ApiBaseUrl = value, () => editingProvider!.ApiBaseUrl);
            form.AddMarkupContent(234, "<small class=\"form-hint\">Base URL of the DNS API (including port)</small>");
            form.CloseElement();

            form.OpenElement(236, "div");
            form.AddAttribute(237, "class", "form-group flex-1");
            AddLabel(form, 238, "API Token", "apiToken");
            // When editing, the token starts empty; leaving it empty sends null in the update so
            // the stored token is kept, while typing a value replaces it.
            AddTextBox(form, 242, "apiToken", "API token or password", "width: 100%;",
                editingProvider!.ApiToken, value => editingProvider!.ApiToken = value, () => editingProvider!.ApiToken);
            form.AddMarkupContent(250, "<small class=\"form-hint\">Authentication token for the DNS API</small>");
            form.CloseElement();

            form.CloseElement();

            // Zone and TTL
            form.OpenElement(252, "div");
            form.AddAttribute(253, "class", "form-row");

            form.OpenElement(254, "div");
            form.AddAttribute(255, "class", "form-group flex-1");
            AddLabel(form, 256, "Default Zone", "defaultZone");
            form.OpenElement(260, "div");
            form.AddAttribute(261, "class", "zone-input-group");
            // The zone field and its refresh button sit in a flex row, so the text box gets flex:
            // 1 instead of a fixed width.
            AddTextBox(form, 262, "defaultZone", "e.g., example.com", "flex: 1;",
                editingProvider!.DefaultZone, value => editingProvider!.DefaultZone = value, () => editingProvider!.DefaultZone);
            form.OpenComponent<RadzenButton>(270);
            form.AddComponentParameter(271, "Icon", "refresh");
            form.AddComponentParameter(272, "ButtonStyle", ButtonStyle.Secondary);
            // Fetching zones uses the form's URL and token when a token is typed, otherwise the
            // service's no-argument zone list; see FetchZonesAsync.
            form.AddComponentParameter(273, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, FetchZonesAsync));
            form.AddComponentParameter(274, "title", "Fetch zones from provider");
            // The button is disabled only while the URL is null or empty; a URL made of spaces
            // enables it.
            form.AddComponentParameter(275, "Disabled", string.IsNullOrEmpty(editingProvider?.ApiBaseUrl));
            form.CloseComponent();
            form.CloseElement();
            form.AddMarkupContent(277, "<small class=\"form-hint\">Default DNS zone for new records</small>");

            // Shows at most five zones as clickable chips and a count of the rest; for example 8
            // zones give five buttons and "+3 more".
            if (availableZones.Any())
            {
                form.OpenElement(278, "div");
                form.AddAttribute(279, "class", "available-zones");
                form.AddMarkupContent(280, "<span class=\"zones-label\">Available zones:</span>");
                // All chips share sequence 281; without @key the diff matches them by position,
                // which is fine here because the list is replaced as a whole.
                foreach (var zone in availableZones.Take(5))
                {
                    form.OpenComponent<RadzenButton>(281);
                    form.AddComponentParameter(282, "Text", zone);
                    form.AddComponentParameter(283, "Size", ButtonSize.ExtraSmall);
                    form.AddComponentParameter(284, "ButtonStyle", ButtonStyle.Light);
                    form.AddComponentParameter(285, "Variant", Variant.Outlined);
                    // Each foreach iteration has its own zone variable, so each chip writes its
                    // own zone into DefaultZone.
                    form.AddComponentParameter(286, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => editingProvider!.DefaultZone = zone));
                    form.CloseComponent();
                }
                if (availableZones.Count > 5)
                {
                    form.OpenElement(287, "span");
                    form.AddAttribute(288, "class", "more-zones");
                    form.AddContent(289, "+");
                    form.AddContent(290, availableZones.Count - 5);
                    form.AddContent(291, " more");
                    form.CloseElement();
                }
                form.CloseElement();
            }
            form.CloseElement();

            form.OpenElement(293, "div");
            form.AddAttribute(294, "class", "form-group");
            AddLabel(form, 295, "Default TTL (seconds)", "defaultTtl");
            // The TTL is in seconds, limited to 60 through 86400 (one minute through one day) by
            // the numeric input; the model itself has no such limit.
            form.OpenComponent<RadzenNumeric<int>>(299);
            form.AddComponentParameter(300, "id", "defaultTtl");
            // The bounds are cast to decimal? because that is the component's parameter type, and
            // the builder passes values without converting them.
            form.AddComponentParameter(301, "Min", (decimal?)60);
            form.AddComponentParameter(302, "Max", (decimal?)86400);
            form.AddComponentParameter(303, "Style", "width: 150px;");
            form.AddComponentParameter(304, "Value", editingProvider!.DefaultTtl);
            form.AddComponentParameter(305, "ValueChanged", EventCallback.Factory.Create<int>(this, value => editingProvider!.DefaultTtl = value));
            form.AddComponentParameter(306, "ValueExpression", (Expression<Func<int>>)(() => editingProvider!.DefaultTtl));
            form.CloseComponent();
            form.AddMarkupContent(308, "<small class=\"form-hint\">Time-to-live for DNS records</small>");
            form.CloseElement();

            form.CloseElement();

            form.AddMarkupContent(309, "<hr class=\"form-divider\">");
            form.AddMarkupContent(310, "<h5 class=\"section-subtitle\">Record Configuration</h5>");

            // Target addresses
            form.OpenElement(311, "div");
            form.AddAttribute(312, "class", "form-row");

            form.OpenElement(313, "div");
            form.AddAttribute(314, "class", "form-group flex-1");
            AddLabel(form, 315, "Target IP Address (A Record)", "targetIp");
            AddTextBox(form, 319, "targetIp", "e.g., 10.0.0.100", "width: 100%;",
                editingProvider!.TargetIpAddress, value => editingProvider!.TargetIpAddress = value, () => editingProvider!.TargetIpAddress);
            form.AddMarkupContent(327, "<small class=\"form-hint\">IPv4 address for A records (usually your proxy server)</small>");
            form.CloseElement();

            form.OpenElement(329, "div");
            form.AddAttribute(330, "class", "form-group flex-1");
            AddLabel(form, 331, "Target IPv6 Address (AAAA Record)", "targetIpv6");
            AddTextBox(form, 335, "targetIpv6", "e.g., 2001:db8::1", "width: 100%;",
                editingProvider!.TargetIpv6Address, value => editingProvider!.TargetIpv6Address = value, () => editingProvider!.TargetIpv6Address);
            form.AddMarkupContent(343, "<small class=\"form-hint\">IPv6 address for AAAA records (optional)</small>");
            form.CloseElement();

            form.CloseElement();

            // Record options
            AddCheckBoxRow(form, 345, "createAaaa", "Create AAAA records (IPv6)",
                editingProvider!.CreateAaaaRecords, value => editingProvider!.CreateAaaaRecords = value, () => editingProvider!.CreateAaaaRecords);

            AddCheckBoxRow(form, 360, "useCname", "Use CNAME records instead of A records",
                editingProvider!.UseCname, value => editingProvider!.UseCname = value, () => editingProvider!.UseCname);

            // The CNAME target field is shown only while UseCname is checked; unchecking hides it
            // but keeps its value in the model, and that value is still sent when saving.
            if (editingProvider?.UseCname ?? false)
            {
                form.OpenElement(374, "div");
                form.AddAttribute(375, "class", "form-row");
                form.OpenElement(376, "div");
                form.AddAttribute(377, "class", "form-group flex-1");
                AddLabel(form, 378, "Default CNAME Target", "cnameTarget");
                AddTextBox(form, 382, "cnameTarget", "e.g., proxy.example.com", "width: 100%;",
                    editingProvider!.DefaultCnameTarget, value => editingProvider!.DefaultCnameTarget = value, () => editingProvider!.DefaultCnameTarget);
                form.AddMarkupContent(390, "<small class=\"form-hint\">Target hostname for CNAME records</small>");
                form.CloseElement();
                form.CloseElement();
            }

            AddCheckBoxRow(form, 391, "isEnabled", "Enable this provider",
                editingProvider!.IsEnabled, value => editingProvider!.IsEnabled = value, () => editingProvider!.IsEnabled);

            // Description
            form.OpenElement(406, "div");
            form.AddAttribute(407, "class", "form-group");
            AddLabel(form, 408, "Description", "description");
            // Description uses a two-row text area; its ValueExpression is typed Func<string?>
            // because the property is nullable.
            form.OpenComponent<RadzenTextArea>(412);
            form.AddComponentParameter(413, "id", "description");
            form.AddComponentParameter(414, "Placeholder", "Optional description...");
            form.AddComponentParameter(415, "Rows", 2);
            form.AddComponentParameter(416, "Style", "width: 100%;");
            form.AddComponentParameter(417, "Value", editingProvider!.Description);
            form.AddComponentParameter(418, "ValueChanged", EventCallback.Factory.Create<string>(this, value => editingProvider!.Description = value));
            form.AddComponentParameter(419, "ValueExpression", (Expression<Func<string?>>)(() => editingProvider!.Description));
            form.CloseComponent();
            form.CloseElement();

            // Form actions
            form.OpenElement(421, "div");
            form.AddAttribute(422, "class", "form-actions");

            form.OpenComponent<RadzenButton>(423);
            form.AddComponentParameter(424, "Text", "Test Connection");
            form.AddComponentParameter(425, "Icon", "network_check");
            form.AddComponentParameter(426, "ButtonStyle", ButtonStyle.Info);
            form.AddComponentParameter(427, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, TestNewProviderAsync));
            // Testing from the form needs both a URL and a token, so an existing provider can only
            // be tested here after its token is typed again; the grid's test button uses the
            // stored settings instead.
            form.AddComponentParameter(428, "Disabled", string.IsNullOrEmpty(editingProvider?.ApiBaseUrl) || string.IsNullOrEmpty(editingProvider?.ApiToken));
            form.CloseComponent();

            form.OpenComponent<RadzenButton>(430);
            form.AddComponentParameter(431, "Text", "Cancel");
            form.AddComponentParameter(432, "ButtonStyle", ButtonStyle.Light);
            // Cancel drops the model and any fetched zones without calling the service.
            form.AddComponentParameter(433, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CancelProviderForm));
            form.CloseComponent();

            form.OpenComponent<RadzenButton>(435);
            // The save button's caption follows the same Id > 0 rule as the fieldset title.
            form.AddComponentParameter(436, "Text", editingProvider?.Id > 0 ? "Update Provider" : "Create Provider");
            form.AddComponentParameter(437, "Icon", "save");
            form.AddComponentParameter(438, "ButtonStyle", ButtonStyle.Primary);
            form.AddComponentParameter(439, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProviderAsync));
            // While a save is in flight the button shows a spinner and stays disabled until the
            // finally block in SaveProviderAsync clears isSaving.
            form.AddComponentParameter(440, "IsBusy", isSaving);
            form.AddComponentParameter(441, "Disabled", isSaving);
            form.CloseComponent();

            form.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds a RadzenLabel tied to the input whose id equals component, using offsets 0 to 2;
    /// callers leave four numbers per label.
    /// </summary>
    private static void AddLabel(RenderTreeBuilder builder, int sequence, string text, string component)
    {
        builder.OpenComponent<RadzenLabel>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "Component", component);
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds a bound RadzenTextBox using offsets 0 to 6 from sequence, which is why callers reserve
    /// eight numbers each. It is an instance method because EventCallback.Factory.Create takes this
    /// as receiver, so every keystroke commit re-renders this page.
    /// </summary>
    private void AddTextBox(RenderTreeBuilder builder, int sequence, string id, string placeholder, string style,
        string? value, Action<string> setValue, Expression<Func<string?>> valueExpression)
    {
        builder.OpenComponent<RadzenTextBox>(sequence);
        builder.AddComponentParameter(sequence + 1, "id", id);
        builder.AddComponentParameter(sequence + 2, "Placeholder", placeholder);
        builder.AddComponentParameter(sequence + 3, "Style", style);
        builder.AddComponentParameter(sequence + 4, "Value", value);
        builder.AddComponentParameter(sequence + 5, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(sequence + 6, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds a form row holding a bound checkbox and its label, using offsets 0 to 13; callers space
    /// their base numbers 14 or more apart (345, 360, 374, 391, 406). The checkbox Name doubles as
    /// the label's Component, which ties the two together.
    /// </summary>
    private void AddCheckBoxRow(RenderTreeBuilder builder, int sequence, string name, string label,
        bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "form-row");
        builder.OpenElement(sequence + 2, "div");
        builder.AddAttribute(sequence + 3, "class", "form-group");

        builder.OpenComponent<RadzenCheckBox<bool>>(sequence + 4);
        builder.AddComponentParameter(sequence + 5, "Name", name);
        builder.AddComponentParameter(sequence + 6, "Value", value);
        builder.AddComponentParameter(sequence + 7, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
        builder.AddComponentParameter(sequence + 8, "ValueExpression", valueExpression);
        builder.CloseComponent();

        builder.OpenComponent<RadzenLabel>(sequence + 10);
        builder.AddComponentParameter(sequence + 11, "Text", label);
        builder.AddComponentParameter(sequence + 12, "Component", name);
        builder.AddComponentParameter(sequence + 13, "class", "ms-2 checkbox-label");
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the managed records fieldset: a sortable paged grid when records exist, otherwise an
    /// empty-state message.
    /// </summary>
    private void BuildRecordsSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenFieldset>(442);
        builder.AddComponentParameter(443, "Text", "Managed DNS Records");
        builder.AddComponentParameter(444, "class", "form-section");
        builder.AddAttribute(445, "ChildContent", (RenderFragment)(content =>
        {
            if (managedRecords.Any())
            {
                content.OpenComponent<RadzenDataGrid<DnsRecordDto>>(446);
                content.AddComponentParameter(447, "Data", (IEnumerable<DnsRecordDto>)managedRecords);
                content.AddComponentParameter(448, "class", "records-grid");
                content.AddComponentParameter(449, "Density", Density.Compact);
                content.AddComponentParameter(450, "AllowSorting", true);
                content.AddComponentParameter(451, "AllowPaging", true);
                // Ten records per page; for example 23 records give three pages, the last holding
                // three rows.
                content.AddComponentParameter(452, "PageSize", 10);
                content.AddAttribute(453, "Columns", (RenderFragment)BuildRecordColumns);
                content.CloseComponent();
            }
            else
            {
                // The empty-state numbers start at 495, after the range 454 to 494 used by
                // BuildRecordColumns.
                content.OpenElement(495, "div");
                content.AddAttribute(496, "class", "no-records");
                content.OpenComponent<RadzenIcon>(497);
                content.AddComponentParameter(498, "Icon", "dns");
                content.AddComponentParameter(499, "class", "no-records-icon");
                content.CloseComponent();
                content.AddMarkupContent(501, "<span>No managed DNS records. Records will appear here when proxy hosts with \"Auto-manage DNS\" enabled are created.</span>");
                content.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Defines seven record columns: five plain ones through AddRecordColumn, whose base numbers
    /// are 5 apart because that helper uses offsets 0 to 3, and two with templates for status and
    /// last sync time.
    /// </summary>
    private void BuildRecordColumns(RenderTreeBuilder columns)
    {
        AddRecordColumn(columns, 454, "Hostname", "Hostname", "200px");
        AddRecordColumn(columns, 459, "Zone", "Zone", "150px");
        AddRecordColumn(columns, 464, "RecordType", "Type", "80px");
        AddRecordColumn(columns, 469, "RecordValue", "Value", "150px");
        AddRecordColumn(columns, 474, "ProxyHostName", "Proxy Host", "180px");

        columns.OpenComponent<RadzenDataGridColumn<DnsRecordDto>>(479);
        columns.AddComponentParameter(480, "Property", "SyncStatus");
        columns.AddComponentParameter(481, "Title", "Status");
        columns.AddComponentParameter(482, "Width", "100px");
        columns.AddAttribute(483, "Template", (RenderFragment<DnsRecordDto>)(dnsRecord => cell =>
        {
            cell.OpenComponent<RadzenBadge>(484);
            cell.AddComponentParameter(485, "Text", dnsRecord.SyncStatus);
            // The badge text is the raw status string and its colour comes from
            // GetSyncStatusBadgeStyle.
            cell.AddComponentParameter(486, "BadgeStyle", GetSyncStatusBadgeStyle(dnsRecord.SyncStatus));
            cell.CloseComponent();
        }));
        columns.CloseComponent();

        columns.OpenComponent<RadzenDataGridColumn<DnsRecordDto>>(488);
        columns.AddComponentParameter(489, "Property", "LastSyncedAt");
        columns.AddComponentParameter(490, "Title", "Last Sync");
        columns.AddComponentParameter(491, "Width", "150px");
        columns.AddAttribute(492, "Template", (RenderFragment<DnsRecordDto>)(dnsRecord => cell =>
        {
            if (dnsRecord.LastSyncedAt.HasValue)
            {
                // ToLocalTime runs on the server under interactive server rendering, so the time
                // shown is in the server's time zone, formatted with the "g" short date and time
                // pattern of the current culture.
                cell.AddContent(493, dnsRecord.LastSyncedAt.Value.ToLocalTime().ToString("g"));
            }
            else
            {
                // Records that have never been synced show "Never" instead of an empty cell.
                cell.AddMarkupContent(494, "<span class=\"text-muted\">Never</span>");
            }
        }));
        columns.CloseComponent();
    }

    /// <summary>
    /// Adds a plain record column with sorting on the given property, its title and a fixed width;
    /// it has no template, so the cell shows the property value as text.
    /// </summary>
    private static void AddRecordColumn(RenderTreeBuilder columns, int sequence, string property, string title, string width)
    {
        columns.OpenComponent<RadzenDataGridColumn<DnsRecordDto>>(sequence);
        columns.AddComponentParameter(sequence + 1, "Property", property);
        columns.AddComponentParameter(sequence + 2, "Title", title);
        columns.AddComponentParameter(sequence + 3, "Width", width);
        columns.CloseComponent();
    }

    /// <summary>
    /// Draws the sidebar: an actions card with Refresh and Add Provider buttons and an info card
    /// with fixed help text. Both buttons call the same handlers as their counterparts in the main
    /// column.
    /// </summary>
    private void BuildSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(503, "div");
        builder.AddAttribute(504, "class", "settings-sidebar");

        builder.OpenComponent<RadzenCard>(505);
        builder.AddComponentParameter(506, "class", "actions-card");
        builder.AddAttribute(507, "ChildContent", (RenderFragment)(card =>
        {
            card.AddMarkupContent(508, "<h4>Actions</h4>");

            card.OpenComponent<RadzenButton>(509);
            card.AddComponentParameter(510, "Text", "Refresh");
            card.AddComponentParameter(511, "Icon", "refresh");
            card.AddComponentParameter(512, "ButtonStyle", ButtonStyle.Light);
            card.AddComponentParameter(513, "Variant", Variant.Flat);
            // Refresh reloads status, providers and records together and shows the spinner while
            // doing so.
            card.AddComponentParameter(514, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAllAsync));
            card.AddComponentParameter(515, "Style", "width: 100%;");
            card.AddComponentParameter(516, "class", "mb-2");
            card.CloseComponent();

            card.OpenComponent<RadzenButton>(518);
            card.AddComponentParameter(519, "Text", "Add Provider");
            card.AddComponentParameter(520, "Icon", "add");
            card.AddComponentParameter(521, "ButtonStyle", ButtonStyle.Primary);
            card.AddComponentParameter(522, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddProviderDialog));
            card.AddComponentParameter(523, "Style", "width: 100%;");
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<RadzenCard>(525);
        builder.AddComponentParameter(526, "class", "info-card mt-3");
        builder.AddAttribute(527, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(528, "div");
            card.AddAttribute(529, "class", "info-header");
            card.OpenComponent<RadzenIcon>(530);
            card.AddComponentParameter(531, "Icon", "dns");
            card.CloseComponent();
            card.AddMarkupContent(533, "<span>DNS Integration</span>");
            card.CloseElement();
            // The help text is one static markup string and does not reflect the providers
            // actually configured.
            card.AddMarkupContent(535,
                "<div class=\"info-content\"><p><strong>Automatic Records:</strong> When enabled on a proxy host, DNS records are automatically created, updated, and deleted.</p>\n" +
                "<p><strong>Supported Providers:</strong></p>\n" +
                "<ul class=\"provider-list\"><li>Technitium DNS Server</li>\n<li>More coming soon...</li></ul>\n" +
                "<p class=\"mb-0\">Enable \"Auto-manage DNS\" in the Proxy Host edit form for automatic record management.</p></div>");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The first load runs here; until it finishes, the page renders with isLoading still true,
    /// showing the spinner.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await RefreshAllAsync();
    }

    /// <summary>
    /// Reloads all three data sets one after another and is called after every successful change. A
    /// failure stops at the call that threw: for example, if the provider list throws, the new
    /// status is kept, the providers and records keep their previous values, and one error
    /// notification is shown.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        isLoading = true;
        try
        {
            integrationStatus = await DnsService.GetStatusAsync();
            providers = (await DnsService.GetProvidersAsync()).ToList();
            managedRecords = (await DnsService.GetManagedRecordsAsync()).ToList();
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Failed to load DNS configuration: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            // The finally block clears the flag on success and on failure, so the page never stays
            // stuck on the spinner after an error.
            isLoading = false;
        }
    }

    /// <summary>
    /// Opens the inline editor with a fresh model whose Id stays 0, marking it as new; the default
    /// TTL of 300 seconds matches EditProviderModel's own default.
    /// </summary>
    private void ShowAddProviderDialog()
    {
        editingProvider = new EditProviderModel
        {
            ProviderType = "Technitium",
            DefaultTtl = 300,
            IsEnabled = true,
            CreateAaaaRecords = false,
            UseCname = false
        };
        // Zones from an earlier session are dropped so they are not offered for the new provider.
        availableZones.Clear();
        showProviderForm = true;
    }

    /// <summary>
    /// Opens the inline editor for an existing provider, copying each field from the grid row and
    /// carrying the Id so SaveProviderAsync takes the update path.
    /// </summary>
    private void EditProvider(DnsProviderDto provider)
    {
        editingProvider = new EditProviderModel
        {
            Id = provider.Id,
            Name = provider.Name,
            ProviderType = provider.ProviderType,
            ApiBaseUrl = provider.ApiBaseUrl,
            ApiToken = string.Empty, // Don't send back existing token
            DefaultZone = provider.DefaultZone,
            DefaultTtl = provider.DefaultTtl,
            TargetIpAddress = provider.TargetIpAddress,
            TargetIpv6Address = provider.TargetIpv6Address,
            UseCname = provider.UseCname,
            DefaultCnameTarget = provider.DefaultCnameTarget,
            CreateAaaaRecords = provider.CreateAaaaRecords,
            Description = provider.Description,
            IsEnabled = provider.IsEnabled
        };
        // Zone suggestions are cleared for the same reason as in ShowAddProviderDialog.
        availableZones.Clear();
        showProviderForm = true;
    }

    /// <summary>
    /// Resets all three editor fields together, keeping the rule that the form is shown only with a
    /// model present; SaveProviderAsync also calls it after a successful save.
    /// </summary>
    private void CancelProviderForm()
    {
        showProviderForm = false;
        editingProvider = null;
        availableZones.Clear();
    }

    /// <summary>
    /// Validates the form, then sends an update when Id &gt; 0 or a create otherwise. On success it
    /// closes the form and reloads the page data; on a false or null result, or an exception, it
    /// shows an error and leaves the form open with what was typed.
    /// </summary>
    private async Task SaveProviderAsync()
    {
        // The name check trims whitespace, so "   " fails with a warning before isSaving is set
        // and before any service call.
        if (editingProvider == null || string.IsNullOrWhiteSpace(editingProvider.Name))
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Warning,
                Summary = "Validation",
                Detail = "Provider name is required",
                Duration = 4000
            });
            return;
        }

        // isSaving is set only after validation passes, so the early return above never leaves the
        // button disabled.
        isSaving = true;
        try
        {
            if (editingProvider.Id > 0)
            {
                // Update existing
                var updateDto = new UpdateDnsProviderDto(
                    editingProvider.Name,
                    editingProvider.ProviderType,
                    editingProvider.ApiBaseUrl,
                    string.IsNullOrEmpty(editingProvider.ApiToken) ? null : editingProvider.ApiToken,
                    editingProvider.DefaultZone,
                    editingProvider.DefaultTtl,
                    editingProvider.TargetIpAddress,
                    editingProvider.TargetIpv6Address,
                    editingProvider.UseCname,
                    editingProvider.DefaultCnameTarget,
                    editingProvider.CreateAaaaRecords,
                    editingProvider.Description,
                    editingProvider.IsEnabled);

                var success = await DnsService.UpdateProviderAsync(editingProvider.Id, updateDto);
                if (success)
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Success,
                        Summary = "Updated",
                        Detail = "DNS provider updated successfully",
                        Duration = 4000
                    });
                    // Closing the form before the reload means the refreshed page shows the
                    // updated grid without the editor.
                    CancelProviderForm();
                    await RefreshAllAsync();
                }
                else
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Error,
                        Summary = "Error",
                        Detail = "Failed to update DNS provider",
                        Duration = 5000
                    });
                }
            }
            else
            {
                // Create new
                if (string.IsNullOrEmpty(editingProvider.ApiToken))
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Warning,
                        Summary = "Validation",
                        Detail = "API token is required for new providers",
                        Duration = 4000
                    });
                    return;
                }

                // The URL and default zone go in as empty strings when null; the last argument is
                // passed as the fixed value false.
                var createDto = new CreateDnsProviderDto(
                    editingProvider.Name,
                    editingProvider.ProviderType,
                    editingProvider.ApiBaseUrl ?? string.Empty,
                    editingProvider.ApiToken,
                    editingProvider.DefaultZone ?? string.Empty,
                    editingProvider.DefaultTtl,
                    editingProvider.TargetIpAddress,
                    editingProvider.TargetIpv6Address,
                    editingProvider.UseCname,
                    editingProvider.DefaultCnameTarget,
                    editingProvider.CreateAaaaRecords,
                    editingProvider.Description,
                    editingProvider.IsEnabled,
                    false);

                var result = await DnsService.CreateProviderAsync(createDto);
                // A null result from the create call counts as failure and keeps the form open.
                if (result != null)
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Success,
                        Summary = "Created",
                        Detail = "DNS provider created successfully",
                        Duration = 4000
                    });
                    CancelProviderForm();
                    await RefreshAllAsync();
                }
                else
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Error,
                        Summary = "Error",
                        Detail = "Failed to create DNS provider",
                        Duration = 5000
                    });
                }
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Error saving provider: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isSaving = false;
        }
    }

    /// <summary>
    /// Asks for confirmation, then deletes by Id and reloads on success. Confirm returns a nullable
    /// bool, so closing the dialog without choosing yields null and cancels the same way as the
    /// Cancel button.
    /// </summary>
    private async Task DeleteProviderAsync(int id)
    {
        var result = await DialogService.Confirm(
            "Are you sure you want to delete this DNS provider? Any managed records will be orphaned.",
            "Delete Provider",
            new ConfirmOptions { OkButtonText = "Delete", CancelButtonText = "Cancel" });

        if (result != true) return;

        try
        {
            var success = await DnsService.DeleteProviderAsync(id);
            // A false result shows an error and changes nothing on the page; the grid is reloaded
            // only after a successful delete.
            if (success)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Deleted",
                    Detail = "DNS provider deleted successfully",
                    Duration = 4000
                });
                await RefreshAllAsync();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to delete DNS provider. It may be the active provider.",
                    Duration = 5000
                });
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = ex.Message,
                Duration = 5000
            });
        }
    }

    /// <summary>
    /// Makes the given provider the active one and reloads, so the Active badge, the activate
    /// buttons and the status panel's active provider all update together.
    /// </summary>
    private async Task ActivateProviderAsync(int id)
    {
        try
        {
            var success = await DnsService.ActivateProviderAsync(id);
            if (success)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Activated",
                    Detail = "DNS provider activated successfully",
                    Duration = 4000
                });
                await RefreshAllAsync();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to activate DNS provider",
                    Duration = 5000
                });
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = ex.Message,
                Duration = 5000
            });
        }
    }

    /// <summary>
    /// Tests a saved provider by Id with its stored settings. Only a successful test reloads the
    /// page, so after a failed test the Last Test column keeps showing the earlier outcome until
    /// the next refresh.
    /// </summary>
    private async Task TestProviderAsync(int id)
    {
        try
        {
            var result = await DnsService.TestProviderConnectionAsync(id);
            if (result.Success)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Connection Successful",
                    Detail = "DNS provider is reachable and responding",
                    Duration = 4000
                });
                await RefreshAllAsync();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Connection Failed",
                    Detail = result.ErrorMessage ?? "Unable to connect to DNS provider",
                    Duration = 6000
                });
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = ex.Message,
                Duration = 5000
            });
        }
    }

    /// <summary>
    /// Tests the URL and token currently typed in the form without saving anything, so nothing on
    /// the page is reloaded. The null guard covers a click arriving after the form was closed.
    /// </summary>
    private async Task TestNewProviderAsync()
    {
        if (editingProvider == null) return;

        try
        {
            var testDto = new TestDnsProviderConnectionDto(
                editingProvider.ProviderType,
                editingProvider.ApiBaseUrl ?? string.Empty,
                editingProvider.ApiToken ?? string.Empty);

            var result = await DnsService.TestProviderConnectionAsync(testDto);
            if (result.Success)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Connection Successful",
                    Detail = "DNS provider is reachable and responding",
                    Duration = 4000
                });
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Connection Failed",
                    Detail = result.ErrorMessage ?? "Unable to connect to DNS provider",
                    Duration = 6000
                });
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = ex.Message,
                Duration = 5000
            });
        }
    }

    private async Task FetchZonesAsync()
    {
        try
        {
            // The form's URL and token when a token is entered (a new provider always has one);
            // else, as when editing with the stored token kept, the active provider's zones.
            var result = string.IsNullOrEmpty(editingProvider?.ApiToken)
                ? await DnsService.ListZonesAsync()
                : await DnsService.ListZonesAsync(new TestDnsProviderConnectionDto(
                    editingProvider.ProviderType, editingProvider.ApiBaseUrl ?? string.Empty, editingProvider.ApiToken));
            // The null-conditional check treats a null result as failure, and an empty zone list
            // is also reported as "No Zones"; in both cases availableZones keeps whatever it held
            // before.
            if (result?.Success == true && result.Zones.Any())
            {
                // The list is replaced with a new copy, which BuildProviderForm then shows as at
                // most five chips.
                availableZones = result.Zones.ToList();
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Info,
                    Summary = "Zones Loaded",
                    Detail = $"Found {availableZones.Count} zones",
                    Duration = 3000
                });
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Warning,
                    Summary = "No Zones",
                    Detail = result?.ErrorMessage ?? "No zones found or provider not configured",
                    Duration = 4000
                });
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = ex.Message,
                Duration = 5000
            });
        }
    }

    /// <summary>
    /// Maps a record's sync status to a badge colour by exact, case-sensitive match; any other
    /// string, such as "synced" in lower case or a null status, falls through to the neutral Light
    /// style.
    /// </summary>
    private static BadgeStyle GetSyncStatusBadgeStyle(string status)
    {
        return status switch
        {
            "Synced" => BadgeStyle.Success,
            "Pending" => BadgeStyle.Warning,
            "Failed" => BadgeStyle.Danger,
            _ => BadgeStyle.Light
        };
    }

    /// <summary>
    /// The page's CSS as a raw string literal; the indentation up to the closing quotes is removed
    /// from each line. Below 1024px the layout becomes one column with the sidebar moved first and
    /// the status grid using three columns; below 768px form rows stack and the status grid uses
    /// two columns.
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

            /* Status Section */
            .status-section {
                background: linear-gradient(135deg, rgba(0, 150, 136, 0.1), rgba(30, 30, 46, 0.5)) !important;
                border-color: rgba(0, 150, 136, 0.3) !important;
            }

            .status-grid {
                display: grid;
                grid-template-columns: repeat(5, 1fr);
                gap: 1rem;
            }

            .status-item {
                text-align: center;
                padding: 0.75rem;
                background: rgba(255, 255, 255, 0.03);
                border-radius: 8px;
            }

            .status-item.primary {
                background: rgba(0, 150, 136, 0.15);
            }

            .status-value {
                font-size: 1.25rem;
                font-weight: 600;
                color: #fff;
            }

            .status-value.success {
                color: #28a745;
            }

            .status-value.error {
                color: #dc3545;
            }

            .status-label {
                font-size: 0.75rem;
                opacity: 0.6;
                margin-top: 0.25rem;
            }

            .status-indicator {
                display: flex;
                align-items: center;
                justify-content: center;
                gap: 0.5rem;
            }

            .indicator-dot {
                width: 10px;
                height: 10px;
                border-radius: 50%;
                background: #6c757d;
            }

            .status-indicator.enabled .indicator-dot {
                background: #28a745;
                box-shadow: 0 0 10px rgba(40, 167, 69, 0.5);
                animation: pulse 2s infinite;
            }

            .status-indicator.disabled .indicator-dot {
                background: #6c757d;
            }

            .indicator-text {
                font-size: 1rem;
                font-weight: 600;
            }

            @keyframes pulse {
                0%, 100% { opacity: 1; }
                50% { opacity: 0.6; }
            }

            /* Providers Grid */
            .providers-grid {
                margin-bottom: 1rem;
            }

            .providers-grid ::deep .rz-datatable {
                background: transparent !important;
            }

            .provider-name {
                display: flex;
                align-items: center;
            }

            .action-buttons {
                display: flex;
                gap: 0.25rem;
            }

            .no-providers, .no-records {
                display: flex;
                flex-direction: column;
                align-items: center;
                padding: 2rem;
                opacity: 0.5;
                gap: 0.5rem;
            }

            .no-providers-icon, .no-records-icon {
                font-size: 2rem;
            }

            .provider-actions {
                display: flex;
                justify-content: flex-end;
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

            .form-divider {
                border-color: rgba(255, 255, 255, 0.1);
                margin: 1.5rem 0;
            }

            .section-subtitle {
                font-size: 0.95rem;
                font-weight: 500;
                margin-bottom: 1rem;
                color: rgba(255, 255, 255, 0.8);
            }

            .checkbox-label {
                cursor: pointer;
            }

            /* Input Styling */
            .form-section ::deep .rz-textbox,
            .form-section ::deep .rz-spinner,
            .form-section ::deep .rz-textarea,
            .form-section ::deep .rz-dropdown {
                background: rgba(255, 255, 255, 0.05) !important;
                border: 1px solid rgba(255, 255, 255, 0.15) !important;
                border-radius: 6px !important;
            }

            /* Zone Input Group */
            .zone-input-group {
                display: flex;
                gap: 0.5rem;
            }

            .available-zones {
                display: flex;
                flex-wrap: wrap;
                align-items: center;
                gap: 0.25rem;
                margin-top: 0.5rem;
            }

            .zones-label {
                font-size: 0.75rem;
                opacity: 0.6;
                margin-right: 0.25rem;
            }

            .more-zones {
                font-size: 0.75rem;
                opacity: 0.5;
                margin-left: 0.25rem;
            }

            /* Form Actions */
            .form-actions {
                display: flex;
                justify-content: flex-end;
                gap: 0.5rem;
                margin-top: 1rem;
                padding-top: 1rem;
                border-top: 1px solid rgba(255, 255, 255, 0.1);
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
                background: rgba(0, 150, 136, 0.1) !important;
                border: 1px solid rgba(0, 150, 136, 0.2) !important;
            }

            .info-header {
                display: flex;
                align-items: center;
                gap: 0.5rem;
                font-weight: 500;
                margin-bottom: 0.75rem;
                color: #009688;
            }

            .info-content {
                font-size: 0.8rem;
                opacity: 0.9;
            }

            .info-content p {
                margin: 0 0 0.35rem;
            }

            .provider-list {
                margin: 0.25rem 0 0.5rem;
                padding-left: 1.25rem;
                font-size: 0.75rem;
            }

            .provider-list li {
                margin-bottom: 0.15rem;
            }

            /* Utilities */
            .mt-3 { margin-top: 1rem; }
            .mb-2 { margin-bottom: 0.5rem; }
            .mb-3 { margin-bottom: 1rem; }
            .ms-2 { margin-left: 0.5rem; }
            .text-muted { opacity: 0.6; }
            .d-flex { display: flex; }
            .align-items-start { align-items: flex-start; }
            .gap-2 { gap: 0.5rem; }

            /* Mobile responsive */
            @media (max-width: 1024px) {
                .settings-layout {
                    grid-template-columns: 1fr;
                }

                .settings-sidebar {
                    position: static;
                    order: -1;
                }

                .status-grid {
                    grid-template-columns: repeat(3, 1fr);
                }
            }

            @media (max-width: 768px) {
                .page-container {
                    padding: 1rem;
                }

                .form-row {
                    flex-direction: column;
                }

                .status-grid {
                    grid-template-columns: repeat(2, 1fr);
                }

                .action-buttons {
                    flex-wrap: wrap;
                }
            }
        </style>
        """;

    /// <summary>
    /// Mutable editor state bound field by field to the inputs, kept separate from the DTOs so
    /// edits can be dropped on cancel. Its defaults match the values ShowAddProviderDialog sets for
    /// a new provider.
    /// </summary>
    private class EditProviderModel
    {
        /// <summary>
        /// 0 for a provider not yet saved; SaveProviderAsync and the form captions use Id &gt; 0 to
        /// tell an update from a create.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string ProviderType { get; set; } = "Technitium";
        public string? ApiBaseUrl { get; set; }
        /// <summary>
        /// Blank while editing an existing provider; on update, blank means keep the stored token,
        /// and on create a blank value is rejected.
        /// </summary>
        public string? ApiToken { get; set; }
        public string? DefaultZone { get; set; }
        /// <summary>
        /// In seconds; the form limits it to 60 through 86400, but the model accepts any int.
        /// </summary>
        public int DefaultTtl { get; set; } = 300;
        public string? TargetIpAddress { get; set; }
        public string? TargetIpv6Address { get; set; }
        public bool UseCname { get; set; }
        public string? DefaultCnameTarget { get; set; }
        public bool CreateAaaaRecords { get; set; }
        public string? Description { get; set; }
        public bool IsEnabled { get; set; } = true;
    }

    /// <summary>
    /// Nested so the class-level attribute can name it as DnsSettings.ServerRenderMode; its Mode is
    /// InteractiveServer, so the component keeps a live server connection and runs its event
    /// handlers on the server.
    /// </summary>
    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
