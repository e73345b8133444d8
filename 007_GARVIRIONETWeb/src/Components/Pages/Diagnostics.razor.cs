/*
 * Renders a diagnostics page that fetches JSON from several /api/diagnostics endpoints and shows
 * database, migration, Redis, NGINX and Traffic Gate status as Radzen cards. OnInitializedAsync
 * loads health, migrations, Traffic Gate and Redis data in turn into four nullable fields.
 * BuildRenderTree then draws the page from those fields by hand with a RenderTreeBuilder, using
 * one helper per card. Button handlers set a busy flag, call an endpoint and raise a toast through
 * NotificationService, and where the outcome can change what is shown they reload the health
 * status. Each busy flag is cleared in a finally block, and every card that reads the shared
 * health status falls back to a failing look while it is null.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GARVIRIO.NET.Web.Components.Pages;

/// <summary>
/// Routed at /diagnostics and marked with Authorize so it requires an authorized user. It runs
/// interactively on the server through the render-mode attribute nested at the bottom of this
/// class.
/// </summary>
[Authorize]
[Route("/diagnostics")]
[Diagnostics.InteractiveServerRenderMode]
public class Diagnostics : ComponentBase
{
    /// <summary>
    /// Shows the toast messages that report load failures and the outcome of each test or action
    /// button.
    /// </summary>
    [Inject] private NotificationService NotificationService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Requests use relative paths such as /api/diagnostics/health, so they resolve against this
    /// client's BaseAddress; without one, the request throws and the surrounding catch turns that
    /// into a toast or placeholder.
    /// </summary>
    [Inject] private HttpClient Http { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync has finished, shows the loading
    /// indicator instead of cards built from null data.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Each of these flags is set at the start of its handler and cleared in that handler's finally
    /// block. The matching button binds it to both Disabled and IsBusy, so the button cannot be
    /// clicked again while its request is running.
    /// </summary>
    private bool _isTestingConnection;
    private bool _isValidatingSchema;
    private bool _isApplyingMigrations;
    private bool _isTestingTrafficGate;
    private bool _isTestingRedis;

    /// <summary>
    /// Feeds the health card, all four status cards and the missing-tables alert. It stays null
    /// until a health request succeeds, and while null every reader falls back to degraded,
    /// disconnected, pending or unavailable.
    /// </summary>
    private HealthStatus? _healthStatus;
    /// <summary>
    /// Null until /api/diagnostics/migrations answers successfully; while it is null the migrations
    /// section is not rendered at all.
    /// </summary>
    private MigrationInfo? _migrationInfo;
    /// <summary>
    /// Read only by the Traffic Gate card. The start-up loader and TestTrafficGate fill it, and
    /// both hit the same endpoint.
    /// </summary>
    private TrafficGateHealth? _trafficGateHealth;
    /// <summary>
    /// Set by LoadRedisHealth and TestRedis, but the Redis card reads RedisConnected and
    /// ClusterAvailable from _healthStatus instead. In the shown code this object only feeds the
    /// toast that TestRedis raises.
    /// </summary>
    private RedisHealth? _redisHealth;

    /// <summary>
    /// Builds the page by hand: a PageTitle, then one container div whose content depends on
    /// _isLoading. Sequence numbers are fixed per call site and rise in the order frames are
    /// emitted across all helpers, which is why the closing markup here uses 275 and 276, past the
    /// largest number any helper uses. New frames should get numbers that fit this order, so the
    /// diff can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title fragment sets the browser tab text through the PageTitle component.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "System Diagnostics - SolmeRex")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-container");
        BuildPageHeader(builder);

        // While loading, only the header and the spinner are drawn, and the header's Refresh
        // button is disabled by the same flag.
        if (_isLoading)
        {
            BuildLoadingIndicator(builder);
        }
        else
        {
            BuildHealthCard(builder);
            BuildStatusGrid(builder);
            BuildTrafficGateCard(builder);

            // A null-conditional Count compares as false when either the status or the list is
            // null. So two missing tables show the alert, while null or zero hides it.
            if (_healthStatus?.MissingTables?.Count > 0)
            {
                BuildMissingTablesAlert(builder);
            }

            // Drawn whenever migration info has loaded, even when both lists are empty; the
            // section then just reports that all migrations are applied.
            if (_migrationInfo != null)
            {
                BuildMigrationsSection(builder);
            }
        }

        builder.CloseElement();
        // The style block is emitted after the container on every render, so the page's CSS rules
        // travel with the component markup.
        builder.AddMarkupContent(275, "\n\n");
        builder.AddMarkupContent(276, PageStyles);
    }

    /// <summary>
    /// The header holds a static title block and a Refresh button. The button calls RefreshHealth
    /// only, so migrations, Traffic Gate and Redis data are not reloaded by it.
    /// </summary>
    private void BuildPageHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-header");
        builder.AddMarkupContent(8, "<div class=\"page-title\"><h2>System Diagnostics</h2>\n<p class=\"text-muted\">Monitor application health and manage database migrations</p></div>\n");
        builder.OpenComponent<RadzenButton>(9);
        builder.AddComponentParameter(10, "Text", "Refresh");
        builder.AddComponentParameter(11, "Icon", "refresh");
        builder.AddComponentParameter(12, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(13, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshHealth));
        // Disabled is read from _isLoading at render time, so the button greys out while the
        // refresh it started is still running.
        builder.AddComponentParameter(14, "Disabled", _isLoading);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows an indeterminate circular progress bar with a caption, drawn in place of all cards
    /// while _isLoading is true.
    /// </summary>
    private void BuildLoadingIndicator(RenderTreeBuilder builder)
    {
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "loading-container");
        builder.OpenComponent<RadzenProgressBarCircular>(17);
        builder.AddComponentParameter(18, "ShowValue", false);
        builder.AddComponentParameter(19, "Mode", ProgressBarMode.Indeterminate);
        builder.AddComponentParameter(20, "Size", ProgressBarCircularSize.Medium);
        builder.CloseComponent();
        builder.AddMarkupContent(21, "\n");
        builder.AddMarkupContent(22, "<span>Loading diagnostics...</span>");
        builder.CloseElement();
    }

    /// <summary>
    /// Summarises overall health. With no status yet, isDegraded defaults to true, so a failed
    /// first load shows the orange DEGRADED card rather than HEALTHY.
    /// </summary>
    private void BuildHealthCard(RenderTreeBuilder builder)
    {
        var isDegraded = _healthStatus?.IsDegraded ?? true;

        builder.OpenComponent<RadzenCard>(23);
        // The healthy or degraded class picks one of the two gradient and border styles in
        // PageStyles.
        builder.AddComponentParameter(24, "class", "health-status-card " + (isDegraded ? "degraded" : "healthy"));
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(26, "div");
            card.AddAttribute(27, "class", "health-header");
            card.OpenComponent<RadzenIcon>(28);
            // The icon and the heading repeat the same null-means-degraded rule inline instead of
            // reusing isDegraded, so all three must change together if that rule changes.
            card.AddComponentParameter(29, "Icon", (_healthStatus?.IsDegraded ?? true) ? "warning" : "check_circle");
            card.CloseComponent();
            card.AddMarkupContent(30, "\n");
            card.OpenElement(31, "h3");
            card.AddContent(32, "System Status: ");
            card.AddContent(33, (_healthStatus?.IsDegraded ?? true) ? "DEGRADED" : "HEALTHY");
            card.CloseElement();
            card.CloseElement();
            card.AddMarkupContent(34, "\n");
            card.OpenElement(35, "p");
            card.AddAttribute(36, "class", "health-detail");
            // The status text is the server's own description; a null value renders an empty
            // paragraph.
            card.AddContent(37, _healthStatus?.Status);
            card.CloseElement();

            // The error alert appears only when the server returned a LastError. Its text goes
            // through AddContent, so it is shown as text and not parsed as markup.
            if (_healthStatus?.LastError != null)
            {
                card.OpenComponent<RadzenAlert>(38);
                card.AddComponentParameter(39, "AlertStyle", AlertStyle.Danger);
                card.AddComponentParameter(40, "Shade", Shade.Darker);
                card.AddComponentParameter(41, "class", "mt-3");
                card.AddAttribute(42, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.AddMarkupContent(43, "<strong>Last Error:</strong> ");
                    alert.AddContent(44, _healthStatus.LastError);
                }));
                card.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Places four cards in the status-grid container, which PageStyles lays out as four columns,
    /// two below 1200px and one below 768px. The newline markup between cards takes numbers 78, 102
    /// and 132, each just above the last number the previous card uses, so the sequence keeps
    /// rising across the helpers.
    /// </summary>
    private void BuildStatusGrid(RenderTreeBuilder builder)
    {
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "status-grid");
        BuildDatabaseCard(builder);
        builder.AddMarkupContent(78, "\n");
        BuildMigrationsCard(builder);
        builder.AddMarkupContent(102, "\n");
        BuildRedisCard(builder);
        builder.AddMarkupContent(132, "\n");
        BuildNginxCard(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// The connected flag comes from DatabaseConnected and is false when the status is missing. The
    /// heading uppercases the provider name, so "postgresql" becomes "POSTGRESQL Database", and it
    /// falls back to "SQLite Database" when the provider or the whole status is null.
    /// </summary>
    private void BuildDatabaseCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenCard>(47);
        builder.AddComponentParameter(48, "class", "status-card");
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(card =>
        {
            var connected = _healthStatus?.DatabaseConnected ?? false;

            card.OpenElement(50, "div");
            card.AddAttribute(51, "class", "status-header");
            card.OpenComponent<RadzenIcon>(52);
            card.AddComponentParameter(53, "Icon", "storage");
            // The icon color and the badge both come from the same flag: GetStatusColor turns a
            // null status into text-danger, just as the badge reads Disconnected.
            card.AddComponentParameter(54, "class", GetStatusColor(_healthStatus?.DatabaseConnected));
            card.CloseComponent();
            card.AddMarkupContent(55, "\n");
            card.OpenElement(56, "h5");
            card.AddContent(57, _healthStatus?.DatabaseProvider?.ToUpper() ?? "SQLite");
            card.AddContent(58, " Database");
            card.CloseElement();
            card.CloseElement();
            card.AddMarkupContent(59, "\n");
            card.OpenElement(60, "div");
            card.AddAttribute(61, "class", "status-body");
            card.OpenElement(62, "div");
            card.AddAttribute(63, "class", "status-row");
            card.AddMarkupContent(64, "<span>Status:</span>\n");
            card.OpenComponent<RadzenBadge>(65);
            card.AddComponentParameter(66, "Text", connected ? "Connected" : "Disconnected");
            card.AddComponentParameter(67, "BadgeStyle", connected ? BadgeStyle.Success : BadgeStyle.Danger);
            card.CloseComponent();
            card.CloseElement();
            card.AddMarkupContent(68, "\n");
            card.OpenComponent<RadzenButton>(69);
            card.AddComponentParameter(70, "Text", "Test Connection");
            card.AddComponentParameter(71, "Icon", "cable");
            card.AddComponentParameter(72, "ButtonStyle", ButtonStyle.Light);
            card.AddComponentParameter(73, "Size", ButtonSize.Small);
            // Runs TestConnection; the button is disabled and shown busy until that handler's
            // finally block clears _isTestingConnection.
            card.AddComponentParameter(74, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnection));
            card.AddComponentParameter(75, "Disabled", _isTestingConnection);
            card.AddComponentParameter(76, "IsBusy", _isTestingConnection);
            card.AddComponentParameter(77, "class", "mt-2");
            card.CloseComponent();
            card.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows "Up to Date" only when MigrationsApplied is true. Otherwise, including when the status
    /// is null, a warning badge reads "Pending".
    /// </summary>
    private void BuildMigrationsCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenCard>(79);
        builder.AddComponentParameter(80, "class", "status-card");
        builder.AddAttribute(81, "ChildContent", (RenderFragment)(card =>
        {
            var applied = _healthStatus?.MigrationsApplied ?? false;

            card.OpenElement(82, "div");
            card.AddAttribute(83, "class", "status-header");
            card.OpenComponent<RadzenIcon>(84);
            card.AddComponentParameter(85, "Icon", "sync");
            card.AddComponentParameter(86, "class", GetStatusColor(_healthStatus?.MigrationsApplied));
            card.CloseComponent();
            card.AddMarkupContent(87, "\n");
            card.AddMarkupContent(88, "<h5>Database Migrations</h5>");
            card.CloseElement();
            card.AddMarkupContent(89, "\n");
            card.OpenElement(90, "div");
            card.AddAttribute(91, "class", "status-body");
            card.OpenElement(92, "div");
            card.AddAttribute(93, "class", "status-row");
            card.AddMarkupContent(94, "<span>Status:</span>\n");
            card.OpenComponent<RadzenBadge>(95);
            card.AddComponentParameter(96, "Text", applied ? "Up to Date" : "Pending");
            card.AddComponentParameter(97, "BadgeStyle", applied ? BadgeStyle.Success : BadgeStyle.Warning);
            card.CloseComponent();
            card.CloseElement();

            // The count comes from the health status's own PendingMigrations list, not from
            // _migrationInfo. A list of three yields "3 pending migration(s)", and a null or empty
            // list writes nothing.
            if (_healthStatus?.PendingMigrations?.Count > 0)
            {
                card.OpenElement(98, "small");
                card.AddAttribute(99, "class", "pending-count");
                card.AddContent(100, _healthStatus.PendingMigrations.Count);
                card.AddContent(101, " pending migration(s)");
                card.CloseElement();
            }

            card.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The badge follows RedisConnected from the health status, not _redisHealth, which is why
    /// TestRedis refreshes health before the card can change.
    /// </summary>
    private void BuildRedisCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenCard>(103);
        builder.AddComponentParameter(104, "class", "status-card");
        builder.AddAttribute(105, "ChildContent", (RenderFragment)(card =>
        {
            var connected = _healthStatus?.RedisConnected ?? false;

            card.OpenElement(106, "div");
            card.AddAttribute(107, "class", "status-header");
            card.OpenComponent<RadzenIcon>(108);
            card.AddComponentParameter(109, "Icon", "dns");
            card.AddComponentParameter(110, "class", GetStatusColor(_healthStatus?.RedisConnected));
            card.CloseComponent();
            card.AddMarkupContent(111, "\n");
            card.AddMarkupContent(112, "<h5>Redis Cluster</h5>");
            card.CloseElement();
            card.AddMarkupContent(113, "\n");
            card.OpenElement(114, "div");
            card.AddAttribute(115, "class", "status-body");
            card.OpenElement(116, "div");
            card.AddAttribute(117, "class", "status-row");
            card.AddMarkupContent(118, "<span>Status:</span>\n");
            card.OpenComponent<RadzenBadge>(119);
            card.AddComponentParameter(120, "Text", connected ? "Connected" : "Disconnected");
            card.AddComponentParameter(121, "BadgeStyle", connected ? BadgeStyle.Success : BadgeStyle.Danger);
            card.CloseComponent();
            card.CloseElement();

            // The cluster note is added only when ClusterAvailable is true; a missing status
            // counts as false.
            if (_healthStatus?.ClusterAvailable ?? false)
            {
                card.AddMarkupContent(122, "<small class=\"cluster-info\">HA cluster operational</small>");
            }

            card.OpenComponent<RadzenButton>(123);
            card.AddComponentParameter(124, "Text", "Test Redis");
            card.AddComponentParameter(125, "Icon", "speed");
            card.AddComponentParameter(126, "ButtonStyle", ButtonStyle.Light);
            card.AddComponentParameter(127, "Size", ButtonSize.Small);
            card.AddComponentParameter(128, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, TestRedis));
            card.AddComponentParameter(129, "Disabled", _isTestingRedis);
            card.AddComponentParameter(130, "IsBusy", _isTestingRedis);
            card.AddComponentParameter(131, "class", "mt-2");
            card.CloseComponent();
            card.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A status-only card with no action button. The available flag mirrors CanManageNginx, so the
    /// card reads Unavailable when the status is missing.
    /// </summary>
    private void BuildNginxCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenCard>(133);
        builder.AddComponentParameter(134, "class", "status-card");
        builder.AddAttribute(135, "ChildContent", (RenderFragment)(card =>
        {
            var available = _healthStatus?.CanManageNginx ?? false;

            card.OpenElement(136, "div");
            card.AddAttribute(137, "class", "status-header");
            card.OpenComponent<RadzenIcon>(138);
            card.AddComponentParameter(139, "Icon", "shield");
            card.AddComponentParameter(140, "class", GetStatusColor(_healthStatus?.CanManageNginx));
            card.CloseComponent();
            card.AddMarkupContent(141, "\n");
            card.AddMarkupContent(142, "<h5>NGINX Management</h5>");
            card.CloseElement();
            card.AddMarkupContent(143, "\n");
            card.OpenElement(144, "div");
            card.AddAttribute(145, "class", "status-body");
            card.OpenElement(146, "div");
            card.AddAttribute(147, "class", "status-row");
            card.AddMarkupContent(148, "<span>Status:</span>\n");
            card.OpenComponent<RadzenBadge>(149);
            card.AddComponentParameter(150, "Text", available ? "Available" : "Unavailable");
            card.AddComponentParameter(151, "BadgeStyle", available ? BadgeStyle.Success : BadgeStyle.Danger);
            card.CloseComponent();
            card.CloseElement();
            card.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The card's border class follows IsAvailable. Its content is a method group cast to
    /// RenderFragment, so the body can live in BuildTrafficGateContent.
    /// </summary>
    private void BuildTrafficGateCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenCard>(152);
        builder.AddComponentParameter(153, "class", "traffic-gate-card " + ((_trafficGateHealth?.IsAvailable ?? false) ? "available" : "unavailable"));
        builder.AddAttribute(154, "ChildContent", (RenderFragment)BuildTrafficGateContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the Traffic Gate header, badge, message and test button from _trafficGateHealth.
    /// Unlike the status cards, an unavailable gate gets a warning badge rather than a danger one.
    /// </summary>
    private void BuildTrafficGateContent(RenderTreeBuilder card)
    {
        var available = _trafficGateHealth?.IsAvailable ?? false;

        card.OpenElement(155, "div");
        card.AddAttribute(156, "class", "traffic-gate-header");
        card.OpenElement(157, "div");
        card.AddAttribute(158, "class", "traffic-gate-title");
        card.OpenComponent<RadzenIcon>(159);
        card.AddComponentParameter(160, "Icon", "traffic");
        card.AddComponentParameter(161, "class", GetStatusColor(_trafficGateHealth?.IsAvailable));
        card.CloseComponent();
        card.AddMarkupContent(162, "\n");
        card.AddMarkupContent(163, "<h5>Traffic Gate Service</h5>");

        // Port is nullable, and the badge is drawn only when the server sent one; a Port of 8080
        // renders "Port 8080".
        if (_trafficGateHealth?.Port != null)
        {
            card.OpenElement(164, "span");
            card.AddAttribute(165, "class", "port-badge");
            card.AddContent(166, "Port ");
            card.AddContent(167, _trafficGateHealth.Port);
            card.CloseElement();
        }

        card.CloseElement();
        card.AddMarkupContent(168, "\n");
        card.OpenComponent<RadzenBadge>(169);
        card.AddComponentParameter(170, "Text", available ? "Running" : "Unavailable");
        card.AddComponentParameter(171, "BadgeStyle", available ? BadgeStyle.Success : BadgeStyle.Warning);
        card.CloseComponent();
        card.CloseElement();
        card.AddMarkupContent(172, "\n");
        card.OpenElement(173, "div");
        card.AddAttribute(174, "class", "traffic-gate-body");
        card.OpenElement(175, "p");
        card.AddAttribute(176, "class", "traffic-gate-message");
        // Shows the server's message. While the field is null, including after a non-success reply
        // to the start-up load, the text reads "Loading...".
        card.AddContent(177, _trafficGateHealth?.Message ?? "Loading...");
        card.CloseElement();
        card.AddMarkupContent(178, "\n");
        card.OpenElement(179, "div");
        card.AddAttribute(180, "class", "traffic-gate-actions");
        card.OpenComponent<RadzenButton>(181);
        card.AddComponentParameter(182, "Text", "Test Traffic Gate");
        card.AddComponentParameter(183, "Icon", "play_circle");
        card.AddComponentParameter(184, "ButtonStyle", ButtonStyle.Light);
        card.AddComponentParameter(185, "Size", ButtonSize.Small);
        card.AddComponentParameter(186, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, TestTrafficGate));
        card.AddComponentParameter(187, "Disabled", _isTestingTrafficGate);
        card.AddComponentParameter(188, "IsBusy", _isTestingTrafficGate);
        card.CloseComponent();

        // The hint line is shown only for a running gate.
        if (available)
        {
            card.AddMarkupContent(189, "<span class=\"traffic-gate-hint\">Provides error pages, maintenance mode, and rate limit enforcement</span>");
        }

        card.CloseElement();
        card.CloseElement();
    }

    /// <summary>
    /// A warning alert that lists each missing table in its own code item, followed by a
    /// Re-validate Schema button. It is only called when MissingTables has items, which is what
    /// makes the null-forgiving operators in the loop hold.
    /// </summary>
    private void BuildMissingTablesAlert(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenAlert>(190);
        builder.AddComponentParameter(191, "AlertStyle", AlertStyle.Warning);
        builder.AddComponentParameter(192, "Shade", Shade.Darker);
        builder.AddComponentParameter(193, "class", "missing-tables-alert");
        builder.AddAttribute(194, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenElement(195, "div");
            alert.AddAttribute(196, "class", "d-flex align-items-start gap-2");
            alert.OpenComponent<RadzenIcon>(197);
            alert.AddComponentParameter(198, "Icon", "warning");
            alert.CloseComponent();
            alert.AddMarkupContent(199, "\n");
            alert.OpenElement(200, "div");
            alert.AddMarkupContent(201, "<strong>Missing Database Tables</strong>\n");
            alert.AddMarkupContent(202, "<p>The following tables are missing from the database schema:</p>\n");
            alert.OpenElement(203, "ul");
            alert.AddAttribute(204, "class", "missing-list");
            // Every table reuses sequence numbers 205 to 207. With no keys set, the diff matches
            // list items by their position.
            foreach (var table in _healthStatus!.MissingTables!)
            {
                alert.OpenElement(205, "li");
                alert.OpenElement(206, "code");
                alert.AddContent(207, table);
                alert.CloseElement();
                alert.CloseElement();
            }
            alert.CloseElement();
            alert.AddMarkupContent(208, "\n");
            alert.OpenComponent<RadzenButton>(209);
            alert.AddComponentParameter(210, "Text", "Re-validate Schema");
            alert.AddComponentParameter(211, "Icon", "fact_check");
            alert.AddComponentParameter(212, "ButtonStyle", ButtonStyle.Info);
            alert.AddComponentParameter(213, "Size", ButtonSize.Small);
            // Posts to validate-schema and, on success, reloads health, so this alert disappears
            // once the server reports MissingTables as empty.
            alert.AddComponentParameter(214, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ValidateSchema));
            alert.AddComponentParameter(215, "Disabled", _isValidatingSchema);
            alert.AddComponentParameter(216, "IsBusy", _isValidatingSchema);
            alert.AddComponentParameter(217, "class", "mt-2");
            alert.CloseComponent();
            alert.CloseElement();
            alert.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A fieldset holding either a pending-migrations warning or an all-applied success alert, then
    /// a collapsed list of applied migrations when there are any. It is called only when
    /// _migrationInfo is non-null, which the null-forgiving operator below relies on.
    /// </summary>
    private void BuildMigrationsSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenFieldset>(218);
        builder.AddComponentParameter(219, "Text", "Database Migrations");
        builder.AddComponentParameter(220, "class", "migrations-section");
        builder.AddAttribute(221, "ChildContent", (RenderFragment)(section =>
        {
            // A null Pending list and an empty one both take the success branch.
            if (_migrationInfo!.Pending?.Count > 0)
            {
                section.OpenComponent<RadzenAlert>(222);
                section.AddComponentParameter(223, "AlertStyle", AlertStyle.Warning);
                section.AddComponentParameter(224, "Shade", Shade.Darker);
                section.AddComponentParameter(225, "class", "mb-3");
                // The numbers jump from 226 to 254 because 227 to 253 belong to
                // BuildPendingMigrationsContent, which this fragment invokes.
                section.AddAttribute(226, "ChildContent", (RenderFragment)BuildPendingMigrationsContent);
                section.CloseComponent();
            }
            else
            {
                section.OpenComponent<RadzenAlert>(254);
                section.AddComponentParameter(255, "AlertStyle", AlertStyle.Success);
                section.AddComponentParameter(256, "Shade", Shade.Darker);
                section.AddAttribute(257, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenElement(258, "div");
                    alert.AddAttribute(259, "class", "d-flex align-items-center gap-2");
                    alert.OpenComponent<RadzenIcon>(260);
                    alert.AddComponentParameter(261, "Icon", "check_circle");
                    alert.CloseComponent();
                    alert.AddMarkupContent(262, "\n");
                    alert.AddMarkupContent(263, "<span>All migrations have been applied</span>");
                    alert.CloseElement();
                }));
                section.CloseComponent();
            }

            if (_migrationInfo.Applied?.Count > 0)
            {
                section.OpenComponent<RadzenFieldset>(264);
                // The legend includes the count, for example "Applied Migrations (12)", and the
                // fieldset starts collapsed.
                section.AddComponentParameter(265, "Text", $"Applied Migrations ({_migrationInfo.Applied.Count})");
                section.AddComponentParameter(266, "AllowCollapse", true);
                section.AddComponentParameter(267, "Collapsed", true);
                section.AddComponentParameter(268, "class", "applied-migrations");
                section.AddAttribute(269, "ChildContent", (RenderFragment)(applied =>
                {
                    applied.OpenElement(270, "ul");
                    applied.AddAttribute(271, "class", "migrations-list");
                    foreach (var migration in _migrationInfo.Applied)
                    {
                        applied.OpenElement(272, "li");
                        applied.OpenElement(273, "code");
                        applied.AddContent(274, migration);
                        applied.CloseElement();
                        applied.CloseElement();
                    }
                    applied.CloseElement();
                }));
                section.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the pending list and the Apply Migrations button. It is only reached when Pending
    /// has items, so both null-forgiving operators hold here. While migrations are being applied,
    /// the label switches to "Applying..." and the icon is cleared.
    /// </summary>
    private void BuildPendingMigrationsContent(RenderTreeBuilder alert)
    {
        var pending = _migrationInfo!.Pending!;

        alert.OpenElement(227, "div");
        alert.AddAttribute(228, "class", "d-flex align-items-start gap-2");
        alert.OpenComponent<RadzenIcon>(229);
        alert.AddComponentParameter(230, "Icon", "pending");
        alert.CloseComponent();
        alert.AddMarkupContent(231, "\n");
        alert.OpenElement(232, "div");
        alert.AddMarkupContent(233, "<strong>Pending Migrations</strong>\n");
        alert.OpenElement(234, "p");
        alert.AddAttribute(235, "class", "mb-2");
        alert.AddContent(236, "There are ");
        alert.AddContent(237, pending.Count);
        alert.AddContent(238, " migration(s) that need to be applied:");
        alert.CloseElement();
        alert.AddMarkupContent(239, "\n");
        alert.OpenElement(240, "ul");
        alert.AddAttribute(241, "class", "migrations-list");
        foreach (var migration in pending)
        {
            alert.OpenElement(242, "li");
            alert.OpenElement(243, "code");
            alert.AddContent(244, migration);
            alert.CloseElement();
            alert.CloseElement();
        }
        alert.CloseElement();
        alert.AddMarkupContent(245, "\n");
        alert.OpenComponent<RadzenButton>(246);
        alert.AddComponentParameter(247, "Text", _isApplyingMigrations ? "Applying..." : "Apply Migrations");
        alert.AddComponentParameter(248, "Icon", _isApplyingMigrations ? "" : "play_arrow");
        alert.AddComponentParameter(249, "ButtonStyle", ButtonStyle.Info);
        alert.AddComponentParameter(250, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyMigrations));
        alert.AddComponentParameter(251, "Disabled", _isApplyingMigrations);
        alert.AddComponentParameter(252, "IsBusy", _isApplyingMigrations);
        alert.AddComponentParameter(253, "class", "mt-2");
        alert.CloseComponent();
        alert.CloseElement();
        alert.CloseElement();
    }

    /// <summary>
    /// Loads the four data sources one after another rather than in parallel. Each method catches
    /// its own failures, so the later loads still run. ComponentBase does not re-render between
    /// these awaits, so the page stays on the loading indicator until all four have finished, even
    /// though _isLoading turns false after the first.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await RefreshHealth();
        await LoadMigrations();
        await LoadTrafficGateHealth();
        await LoadRedisHealth();
    }

    /// <summary>
    /// Sets _isLoading, GETs the health endpoint and replaces _healthStatus with the parsed body on
    /// success. A thrown exception, such as a network or JSON error, is reported as a toast and
    /// also keeps the previous status. The finally block clears _isLoading on every path, so a
    /// failure cannot leave the page on the spinner.
    /// </summary>
    private async Task RefreshHealth()
    {
        _isLoading = true;
        try
        {
            var response = await Http.GetAsync("/api/diagnostics/health");
            if (response.IsSuccessStatusCode)
            {
                // ReadFromJsonAsync uses web defaults, so camelCase JSON names bind to these
                // PascalCase properties; a body of literal null sets the field to null.
                _healthStatus = await response.Content.ReadFromJsonAsync<HealthStatus>();
            }
            else
            {
                // On a non-success status the previous _healthStatus is kept. After a failed first
                // load it stays null, so the health card reads as "DEGRADED" and the service cards
                // show "Disconnected" badges.
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to load health status",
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
                Detail = $"Error loading health status: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// GETs the migration lists. A non-success status is silent and keeps the previous
    /// _migrationInfo, while an exception raises an error toast. This method has no busy flag of
    /// its own.
    /// </summary>
    private async Task LoadMigrations()
    {
        try
        {
            var response = await Http.GetAsync("/api/diagnostics/migrations");
            if (response.IsSuccessStatusCode)
            {
                _migrationInfo = await response.Content.ReadFromJsonAsync<MigrationInfo>();
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Error loading migrations: {ex.Message}",
                Duration = 5000
            });
        }
    }

    /// <summary>
    /// Asks the server to test the database connection. Only a success refreshes health, so the
    /// Database card's badge updates after a passing test. A failing status or an exception leaves
    /// the cards as they were and shows a toast.
    /// </summary>
    private async Task TestConnection()
    {
        _isTestingConnection = true;
        try
        {
            var response = await Http.GetAsync("/api/diagnostics/test-connection");
            if (response.IsSuccessStatusCode)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = "Database connection test successful!",
                    Duration = 3000
                });
                // This runs inside the click handler, so the loading state set by RefreshHealth is
                // not drawn on its own. The page re-renders with fresh cards once the whole
                // handler completes.
                await RefreshHealth();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Failed",
                    Detail = "Database connection test failed",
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
                Detail = $"Connection test error: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            _isTestingConnection = false;
        }
    }

    /// <summary>
    /// POSTs with a null content, which sends no request body. On success the health status is
    /// reloaded, because its MissingTables list decides whether the missing-tables alert stays on
    /// screen.
    /// </summary>
    private async Task ValidateSchema()
    {
        _isValidatingSchema = true;
        try
        {
            var response = await Http.PostAsync("/api/diagnostics/validate-schema", null);
            if (response.IsSuccessStatusCode)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = "Schema validation completed",
                    Duration = 3000
                });
                await RefreshHealth();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Failed",
                    Detail = "Schema validation failed",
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
                Detail = $"Schema validation error: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            _isValidatingSchema = false;
        }
    }

    /// <summary>
    /// POSTs to apply-migrations. On success it shows the server's Message if one came back, or a
    /// default text otherwise. Health is reloaded before migrations, so both the status cards and
    /// the migrations section reflect the new state when the handler finishes.
    /// </summary>
    private async Task ApplyMigrations()
    {
        _isApplyingMigrations = true;
        try
        {
            var response = await Http.PostAsync("/api/diagnostics/apply-migrations", null);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<MigrationResult>();
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Success",
                    Detail = result?.Message ?? "Migrations applied successfully",
                    Duration = 4000
                });
                await RefreshHealth();
                await LoadMigrations();
            }
            else
            {
                // On a failing status the body is read as plain text and appended after "Failed to
                // apply migrations: " in the toast.
                var error = await response.Content.ReadAsStringAsync();
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Failed",
                    Detail = $"Failed to apply migrations: {error}",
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
                Detail = $"Migration error: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            _isApplyingMigrations = false;
        }
    }

    /// <summary>
    /// A quiet loader used at start-up. A success stores the parsed health and a failing status
    /// leaves the field untouched. Any exception replaces the field with an unavailable placeholder
    /// instead of raising a toast.
    /// </summary>
    private async Task LoadTrafficGateHealth()
    {
        try
        {
            var response = await Http.GetAsync("/api/diagnostics/traffic-gate-health");
            if (response.IsSuccessStatusCode)
            {
                _trafficGateHealth = await response.Content.ReadFromJsonAsync<TrafficGateHealth>();
            }
        }
        catch
        {
            _trafficGateHealth = new TrafficGateHealth
            {
                IsAvailable = false,
                Message = "Unable to check Traffic Gate status"
            };
        }
    }

    /// <summary>
    /// Re-queries the same endpoint as the loader but reports the outcome. On a success status the
    /// field is overwritten, then a success toast follows if IsAvailable is true, or a warning
    /// carrying the server's message otherwise. Unlike the loader, an exception here keeps the
    /// previous value and shows an error toast.
    /// </summary>
    private async Task TestTrafficGate()
    {
        _isTestingTrafficGate = true;
        try
        {
            var response = await Http.GetAsync("/api/diagnostics/traffic-gate-health");
            if (response.IsSuccessStatusCode)
            {
                _trafficGateHealth = await response.Content.ReadFromJsonAsync<TrafficGateHealth>();
                // Comparing with true treats a null parse result as not available. That case falls
                // through to the default "not responding" text.
                if (_trafficGateHealth?.IsAvailable == true)
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Success,
                        Summary = "Success",
                        Detail = "Traffic Gate is healthy and responding!",
                        Duration = 3000
                    });
                }
                else
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Warning,
                        Summary = "Unavailable",
                        Detail = _trafficGateHealth?.Message ?? "Traffic Gate is not responding",
                        Duration = 5000
                    });
                }
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Failed",
                    Detail = "Failed to test Traffic Gate health",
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
                Detail = $"Traffic Gate test error: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            _isTestingTrafficGate = false;
        }
    }

    /// <summary>
    /// Mirrors LoadTrafficGateHealth for Redis. A success stores the result, a failing status
    /// changes nothing, and an exception stores an unavailable placeholder without notifying.
    /// </summary>
    private async Task LoadRedisHealth()
    {
        try
        {
            var response = await Http.GetAsync("/api/diagnostics/redis-health");
            if (response.IsSuccessStatusCode)
            {
                _redisHealth = await response.Content.ReadFromJsonAsync<RedisHealth>();
            }
        }
        catch
        {
            _redisHealth = new RedisHealth
            {
                IsAvailable = false,
                Message = "Unable to check Redis status"
            };
        }
    }

    /// <summary>
    /// Fetches Redis health, then refreshes the main health status before notifying, because the
    /// Redis card draws from _healthStatus. The toast choice uses the freshly parsed _redisHealth:
    /// IsAvailable with ClusterInstances 3 reads "Redis is healthy! 3 cluster instance(s)
    /// detected."
    /// </summary>
    private async Task TestRedis()
    {
        _isTestingRedis = true;
        try
        {
            var response = await Http.GetAsync("/api/diagnostics/redis-health");
            if (response.IsSuccessStatusCode)
            {
                _redisHealth = await response.Content.ReadFromJsonAsync<RedisHealth>();
                // Runs even when the Redis check reports unavailable, so the card's badge and
                // cluster note follow the server's latest view either way.
                await RefreshHealth();
                if (_redisHealth?.IsAvailable == true)
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Success,
                        Summary = "Success",
                        Detail = $"Redis is healthy! {_redisHealth.ClusterInstances} cluster instance(s) detected.",
                        Duration = 3000
                    });
                }
                else
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Warning,
                        Summary = "Unavailable",
                        Detail = _redisHealth?.Message ?? "Redis is not responding",
                        Duration = 5000
                    });
                }
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Failed",
                    Detail = "Failed to test Redis health",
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
                Detail = $"Redis test error: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            _isTestingRedis = false;
        }
    }

    /// <summary>
    /// Maps a nullable flag to a color class. Only true gives text-success; false and null, as when
    /// the status has not loaded, both give text-danger.
    /// </summary>
    private static string GetStatusColor(bool? status)
    {
        return status == true ? "text-success" : "text-danger";
    }

    /// <summary>
    /// A raw style block added as markup at the end of every render. It defines the card colors for
    /// the healthy, degraded, available and unavailable classes set in code, and the status-grid
    /// columns that drop from four to two at 1200px and to one at 768px. It also holds the small
    /// margin utilities used by the buttons and alerts.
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

            .loading-container {
                display: flex;
                flex-direction: column;
                align-items: center;
                justify-content: center;
                padding: 4rem;
                gap: 1rem;
                opacity: 0.7;
            }

            /* Health Status Card */
            .health-status-card {
                padding: 1.5rem !important;
                border-radius: 12px !important;
                margin-bottom: 1.5rem;
            }

            .health-status-card.healthy {
                background: linear-gradient(135deg, rgba(76, 175, 80, 0.15), rgba(76, 175, 80, 0.05)) !important;
                border: 1px solid rgba(76, 175, 80, 0.3) !important;
            }

            .health-status-card.degraded {
                background: linear-gradient(135deg, rgba(255, 152, 0, 0.15), rgba(255, 152, 0, 0.05)) !important;
                border: 1px solid rgba(255, 152, 0, 0.3) !important;
            }

            .health-header {
                display: flex;
                align-items: center;
                gap: 0.75rem;
                margin-bottom: 0.5rem;
            }

            .health-header h3 {
                margin: 0;
                font-size: 1.25rem;
                font-weight: 600;
            }

            .healthy .health-header { color: #4CAF50; }
            .degraded .health-header { color: #FF9800; }

            .health-detail {
                margin: 0;
                opacity: 0.8;
            }

            /* Status Grid */
            .status-grid {
                display: grid;
                grid-template-columns: repeat(4, 1fr);
                gap: 1rem;
                margin-bottom: 1.5rem;
            }

            .status-card {
                padding: 1.25rem !important;
                border-radius: 12px !important;
                background: rgba(30, 30, 46, 0.5) !important;
                border: 1px solid rgba(255, 255, 255, 0.1) !important;
            }

            .status-header {
                display: flex;
                align-items: center;
                gap: 0.5rem;
                margin-bottom: 1rem;
            }

            .status-header h5 {
                margin: 0;
                font-size: 0.9rem;
                font-weight: 500;
            }

            .status-header .text-success { color: #4CAF50; }
            .status-header .text-danger { color: #f44336; }

            .status-body {
                display: flex;
                flex-direction: column;
            }

            .status-row {
                display: flex;
                justify-content: space-between;
                align-items: center;
                font-size: 0.85rem;
            }

            .pending-count, .cluster-info {
                display: block;
                font-size: 0.75rem;
                opacity: 0.7;
                margin-top: 0.25rem;
            }

            .pending-count { color: #FF9800; }

            /* Traffic Gate Card */
            .traffic-gate-card {
                padding: 1.25rem !important;
                border-radius: 12px !important;
                margin-bottom: 1.5rem;
            }

            .traffic-gate-card.available {
                background: rgba(30, 30, 46, 0.5) !important;
                border: 1px solid rgba(76, 175, 80, 0.3) !important;
            }

            .traffic-gate-card.unavailable {
                background: rgba(30, 30, 46, 0.5) !important;
                border: 1px solid rgba(255, 152, 0, 0.3) !important;
            }

            .traffic-gate-header {
                display: flex;
                justify-content: space-between;
                align-items: center;
                margin-bottom: 1rem;
            }

            .traffic-gate-title {
                display: flex;
                align-items: center;
                gap: 0.5rem;
            }

            .traffic-gate-title h5 {
                margin: 0;
                font-size: 1rem;
                font-weight: 500;
            }

            .port-badge {
                font-size: 0.7rem;
                padding: 0.2rem 0.5rem;
                background: rgba(255, 255, 255, 0.1);
                border-radius: 4px;
                opacity: 0.7;
            }

            .traffic-gate-message {
                font-size: 0.85rem;
                opacity: 0.7;
                margin: 0 0 0.75rem;
            }

            .traffic-gate-actions {
                display: flex;
                align-items: center;
                gap: 1rem;
                flex-wrap: wrap;
            }

            .traffic-gate-hint {
                font-size: 0.75rem;
                opacity: 0.6;
            }

            /* Missing Tables Alert */
            .missing-tables-alert {
                margin-bottom: 1.5rem;
            }

            .missing-list, .migrations-list {
                list-style: none;
                padding: 0;
                margin: 0.5rem 0;
            }

            .missing-list li, .migrations-list li {
                margin-bottom: 0.25rem;
            }

            /* Migrations Section */
            .migrations-section {
                border-radius: 12px !important;
                border: 1px solid rgba(255, 255, 255, 0.1) !important;
                background: rgba(30, 30, 46, 0.5) !important;
            }

            .migrations-section ::deep .rz-fieldset-legend {
                font-weight: 500;
                font-size: 0.9rem;
                padding: 0 0.75rem;
            }

            .migrations-section ::deep .rz-fieldset-content {
                padding: 1.25rem !important;
            }

            .applied-migrations {
                margin-top: 1rem;
                background: rgba(255, 255, 255, 0.03) !important;
                border: 1px solid rgba(255, 255, 255, 0.08) !important;
            }

            /* Utilities */
            .text-success { color: #4CAF50 !important; }
            .text-danger { color: #f44336 !important; }
            .mt-2 { margin-top: 0.5rem; }
            .mt-3 { margin-top: 1rem; }
            .mb-2 { margin-bottom: 0.5rem; }
            .mb-3 { margin-bottom: 1rem; }

            /* Mobile responsive */
            @media (max-width: 1200px) {
                .status-grid {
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

                .status-grid {
                    grid-template-columns: 1fr;
                }
            }
        </style>
        """;

    /// <summary>
    /// The shape of the health endpoint's JSON. Booleans missing from the response bind to false,
    /// and lists or strings bind to null, which the render helpers treat as disconnected,
    /// unavailable or absent.
    /// </summary>
    private sealed class HealthStatus
    {
        public bool IsDegraded { get; init; }
        public string? Status { get; init; }
        public bool DatabaseConnected { get; init; }
        public string? DatabaseProvider { get; init; }
        public bool MigrationsApplied { get; init; }
        public bool CanManageNginx { get; init; }
        public bool RedisConnected { get; init; }
        public bool ClusterAvailable { get; init; }
        /// <summary>
        /// Non-empty only when the server reports tables missing; it drives the missing-tables
        /// alert and its Re-validate Schema button.
        /// </summary>
        public List<string>? MissingTables { get; init; }
        /// <summary>
        /// Read only for the pending count on the migrations card; the detailed pending list comes
        /// from MigrationInfo.
        /// </summary>
        public List<string>? PendingMigrations { get; init; }
        public string? LastError { get; init; }
    }

    /// <summary>
    /// Lists of migration names from the migrations endpoint. Either list may be null, which the
    /// section treats like an empty one.
    /// </summary>
    private sealed class MigrationInfo
    {
        public List<string>? Applied { get; init; }
        public List<string>? Pending { get; init; }
    }

    /// <summary>
    /// Only Message is read from the apply-migrations reply; any other fields in the JSON are
    /// ignored during deserialization.
    /// </summary>
    private sealed class MigrationResult
    {
        public string? Message { get; init; }
    }

    /// <summary>
    /// The JSON field named connected binds to IsAvailable, so the server has to send that name for
    /// the card to show Running. Port and Message bind by their camelCase names.
    /// </summary>
    private sealed class TrafficGateHealth
    {
        [System.Text.Json.Serialization.JsonPropertyName("connected")]
        public bool IsAvailable { get; init; }
        public int? Port { get; init; }
        public string? Message { get; init; }
    }

    /// <summary>
    /// Uses the same connected-to-IsAvailable mapping as the Traffic Gate type. ClusterInstances
    /// defaults to 0 when absent, which the success toast would then print as "0 cluster
    /// instance(s)".
    /// </summary>
    private sealed class RedisHealth
    {
        [System.Text.Json.Serialization.JsonPropertyName("connected")]
        public bool IsAvailable { get; init; }
        public string? Message { get; init; }
        public int ClusterInstances { get; init; }
    }

    /// <summary>
    /// A nested attribute applied to this page at the top of the class. Overriding Mode with
    /// RenderMode.InteractiveServer makes the page run interactively over a server connection,
    /// which its button handlers need in order to respond to clicks.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
