/*
 * Renders the app's side navigation in code: a top bar, a toggle checkbox and a scrollable nav
 * list. It also polls a health endpoint so a degraded status can show as badges. The top bar's
 * warning link and the Diagnostics entry both read _healthStatus, which CheckHealth fills once
 * during initialization and then every 30 seconds from a timer, and each timer tick re-renders
 * through InvokeAsync. Signed-out users see only a Login link, while signed-in users see the full
 * menu, and entries added through AddAdminNavLink also require the "admin" role. Dispose stops the
 * timer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using System.Net.Http.Json;

namespace GARVIRIO.NET.Web.Components.Layout;

public class NavMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// Attribute name, with no value, that is added to every element and markup fragment this
    /// component emits.
    /// </summary>
    private const string ScopeAttribute = "b-jh8npm8v5i";

    [Inject] private HttpClient Http { get; set; } = null!;

    /// <summary>
    /// Null until the first successful health response, and null reads as not degraded everywhere.
    /// A failed request or a non-success status leaves it as it was, either null or the last good
    /// value.
    /// </summary>
    private HealthStatus? _healthStatus;
    private Timer? _healthCheckTimer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "top-row ps-3 navbar navbar-dark");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container-fluid");
        builder.AddAttribute(5, ScopeAttribute);
        builder.AddMarkupContent(6, $"<a class=\"navbar-brand\" href {ScopeAttribute}>GARVIRIO.NET</a>");
        // The badge links to /diagnostics and uses the server's Status text as its tooltip. It is
        // left out while no health data exists or IsDegraded is false.
        if (_healthStatus?.IsDegraded ?? false)
        {
            builder.OpenElement(7, "a");
            builder.AddAttribute(8, "href", "/diagnostics");
            builder.AddAttribute(9, "class", "badge bg-warning text-dark ms-2");
            builder.AddAttribute(10, "title", _healthStatus!.Status);
            builder.AddAttribute(11, ScopeAttribute);
            builder.AddMarkupContent(12, $"<i class=\"bi bi-exclamation-triangle-fill\" {ScopeAttribute}></i> System Degraded\n");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(13, $"\n\n<input type=\"checkbox\" title=\"Navigation menu\" class=\"navbar-toggler\" {ScopeAttribute}>\n\n");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "nav-scrollable");
        // A click anywhere inside the list clicks the toggle checkbox above, so choosing a link
        // flips the checkbox again.
        builder.AddAttribute(16, "onclick", "document.querySelector('.navbar-toggler').click()");
        builder.AddAttribute(17, ScopeAttribute);
        builder.OpenElement(18, "nav");
        builder.AddAttribute(19, "class", "flex-column nav");
        builder.AddAttribute(20, ScopeAttribute);
        builder.OpenComponent<AuthorizeView>(21);
        // AuthorizeView picks one of these two templates from the authentication state. Neither
        // template uses the context argument.
        builder.AddAttribute(22, "Authorized", (RenderFragment<AuthenticationState>)(context => BuildAuthorizedMenu));
        builder.AddAttribute(23, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => menu =>
            AddNavLink(menu, 0, "login", IconText("bi-box-arrow-in-right", "Login"))));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers 0 to 29 are each used once here so the diff can match entries between
    /// renders. Each entry's inner numbers restart at 0 inside its own region.
    /// </summary>
    private void BuildAuthorizedMenu(RenderTreeBuilder builder)
    {
        AddNavLink(builder, 0, "", IconText("bi-speedometer2", "Dashboard"), NavLinkMatch.All);
        AddNavLink(builder, 1, "proxy-hosts", IconText("bi-hdd-network", "Proxy Hosts"));
        AddNavLink(builder, 2, "redirection-hosts", IconText("bi-arrow-right-circle", "Redirection Hosts"));
        AddNavLink(builder, 3, "streams", IconText("bi-arrow-left-right", "Streams"));
        AddNavLink(builder, 4, "sni-routes", IconText("bi-diagram-2", "SNI Routes"));
        AddNavLink(builder, 5, "dead-hosts", IconText("bi-x-circle", "404 Hosts"));
        AddNavLink(builder, 6, "certificates", IconText("bi-shield-lock", "SSL Certificates"));
        AddNavLink(builder, 7, "client-ca-certificates", IconText("bi-key", "Client CA Certificates"));
        AddAdminNavLink(builder, 8, "certificates/providers", "bi-shield-check", "Cert Providers");
        AddNavLink(builder, 9, "access-lists", IconText("bi-key", "Access Lists"));

        builder.AddMarkupContent(10, $"<hr {ScopeAttribute}>");

        AddNavLink(builder, 11, "settings/rate-limiting", IconText("bi-speedometer", "Rate Limiting"));
        AddNavLink(builder, 12, "settings/nginx", IconText("bi-sliders", "Nginx Settings"));
        AddNavLink(builder, 13, "settings/haproxy", IconText("bi-stack", "HAProxy Settings"));
        AddAdminNavLink(builder, 14, "settings/custom-pages", "bi-file-earmark-text", "Custom Pages");
        AddNavLink(builder, 15, "settings/tor", IconText("bi-incognito", "Tor Integration"));
        AddNavLink(builder, 16, "tor/hidden-services", IconText("bi-key-fill", "Hidden Services"));
        AddNavLink(builder, 17, "tor/gateway", IconText("bi-router", "Tor Gateway"));
        AddAdminNavLink(builder, 18, "settings/dns", "bi-globe2", "DNS Integration");
        AddAdminNavLink(builder, 19, "settings/database", "bi-database-gear", "Database Settings");
        // Diagnostics passes its own builder instead of IconText so that its icon and badge can
        // follow the health status.
        AddNavLink(builder, 20, "diagnostics", BuildDiagnosticsContent);
        AddNavLink(builder, 21, "cluster-status", IconText("bi-diagram-3", "Cluster Status"));
        AddAdminNavLink(builder, 22, "cluster-configuration", "bi-gear", "Cluster Config");
        AddNavLink(builder, 23, "sync-history", IconText("bi-clock-history", "Sync History"));
        AddNavLink(builder, 24, "logs", IconText("bi-file-text", "Logs"));
        AddNavLink(builder, 25, "audit-logs", IconText("bi-journal-text", "Audit Logs"));
        AddAdminNavLink(builder, 26, "users", "bi-people", "Users");

        builder.AddMarkupContent(27, $"<hr {ScopeAttribute}>");

        AddNavLink(builder, 28, "profile", IconText("bi-person-circle", "My Profile"));
        AddNavLink(builder, 29, "logout", IconText("bi-box-arrow-right", "Logout"));
    }

    private void BuildDiagnosticsContent(RenderTreeBuilder builder)
    {
        // Example: with IsDegraded true the icon classes become "bi bi-exclamation-triangle-fill
        // text-warning" and a "!" badge follows the label. Otherwise they are "bi bi-heart-pulse"
        // and no badge is shown.
        var isDegraded = _healthStatus?.IsDegraded ?? false;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "bi " + (isDegraded ? "bi-exclamation-triangle-fill text-warning" : "bi-heart-pulse"));
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddAttribute(3, ScopeAttribute);
        builder.CloseElement();
        builder.AddMarkupContent(4, " Diagnostics\n");
        if (isDegraded)
        {
            builder.AddMarkupContent(5, $"<span class=\"badge bg-warning text-dark ms-2\" {ScopeAttribute}>!</span>");
        }
    }

    /// <summary>
    /// The icon and text are written into static markup, so they are inserted as raw HTML and not
    /// encoded.
    /// </summary>
    private static RenderFragment IconText(string icon, string text) => content =>
        content.AddMarkupContent(0, $"<span class=\"bi {icon}\" aria-hidden=\"true\" {ScopeAttribute}></span> {text}\n");

    /// <summary>
    /// Wraps the entry in a region so every call can reuse the fixed sequence numbers 0 to 7, while
    /// the caller's sequence positions the whole entry. Match is passed only when given, so NavLink
    /// otherwise keeps its default matching. Only Dashboard passes All, because its empty href
    /// would otherwise match every page by prefix.
    /// </summary>
    private static void AddNavLink(RenderTreeBuilder builder, int sequence, string href, RenderFragment childContent, NavLinkMatch? match = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nav-item px-3");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenComponent<NavLink>(3);
        builder.AddComponentParameter(4, "class", "nav-link");
        builder.AddComponentParameter(5, "href", href);
        if (match.HasValue)
        {
            builder.AddComponentParameter(6, "Match", match.Value);
        }
        builder.AddAttribute(7, "ChildContent", childContent);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Nests a second AuthorizeView, limited to the "admin" role, around a normal entry. For other
    /// users it renders nothing, because no NotAuthorized template is set.
    /// </summary>
    private static void AddAdminNavLink(RenderTreeBuilder builder, int sequence, string href, string icon, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddComponentParameter(1, "Roles", "admin");
        builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(context => content =>
            AddNavLink(content, 0, href, IconText(icon, text))));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The first check is awaited before the timer exists, so the render that follows
    /// initialization already reflects health. After that the timer first fires after 30 seconds
    /// and repeats every 30.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await CheckHealth();
        _healthCheckTimer = new Timer(async _ =>
        {
            await CheckHealth();
            // Timer callbacks run outside the renderer's context, so StateHasChanged is marshalled
            // through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Any exception from the request or from JSON parsing is swallowed, which leaves the previous
    /// status in place.
    /// </summary>
    private async Task CheckHealth()
    {
        try
        {
            var response = await Http.GetAsync("/api/diagnostics/health");
            if (response.IsSuccessStatusCode)
            {
                _healthStatus = await response.Content.ReadFromJsonAsync<HealthStatus>();
            }
        }
        catch
        {
            // Ignore health check errors
        }
    }

    public void Dispose()
    {
        _healthCheckTimer?.Dispose();
    }

    /// <summary>
    /// Shape of the JSON read from the health endpoint. Only these two properties are bound.
    /// </summary>
    private sealed class HealthStatus
    {
        public bool IsDegraded { get; init; }
        public string? Status { get; init; }
    }
}
