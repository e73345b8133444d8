/*
 * Renders an admin-only page for viewing and changing which database provider, SQLite or
 * PostgreSQL, the application uses, built in code with a RenderTreeBuilder. On initialization
 * LoadConfiguration fetches the current provider, connection string and a health flag from the
 * diagnostics API and parses the string into the form fields; BuildRenderTree shows a spinner
 * until that finishes and the settings layout afterwards. The form fields are private fields bound
 * two-way through AddBoundInput, and TestConnection and SaveConfiguration both rebuild a
 * connection string from them and post it to the API. currentProvider holds what the server
 * reported or what was last saved, selectedProvider holds the user's choice, and a migration
 * warning appears whenever the two differ. Each rendering helper takes a starting sequence number
 * and uses a fixed block after it, so call sites leave gaps sized to those blocks.
 */
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;

namespace GARVIRIO.NET.Web.Components.Pages;

/// <summary>
/// Only users in the admin role can reach this route; the render-mode attribute is the nested class
/// at the bottom, which makes the page interactive on the server so its click and value-change
/// callbacks run.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/settings/database")]
[DatabaseSettings.InteractiveServerRenderMode]
public class DatabaseSettings : ComponentBase
{
    /// <summary>
    /// Injected services are set by the framework before OnInitializedAsync runs, so the null!
    /// initializers only quiet nullable warnings and are never read.
    /// </summary>
    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private ILogger<DatabaseSettings> Logger { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;

    /// <summary>
    /// Starts true so the very first render, before LoadConfiguration completes, shows the spinner
    /// instead of a form filled with defaults.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Drive the busy state and labels of the Save and Test buttons; each is set at the start of
    /// its handler and cleared in a finally block, so an exception cannot leave a button stuck
    /// disabled.
    /// </summary>
    private bool isSaving = false;
    private bool isTesting = false;

    /// <summary>
    /// currentProvider and currentConnectionString describe the stored configuration, while
    /// selectedProvider is the user's pending choice; RenderSettingsLayout compares the two
    /// providers to decide whether to show the migration warning.
    /// </summary>
    private string currentProvider = "sqlite";
    private string currentConnectionString = "";
    private string selectedProvider = "sqlite";

    // SQLite
    private string sqliteFilePath = "/data/garvirio-net.db";

    // PostgreSQL
    private string pgHost = "localhost";
    /// <summary>
    /// The PostgreSQL fields start with defaults, are overwritten by
    /// ParsePostgreSQLConnectionString only for the keys the stored string contains, and are edited
    /// through the bound inputs.
    /// </summary>
    private int pgPort = 5432;
    private string pgDatabase = "npmnet";
    private string pgUsername = "npmnet_user";
    private string pgPassword = "";

    /// <summary>
    /// Null means no test result to show; set by TestConnection and cleared by SelectProvider so a
    /// result never refers to a provider other than the selected one.
    /// </summary>
    private TestConnectionResult? testResult;
    /// <summary>
    /// Filled once from the health endpoint during LoadConfiguration; saving or testing does not
    /// change it.
    /// </summary>
    private bool isConnected = false;

    /// <summary>
    /// Sequence numbers are hard-coded per source position so the renderer can diff successive
    /// renders; every helper call below consumes a known range, and the numbers must stay unique
    /// and fixed for each position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Sets the browser tab title through a child-content fragment rather than a plain string
        // parameter.
        builder.AddComponentParameter(1, "ChildContent", new RenderFragment(title => title.AddContent(2, "Database Settings - SolmeRex")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-container");
        RenderHeader(builder);

        // While loading, only the header and spinner render; the form appears after
        // LoadConfiguration's finally block clears isLoading and the component re-renders.
        if (isLoading)
        {
            RenderLoading(builder);
        }
        else
        {
            RenderSettingsLayout(builder);
        }

        builder.CloseElement();
        // 268 and 269 sit just past the last range used inside the container: AddInfoCard at 257
        // reaches 267.
        builder.AddMarkupContent(268, "\n\n");
        // The stylesheet constant is emitted as raw markup after the page container on every
        // render.
        builder.AddMarkupContent(269, PageStyles);
    }

    /// <summary>
    /// The Save button is disabled while saving or loading, and its text and icon switch while a
    /// save is in progress.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-header");
        builder.AddMarkupContent(8, "<div class=\"page-title\"><h2>Database Configuration</h2>\n            <p class=\"text-muted\">Configure database provider and connection settings</p></div>\n        ");
        builder.OpenComponent<RadzenButton>(9);
        builder.AddComponentParameter(10, "Text", isSaving ? "Saving..." : "Save Configuration");
        builder.AddComponentParameter(11, "Icon", isSaving ? "" : "save");
        builder.AddComponentParameter(12, "ButtonStyle", ButtonStyle.Primary);
        // Binding the handler through EventCallback.Factory with this as receiver makes the
        // component re-render after the async handler yields and again when it finishes, which is
        // what shows and then clears the busy state.
        builder.AddComponentParameter(13, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveConfiguration));
        builder.AddComponentParameter(14, "Disabled", isSaving || isLoading);
        builder.AddComponentParameter(15, "IsBusy", isSaving);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Static because it reads no component state; it uses sequence numbers 16 to 23.
    /// </summary>
    private static void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "loading-container");
        builder.OpenComponent<RadzenProgressBarCircular>(18);
        builder.AddComponentParameter(19, "ShowValue", false);
        builder.AddComponentParameter(20, "Mode", ProgressBarMode.Indeterminate);
        builder.AddComponentParameter(21, "Size", ProgressBarCircularSize.Medium);
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\n            ");
        builder.AddMarkupContent(23, "<span>Loading database configuration...</span>");
        builder.CloseElement();
    }

    /// <summary>
    /// Lays out four fieldsets, an optional warning and a sidebar; each fixed starting number
    /// leaves room for the helper and its fragment, e.g. the first fieldset at 28 takes 28 to 31
    /// and its content uses 32 to 63, so the next markup is 64.
    /// </summary>
    private void RenderSettingsLayout(RenderTreeBuilder builder)
    {
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "settings-layout");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "settings-main");

        AddFieldset(builder, 28, "Current Configuration", "form-section info-section", RenderCurrentConfiguration);
        builder.AddMarkupContent(64, "\n\n                \n                ");
        AddFieldset(builder, 65, "Database Provider", "form-section", RenderProviderSelection);
        builder.AddMarkupContent(92, "\n\n                \n                ");
        AddFieldset(builder, 93, "Connection Configuration", "form-section", RenderConnectionConfiguration);
        builder.AddMarkupContent(202, "\n\n                \n                ");
        AddFieldset(builder, 203, "Connection Test", "form-section", RenderConnectionTest);

        // The warning appears only while the user has picked a provider different from the stored
        // one; after a successful save the two match again and it disappears.
        if (selectedProvider != currentProvider)
        {
            AddAlert(builder, 225, AlertStyle.Danger, "migration-warning", RenderMigrationWarning);
        }

        builder.CloseElement();
        builder.AddMarkupContent(242, "\n\n            \n            ");

        builder.OpenElement(243, "div");
        builder.AddAttribute(244, "class", "settings-sidebar");
        // AddInfoCard consumes eleven numbers, 245 to 255, so the next markup starts at 256 and
        // the second card at 257.
        AddInfoCard(builder, 245, "info-card", "storage", "<span>How to Apply Changes</span>",
            "<div class=\"info-content\"><p><strong>After saving:</strong></p>\n                        <ol><li>Configuration will be saved</li>\n                            <li>Stop the application</li>\n                            <li>Restart with new settings</li>\n                            <li>Check Diagnostics to verify</li></ol></div>");
        builder.AddMarkupContent(256, "\n\n                ");
        AddInfoCard(builder, 257, "tip-card mt-3", "lightbulb", "<span>Tip</span>",
            "<div class=\"info-content\"><p class=\"mb-0\">The application reads database configuration from environment variables and Settings table on startup.</p></div>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the stored provider in upper case, the stored connection string with any password
    /// masked, and the health flag as a badge.
    /// </summary>
    private void RenderCurrentConfiguration(RenderTreeBuilder builder)
    {
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "current-config");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "config-item");
        builder.AddMarkupContent(36, "<span class=\"config-label\">Database Type:</span>\n                            ");
        builder.OpenComponent<RadzenBadge>(37);
        builder.AddComponentParameter(38, "Text", currentProvider.ToUpper());
        builder.AddComponentParameter(39, "BadgeStyle", BadgeStyle.Primary);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n                        ");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "config-item");
        builder.AddMarkupContent(43, "<span class=\"config-label\">Connection:</span>\n                            ");
        builder.OpenElement(44, "code");
        builder.AddAttribute(45, "class", "config-value");
        // AddContent writes plain text, so the connection string is HTML-encoded rather than
        // interpreted as markup; an empty string shows "Not configured".
        builder.AddContent(46, SanitizeConnectionString(currentConnectionString));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n                        ");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "config-item");
        builder.AddMarkupContent(50, "<span class=\"config-label\">Status:</span>");
        // Two separate branches with their own sequence numbers, 51 and 54, so the diff treats the
        // Connected and Disconnected badges as different frames.
        if (isConnected)
        {
            builder.OpenComponent<RadzenBadge>(51);
            builder.AddComponentParameter(52, "Text", "Connected");
            builder.AddComponentParameter(53, "BadgeStyle", BadgeStyle.Success);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<RadzenBadge>(54);
            builder.AddComponentParameter(55, "Text", "Disconnected");
            builder.AddComponentParameter(56, "BadgeStyle", BadgeStyle.Danger);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(57, "\n\n                    ");
        // The alert at 58 uses 58 to 62, and its fragment content takes 63 from the gap left
        // before the next fieldset at 65.
        AddAlert(builder, 58, AlertStyle.Warning, "mt-3 mb-0", alert =>
            alert.AddMarkupContent(63, "<strong>Important:</strong> Changing database configuration requires restarting the application container.\n                    "));
    }

    /// <summary>
    /// Renders the two clickable provider options; each AddProviderOption call uses nine numbers,
    /// so the option at 71 ends at 79 and the next markup is 80.
    /// </summary>
    private void RenderProviderSelection(RenderTreeBuilder builder)
    {
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "provider-options");
        AddProviderOption(builder, 71, "sqlite",
            "<div class=\"provider-info\"><strong>SQLite</strong>\n                                <small>Single-file database. Best for single-node deployments.</small></div>");
        builder.AddMarkupContent(80, "\n                        ");
        AddProviderOption(builder, 81, "postgresql",
            "<div class=\"provider-info\"><strong>PostgreSQL</strong>\n                                <small>Enterprise database. Required for multi-node clusters.</small></div>");
        builder.CloseElement();
        builder.AddMarkupContent(90, "\n\n                    ");
        builder.AddMarkupContent(91, "<div class=\"provider-recommendations\"><h6>Recommendations</h6>\n                        <ul><li><strong>SQLite:</strong> Single server, up to moderate traffic</li>\n                            <li><strong>PostgreSQL:</strong> High-availability clusters, heavy load</li></ul></div>");
    }

    /// <summary>
    /// Builds one clickable option card; the class helpers and the check icon all compare against
    /// selectedProvider, so clicking an option re-renders both cards with the new selection state.
    /// </summary>
    private void AddProviderOption(RenderTreeBuilder builder, int sequence, string provider, string infoMarkup)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", GetProviderClass(provider));
        // The lambda captures this call's provider argument, so each card selects its own provider
        // rather than whichever was rendered last.
        builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectProvider(provider)));
        builder.OpenElement(sequence + 3, "div");
        builder.AddAttribute(sequence + 4, "class", GetRadioClass(provider));
        // The check icon appears only inside the radio of the selected option; the other option
        // renders an empty radio div.
        if (selectedProvider == provider)
        {
            builder.OpenComponent<RadzenIcon>(sequence + 5);
            builder.AddComponentParameter(sequence + 6, "Icon", "check");
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 7, "\n                            ");
        builder.AddMarkupContent(sequence + 8, infoMarkup);
        builder.CloseElement();
    }

    /// <summary>
    /// Shows only the inputs for the selected provider; any provider value other than "sqlite" or
    /// "postgresql" renders nothing in this fieldset.
    /// </summary>
    private void RenderConnectionConfiguration(RenderTreeBuilder builder)
    {
        if (selectedProvider == "sqlite")
        {
            // The alert occupies 97 to 101 and its fragment uses 102 and 103 from the gap before
            // the next element at 104.
            AddAlert(builder, 97, AlertStyle.Info, "mb-3", alert =>
            {
                alert.AddMarkupContent(102, "<strong>SQLite Configuration:</strong> The database file is automatically stored at ");
                alert.AddMarkupContent(103, "<code>/data/garvirio-net.db</code>");
            });

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "form-group");
            AddLabel(builder, 106, "Database File Path", "sqlitePath");
            builder.AddMarkupContent(109, "\n                            ");
            // AddBoundInput uses seven numbers, so this input at 110 ends at 116 and the following
            // markup is 117; the setter lambda writes the field that TestConnection and
            // SaveConfiguration later read.
            AddBoundInput<RadzenTextBox, string>(builder, 110, "sqlitePath", "/data/garvirio-net.db",
                "width: 100%; font-family: 'JetBrains Mono', monospace;",
                sqliteFilePath, value => sqliteFilePath = value, () => sqliteFilePath);
            builder.AddMarkupContent(117, "\n                            ");
            builder.AddMarkupContent(118, "<small class=\"form-hint\">Default: /data/garvirio-net.db (recommended for Docker deployments)</small>");
            builder.CloseElement();
        }
        else if (selectedProvider == "postgresql")
        {
            AddAlert(builder, 119, AlertStyle.Warning, "mb-3", alert =>
                alert.AddMarkupContent(124, "<strong>PostgreSQL Required Configuration:</strong> Ensure your PostgreSQL server is accessible and the database exists.\n                        "));

            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "form-row");

            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "form-group flex-2");
            AddLabel(builder, 129, "Host", "pgHost");
            builder.AddMarkupContent(132, "\n                                ");
            AddBoundInput<RadzenTextBox, string>(builder, 133, "pgHost", "postgres.example.com", "width: 100%;",
                pgHost, value => pgHost = value, () => pgHost);
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n                            ");

            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "form-group");
            builder.AddAttribute(143, "style", "width: 120px;");
            AddLabel(builder, 144, "Port", "pgPort");
            builder.AddMarkupContent(147, "\n                                ");
            // RadzenNumeric<int> binds the port as an int, so the field never holds text; the
            // placeholder is still passed as a string.
            AddBoundInput<RadzenNumeric<int>, int>(builder, 148, "pgPort", "5432", "width: 100%;",
                pgPort, value => pgPort = value, () => pgPort);
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "form-row");

            builder.OpenElement(157, "div");
            builder.AddAttribute(158, "class", "form-group flex-1");
            AddLabel(builder, 159, "Database Name", "pgDatabase");
            builder.AddMarkupContent(162, "\n                                ");
            AddBoundInput<RadzenTextBox, string>(builder, 163, "pgDatabase", "npmnet", "width: 100%;",
                pgDatabase, value => pgDatabase = value, () => pgDatabase);
            builder.CloseElement();
            builder.AddMarkupContent(170, "\n                            ");

            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "form-group flex-1");
            AddLabel(builder, 173, "Username", "pgUsername");
            builder.AddMarkupContent(176, "\n                                ");
            AddBoundInput<RadzenTextBox, string>(builder, 177, "pgUsername", "npmnet_user", "width: 100%;",
                pgUsername, value => pgUsername = value, () => pgUsername);
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "form-group");
            AddLabel(builder, 186, "Password", "pgPassword");
            builder.AddMarkupContent(189, "\n                            ");
            AddBoundInput<RadzenPassword, string>(builder, 190, "pgPassword", "Enter database password", "width: 100%;",
                pgPassword, value => pgPassword = value, () => pgPassword);
            builder.CloseElement();

            builder.OpenElement(197, "div");
            builder.AddAttribute(198, "class", "connection-preview");
            builder.AddMarkupContent(199, "<h6>Generated Connection String Preview:</h6>\n                            ");
            builder.OpenElement(200, "code");
            // The preview is rebuilt from the current field values on every render, so it follows
            // each edit as soon as the bound input raises ValueChanged.
            builder.AddContent(201, GetPostgreSQLConnectionString());
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders the test button and, once a test has finished, a success or failure alert carrying
    /// the message from the API or from the caught exception.
    /// </summary>
    private void RenderConnectionTest(RenderTreeBuilder builder)
    {
        builder.OpenElement(207, "div");
        builder.AddAttribute(208, "class", "test-section");

        builder.OpenComponent<RadzenButton>(209);
        builder.AddComponentParameter(210, "Text", isTesting ? "Testing..." : "Test Connection");
        builder.AddComponentParameter(211, "Icon", isTesting ? "" : "power");
        builder.AddComponentParameter(212, "ButtonStyle", ButtonStyle.Success);
        builder.AddComponentParameter(213, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnection));
        // Only testing disables this button, so a test can start while a save is running.
        builder.AddComponentParameter(214, "Disabled", isTesting);
        builder.AddComponentParameter(215, "IsBusy", isTesting);
        builder.CloseComponent();

        if (testResult != null)
        {
            // Copies the field into a local so the alert fragment, which runs later during
            // rendering, uses this non-null result even if the field is changed before it
            // executes.
            var result = testResult;
            AddAlert(builder, 216, result.Success ? AlertStyle.Success : AlertStyle.Danger, "mt-3 mb-0", alert =>
            {
                if (result.Success)
                {
                    alert.AddMarkupContent(221, "<strong>Success!</strong>");
                    alert.AddContent(222, result.Message);
                }
                else
                {
                    alert.AddMarkupContent(223, "<strong>Failed!</strong>");
                    alert.AddContent(224, result.Message);
                }
            });
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Explains a provider switch, naming the stored and selected providers in upper case; the
    /// provider names go through AddContent so they are encoded as text.
    /// </summary>
    private void RenderMigrationWarning(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(230, "<h5>Database Migration Required</h5>\n                        ");
        builder.OpenElement(231, "p");
        builder.AddMarkupContent(232, "\n                            You are switching from ");
        builder.OpenElement(233, "strong");
        builder.AddContent(234, currentProvider.ToUpper());
        builder.CloseElement();
        builder.AddContent(235, " to ");
        builder.OpenElement(236, "strong");
        builder.AddContent(237, selectedProvider.ToUpper());
        builder.CloseElement();
        builder.AddMarkupContent(238, ".\n                        ");
        builder.CloseElement();
        builder.AddMarkupContent(239, "\n                        <hr>\n                        ");
        builder.AddMarkupContent(240, "<p><strong>Important Steps:</strong></p>\n                        ");
        builder.AddMarkupContent(241, "<ol><li>Backup your current database before proceeding</li>\n                            <li>Ensure the new database is accessible and empty (or contains the correct schema)</li>\n                            <li>Save this configuration</li>\n                            <li>Restart the application container: <code>docker-compose restart garvirio-net</code></li>\n                            <li>Apply migrations via the Diagnostics page after restart</li></ol>");
    }

    /// <summary>
    /// Wraps content in a Radzen fieldset, using sequence numbers sequence to sequence + 3; callers
    /// must leave at least four numbers before their next frame.
    /// </summary>
    private static void AddFieldset(RenderTreeBuilder builder, int sequence, string text, string cssClass, RenderFragment content)
    {
        builder.OpenComponent<RadzenFieldset>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "class", cssClass);
        builder.AddComponentParameter(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps content in a Radzen alert with the default shade, using sequence to sequence + 4;
    /// content fragments pick their own numbers from the gap after that range.
    /// </summary>
    private static void AddAlert(RenderTreeBuilder builder, int sequence, AlertStyle style, string cssClass, RenderFragment content)
    {
        builder.OpenComponent<RadzenAlert>(sequence);
        builder.AddComponentParameter(sequence + 1, "AlertStyle", style);
        builder.AddComponentParameter(sequence + 2, "Shade", Shade.Default);
        builder.AddComponentParameter(sequence + 3, "class", cssClass);
        builder.AddComponentParameter(sequence + 4, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses three sequence numbers; the Component value is the same string the matching
    /// AddBoundInput call passes as the input's id.
    /// </summary>
    private static void AddLabel(RenderTreeBuilder builder, int sequence, string text, string component)
    {
        builder.OpenComponent<RadzenLabel>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "Component", component);
        builder.CloseComponent();
    }

    /// <summary>
    /// Reproduces the three parameters a two-way binding produces: Value for the current value,
    /// ValueChanged to write it back through setValue, and ValueExpression identifying the bound
    /// field; it uses sequence to sequence + 6.
    /// </summary>
    private void AddBoundInput<TComponent, TValue>(RenderTreeBuilder builder, int sequence, string id, string placeholder, string style,
        TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression)
        where TComponent : IComponent
    {
        builder.OpenComponent<TComponent>(sequence);
        builder.AddComponentParameter(sequence + 1, "id", id);
        builder.AddComponentParameter(sequence + 2, "Placeholder", placeholder);
        builder.AddComponentParameter(sequence + 3, "Style", style);
        builder.AddComponentParameter(sequence + 4, "Value", value);
        // Creating the callback with this as receiver makes the component re-render after each
        // value change, which is what refreshes the connection string preview.
        builder.AddComponentParameter(sequence + 5, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(sequence + 6, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a card with an icon header and a content block, both given as raw markup; the card
    /// frame and the fragment together use sequence to sequence + 10.
    /// </summary>
    private static void AddInfoCard(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string titleMarkup, string contentMarkup)
    {
        builder.OpenComponent<RadzenCard>(sequence);
        builder.AddComponentParameter(sequence + 1, "class", cssClass);
        // The fragment closes over sequence, icon and both markup strings, so the numbers used
        // inside it stay fixed per call site across renders.
        builder.AddComponentParameter(sequence + 2, "ChildContent", new RenderFragment(card =>
        {
            card.OpenElement(sequence + 3, "div");
            card.AddAttribute(sequence + 4, "class", "info-header");
            card.OpenComponent<RadzenIcon>(sequence + 5);
            card.AddComponentParameter(sequence + 6, "Icon", icon);
            card.CloseComponent();
            card.AddMarkupContent(sequence + 7, "\n                        ");
            card.AddMarkupContent(sequence + 8, titleMarkup);
            card.CloseElement();
            card.AddMarkupContent(sequence + 9, "\n                    ");
            card.AddMarkupContent(sequence + 10, contentMarkup);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The framework renders once while this awaits, with isLoading still true, and again after it
    /// completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadConfiguration();
    }

    /// <summary>
    /// Runs two requests in order: the configuration, then the health check; if the first throws,
    /// the health check is skipped and isConnected stays false, and either way isLoading ends
    /// false.
    /// </summary>
    private async Task LoadConfiguration()
    {
        try
        {
            isLoading = true;

            var response = await Http.GetFromJsonAsync<DatabaseConfigResponse>("/api/diagnostics/database-info");
            if (response != null)
            {
                // A missing provider falls back to "sqlite", and lower-casing lets values such as
                // "PostgreSQL" match the exact comparisons used everywhere else.
                currentProvider = response.Provider?.ToLower() ?? "sqlite";
                currentConnectionString = response.ConnectionString ?? "";
                // Starting the selection at the stored provider keeps the migration warning hidden
                // until the user picks the other option.
                selectedProvider = currentProvider;

                // Parse connection string based on provider
                if (currentProvider == "sqlite")
                {
                    // Only the field set of the stored provider is filled from the stored string;
                    // the other provider's fields keep their defaults.
                    sqliteFilePath = ExtractSQLitePath(currentConnectionString);
                }
                else if (currentProvider == "postgresql")
                {
                    ParsePostgreSQLConnectionString(currentConnectionString);
                }
            }

            // Check health status
            var healthResponse = await Http.GetFromJsonAsync<HealthCheckResponse>("/api/diagnostics/health");
            // A null response counts as disconnected.
            isConnected = healthResponse?.DatabaseConnected ?? false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error loading database configuration");
            // Failures are both logged and shown to the user for five seconds; the form still
            // renders afterwards with whatever fields were filled before the exception.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = "Error loading configuration: " + ex.Message,
                Duration = 5000
            });
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Called from a provider card's click callback, which re-renders the page so the card styles,
    /// the inputs and the warning follow the new choice.
    /// </summary>
    private void SelectProvider(string provider)
    {
        selectedProvider = provider;
        testResult = null; // Clear test results when changing provider
    }

    /// <summary>
    /// Posts the selected provider and its connection string; only a success status updates the
    /// current values shown at the top, and a failure status shows the response body as the error
    /// text.
    /// </summary>
    private async Task SaveConfiguration()
    {
        try
        {
            isSaving = true;

            // This must build the same string as TestConnection does, so the configuration that
            // was tested is the one that gets saved. For SQLite the result is e.g. "Data
            // Source=/data/garvirio-net.db".
            string connectionString = selectedProvider == "sqlite"
                ? $"Data Source={sqliteFilePath}"
                : GetPostgreSQLConnectionString();

            // The request carries the connection string exactly as built from the form fields;
            // nothing here checks that a test ran or passed first.
            var request = new SaveDatabaseConfigRequest
            {
                Provider = selectedProvider,
                ConnectionString = connectionString
            };

            // Network errors and other exceptions from the post skip the status check and reach
            // the catch block below.
            var response = await Http.PostAsJsonAsync("/api/diagnostics/database-config", request);

            if (response.IsSuccessStatusCode)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Saved",
                    Detail = "Database configuration saved successfully! Restart the application to apply changes.",
                    Duration = 5000
                });

                // Update current values
                currentProvider = selectedProvider;
                // After this the selected and current providers match, so the next render hides
                // the migration warning and shows the saved string, masked.
                currentConnectionString = connectionString;
            }
            else
            {
                // The raw body text, whatever its format, goes straight into the notification
                // detail.
                var error = await response.Content.ReadAsStringAsync();
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to save configuration: " + error,
                    Duration = 5000
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions become an error notification, and the current values stay as they were
            // before the save.
            Logger.LogError(ex, "Error saving database configuration");
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = "Error saving configuration: " + ex.Message,
                Duration = 5000
            });
        }
        finally
        {
            isSaving = false;
        }
    }

    /// <summary>
    /// Clears the previous result before posting so a stale result isn't shown while the new test
    /// runs; the response body is read as a result whatever the status code.
    /// </summary>
    private async Task TestConnection()
    {
        try
        {
            isTesting = true;
            testResult = null;

            string connectionString = selectedProvider == "sqlite"
                ? $"Data Source={sqliteFilePath}"
                : GetPostgreSQLConnectionString();

            var request = new TestDatabaseConnectionRequest
            {
                Provider = selectedProvider,
                ConnectionString = connectionString
            };

            // Uses the same provider choice and string construction as SaveConfiguration, so a
            // SQLite path of "/data/garvirio-net.db" is tested as "Data
            // Source=/data/garvirio-net.db".
            var response = await Http.PostAsJsonAsync("/api/diagnostics/test-database-connection", request);
            // An empty or null JSON body leaves testResult null and no alert renders; a body that
            // is not valid JSON throws here and is turned into a failed result below.
            testResult = await response.Content.ReadFromJsonAsync<TestConnectionResult>();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error testing database connection");
            // A failure built locally is shown through the same alert as a failure reported by the
            // API.
            testResult = new TestConnectionResult
            {
                Success = false,
                Message = "Connection test failed: " + ex.Message
            };
        }
        finally
        {
            isTesting = false;
        }
    }

    /// <summary>
    /// Joins the five fields without escaping; with the defaults and an empty password this gives
    /// "Host=localhost;Port=5432;Database=npmnet;Username=npmnet_user;Password=;".
    /// </summary>
    private string GetPostgreSQLConnectionString()
    {
        return $"Host={pgHost};Port={pgPort};Database={pgDatabase};Username={pgUsername};Password={pgPassword};";
    }

    private static string ExtractSQLitePath(string connectionString)
    {
        // Extract path from "Data Source=/path/to/file.db"
        var match = Regex.Match(connectionString, @"Data Source=(.+?)(?:;|$)");
        // The match is case-sensitive and stops at the first semicolon, so "Data
        // Source=/data/a.db;Cache=Shared" yields "/data/a.db"; a string without "Data Source=",
        // including an empty one, yields the default path.
        return match.Success ? match.Groups[1].Value : "/data/garvirio-net.db";
    }

    /// <summary>
    /// Fills the PostgreSQL fields from a key=value;... string; keys are trimmed and lower-cased,
    /// unknown keys are ignored, and keys that don't appear leave their fields unchanged.
    /// </summary>
    private void ParsePostgreSQLConnectionString(string connectionString)
    {
        // Parse: Host=localhost;Port=5432;Database=npmnet;Username=user;Password=pass
        var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            // Splitting on the first '=' only keeps values that contain '=', so "Password=a=b"
            // sets the password to "a=b"; parts without any '=' are skipped.
            var keyValue = part.Split('=', 2);
            if (keyValue.Length == 2)
            {
                var key = keyValue[0].Trim().ToLower();
                var value = keyValue[1].Trim();

                switch (key)
                {
                    case "host":
                        pgHost = value;
                        break;
                    case "port":
                        // A value that isn't an integer makes TryParse write 0 into pgPort,
                        // replacing the previous port.
                        int.TryParse(value, out pgPort);
                        break;
                    case "database":
                        pgDatabase = value;
                        break;
                    case "username":
                    // "User Id" lower-cases to "user id", so both spellings of the username key
                    // fill the same field.
                    case "user id":
                        pgUsername = value;
                        break;
                    case "password":
                        pgPassword = value;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Masks the password for display only; the stored string itself is never changed.
    /// </summary>
    private static string SanitizeConnectionString(string connectionString)
    {
        if (string.IsNullOrEmpty(connectionString))
            return "Not configured";

        // Hide password in connection string display
        return Regex.Replace(connectionString, @"Password=([^;]+)", "Password=***", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Both class helpers depend on selectedProvider, which is why selecting one option also
    /// restyles the other.
    /// </summary>
    private string GetProviderClass(string provider)
    {
        return selectedProvider == provider ? "provider-option selected" : "provider-option";
    }

    private string GetRadioClass(string provider)
    {
        return selectedProvider == provider ? "provider-radio checked" : "provider-radio";
    }

    /// <summary>
    /// Raw CSS emitted into the page by BuildRenderTree; the class names here must match the ones
    /// the render methods write, and below 1024px the sidebar moves above the form in one column.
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

            .info-section {
                background: rgba(33, 150, 243, 0.08) !important;
                border-color: rgba(33, 150, 243, 0.2) !important;
            }

            /* Current Config */
            .current-config {
                display: flex;
                flex-direction: column;
                gap: 0.75rem;
            }

            .config-item {
                display: flex;
                align-items: center;
                gap: 0.75rem;
            }

            .config-label {
                font-weight: 500;
                min-width: 120px;
            }

            .config-value {
                font-size: 0.8rem;
                background: rgba(255, 255, 255, 0.05);
                padding: 0.25rem 0.5rem;
                border-radius: 4px;
            }

            /* Provider Options */
            .provider-options {
                display: flex;
                flex-direction: column;
                gap: 0.75rem;
                margin-bottom: 1rem;
            }

            .provider-option {
                display: flex;
                align-items: flex-start;
                gap: 0.75rem;
                padding: 1rem;
                background: rgba(255, 255, 255, 0.03);
                border: 1px solid rgba(255, 255, 255, 0.1);
                border-radius: 8px;
                cursor: pointer;
                transition: all 0.2s;
            }

            .provider-option:hover {
                background: rgba(255, 255, 255, 0.05);
            }

            .provider-option.selected {
                background: rgba(33, 150, 243, 0.1);
                border-color: rgba(33, 150, 243, 0.3);
            }

            .provider-radio {
                width: 20px;
                height: 20px;
                border: 2px solid rgba(255, 255, 255, 0.3);
                border-radius: 50%;
                display: flex;
                align-items: center;
                justify-content: center;
                flex-shrink: 0;
                margin-top: 2px;
            }

            .provider-radio.checked {
                background: #2196F3;
                border-color: #2196F3;
            }

            .provider-radio .rzi {
                font-size: 12px;
                color: white;
            }

            .provider-info {
                display: flex;
                flex-direction: column;
            }

            .provider-info strong {
                margin-bottom: 0.25rem;
            }

            .provider-info small {
                opacity: 0.7;
            }

            .provider-recommendations {
                padding: 1rem;
                background: rgba(255, 255, 255, 0.03);
                border-radius: 8px;
            }

            .provider-recommendations h6 {
                margin: 0 0 0.75rem;
                font-size: 0.875rem;
                font-weight: 500;
            }

            .provider-recommendations ul {
                margin: 0;
                padding-left: 1.25rem;
                font-size: 0.8rem;
            }

            .provider-recommendations li {
                margin-bottom: 0.35rem;
                opacity: 0.8;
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
            .flex-2 { flex: 2; }

            .form-hint {
                display: block;
                font-size: 0.75rem;
                opacity: 0.6;
                margin-top: 0.25rem;
            }

            /* Connection Preview */
            .connection-preview {
                padding: 1rem;
                background: rgba(255, 255, 255, 0.03);
                border-radius: 8px;
            }

            .connection-preview h6 {
                margin: 0 0 0.5rem;
                font-size: 0.875rem;
                font-weight: 500;
            }

            .connection-preview code {
                font-size: 0.75rem;
                word-break: break-all;
            }

            /* Test Section */
            .test-section {
                display: flex;
                flex-direction: column;
            }

            /* Migration Warning */
            .migration-warning h5 {
                margin: 0 0 0.5rem;
                font-size: 1rem;
            }

            .migration-warning p {
                margin: 0 0 0.5rem;
            }

            .migration-warning ol {
                margin: 0;
                padding-left: 1.25rem;
            }

            .migration-warning li {
                margin-bottom: 0.35rem;
            }

            /* Input Styling */
            .form-section ::deep .rz-textbox,
            .form-section ::deep .rz-password,
            .form-section ::deep .rz-spinner {
                background: rgba(255, 255, 255, 0.05) !important;
                border: 1px solid rgba(255, 255, 255, 0.15) !important;
                border-radius: 6px !important;
            }

            /* Sidebar */
            .settings-sidebar {
                position: sticky;
                top: 1rem;
            }

            .info-card {
                border-radius: 12px !important;
                padding: 1rem !important;
                background: rgba(33, 150, 243, 0.1) !important;
                border: 1px solid rgba(33, 150, 243, 0.2) !important;
            }

            .tip-card {
                border-radius: 12px !important;
                padding: 1rem !important;
                background: rgba(255, 152, 0, 0.1) !important;
                border: 1px solid rgba(255, 152, 0, 0.2) !important;
            }

            .tip-card .info-header {
                color: #FF9800;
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
                margin: 0 0 0.5rem;
            }

            .info-content ol {
                margin: 0;
                padding-left: 1.25rem;
            }

            .info-content li {
                margin-bottom: 0.25rem;
            }

            /* Utilities */
            .mt-3 { margin-top: 1rem; }
            .mb-3 { margin-bottom: 1rem; }
            .mb-0 { margin-bottom: 0; }

            /* Mobile responsive */
            @media (max-width: 1024px) {
                .settings-layout {
                    grid-template-columns: 1fr;
                }

                .settings-sidebar {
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
            }
        </style>
        """;

    // Request and response POCOs
    private sealed class DatabaseConfigResponse
    {
        /// <summary>
        /// System.Text.Json leaves these null when the API omits them, which is why
        /// LoadConfiguration guards both with null-coalescing.
        /// </summary>
        public string Provider { get; init; } = null!;
        public string ConnectionString { get; init; } = null!;
    }

    private sealed class HealthCheckResponse
    {
        /// <summary>
        /// A missing property deserializes as false, so the page shows Disconnected.
        /// </summary>
        public bool DatabaseConnected { get; init; }
    }

    /// <summary>
    /// Save and test requests have the same shape but are separate types; both are serialized by
    /// PostAsJsonAsync with the provider and string built from the form.
    /// </summary>
    private sealed class SaveDatabaseConfigRequest
    {
        public string Provider { get; set; } = "sqlite";
        public string ConnectionString { get; set; } = "";
    }

    private sealed class TestDatabaseConnectionRequest
    {
        public string Provider { get; set; } = "sqlite";
        public string ConnectionString { get; set; } = "";
    }

    /// <summary>
    /// Serves both as the deserialization target for the test endpoint and as the failure result
    /// TestConnection builds when an exception occurs.
    /// </summary>
    private sealed class TestConnectionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }

    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Applied to the page class as [DatabaseSettings.InteractiveServerRenderMode], so the
        /// component runs interactively on the server and its event callbacks fire.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
