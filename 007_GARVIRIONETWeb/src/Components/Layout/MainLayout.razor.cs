/*
 * Builds the signed-in app shell in code: a Radzen layout with a header, a sidebar for medium and
 * larger screens, and a body hosting the routed page, plus a mobile bottom nav and a "more" menu.
 * It fetches a health endpoint once at startup and then every 30 seconds on a timer, stores the
 * result in _healthStatus, and passes it to both nav menus. The header uses it to add a warning
 * button that links to diagnostics when the status is degraded. Sidebar and more-menu visibility
 * live in fields that child components update through callbacks. Dispose sets _disposed and stops
 * the timer, and initialization checks that flag after its first await.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using System.Net.Http.Json;
using GARVIRIO.NET.Web.Components.Shared;

namespace GARVIRIO.NET.Web.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Raw markup whose link points to "/", so the brand in the header always returns to the root
    /// page.
    /// </summary>
    private const string BrandMarkup = """
        <a href="/" class="sg-header-brand"><svg class="sg-header-brand-icon" viewBox="0 0 32 32" fill="none" xmlns="http://www.w3.org/2000/svg"><path d="M16 2L4 8v8c0 7.18 5.12 13.88 12 16 6.88-2.12 12-8.82 12-16V8L16 2z" fill="#58a6ff" fill-opacity="0.2" stroke="#58a6ff" stroke-width="2"></path>
                            <path d="M16 8v8m-4-4h8" stroke="#c9d1d9" stroke-width="2" stroke-linecap="round"></path></svg>
                        <span class="sg-header-brand-text"><span class="silver">Silver</span><span class="guard">GUARD</span></span></a>
        """;

    /// <summary>
    /// Same blazor-error-ui element the client script shows on unhandled errors.
    /// </summary>
    private const string ErrorUiMarkup = """
        <div id="blazor-error-ui" data-nosnippet>
            An unhandled error has occurred.
            <a href="." class="reload">Reload</a>
            <span class="dismiss">X</span></div>
        """;

    /// <summary>
    /// The health request uses a relative URI, so it resolves only when this client has a
    /// BaseAddress; otherwise the call throws and CheckHealth swallows it.
    /// </summary>
    [Inject]
    private HttpClient Http { get; set; } = default!;

    [Inject]
    private DialogService DialogService { get; set; } = default!;
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    /// <summary>
    /// Starts expanded; changed by the header menu button and by the sidebar's ExpandedChanged
    /// callback.
    /// </summary>
    private bool _sidebarExpanded = true;
    /// <summary>
    /// Set to true by the bottom nav's OnMoreClick and set back through the menu's VisibleChanged
    /// callback.
    /// </summary>
    private bool _moreMenuVisible = false;
    /// <summary>
    /// Stays null until the first successful health response and keeps its last value when a later
    /// check fails.
    /// </summary>
    private HealthStatus? _healthStatus;
    private System.Threading.Timer? _healthCheckTimer;
    /// <summary>
    /// Set by Dispose so OnInitializedAsync can skip creating the timer if the layout was torn down
    /// during the first health check.
    /// </summary>
    private bool _disposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0 to 9 are literals in this builder; the nested fragments below keep
        // their own numbering starting at 0.
        builder.OpenComponent<RadzenPopups>(0);
        builder.CloseComponent();

        builder.OpenComponent<RadzenLayout>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildLayoutContent);
        builder.CloseComponent();

        builder.OpenComponent<MobileBottomNav>(3);
        builder.AddComponentParameter(4, "OnMoreClick", EventCallback.Factory.Create(this, ShowMoreMenu));
        builder.CloseComponent();

        builder.OpenComponent<MobileMoreMenu>(5);
        // Passes the current snapshot; the menu sees a new value only when the layout re-renders,
        // which each timer tick requests.
        builder.AddComponentParameter(6, "HealthStatus", _healthStatus);
        builder.AddComponentParameter(7, "Visible", _moreMenuVisible);
        // Because the callback targets this component, invoking it also re-renders the layout, so
        // the new visibility flows back into the Visible parameter.
        builder.AddComponentParameter(8, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _moreMenuVisible = value));
        builder.CloseComponent();

        builder.AddMarkupContent(9, ErrorUiMarkup);
    }

    private void BuildLayoutContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenHeader>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildHeaderContent);
        builder.CloseComponent();

        builder.OpenComponent<RadzenSidebar>(2);
        // These classes hide the sidebar below the md breakpoint, where the bottom nav and more
        // menu take over navigation.
        builder.AddComponentParameter(3, "class", "d-none d-md-block");
        builder.AddComponentParameter(4, "Expanded", _sidebarExpanded);
        builder.AddComponentParameter(5, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, value => _sidebarExpanded = value));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(sidebar =>
        {
            sidebar.OpenComponent<DesktopNavMenu>(0);
            sidebar.AddComponentParameter(1, "HealthStatus", _healthStatus);
            sidebar.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<RadzenBody>(7);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(0, "div");
            body.AddAttribute(1, "class", "rz-p-4");
            body.AddContent(2, Body);
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void BuildHeaderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sg-header");
        builder.AddMarkupContent(2, BrandMarkup);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sg-header-actions");

        // A null status counts as not degraded, so the warning button appears only after a
        // response reports IsDegraded as true.
        if (_healthStatus?.IsDegraded ?? false)
        {
            builder.OpenComponent<RadzenButton>(5);
            builder.AddComponentParameter(6, "Icon", "warning");
            builder.AddComponentParameter(7, "ButtonStyle", ButtonStyle.Warning);
            builder.AddComponentParameter(8, "Size", ButtonSize.Small);
            builder.AddComponentParameter(9, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigationManager.NavigateTo("/diagnostics")));
            builder.AddComponentParameter(10, "title", "System Degraded");
            builder.CloseComponent();
        }

        builder.OpenComponent<AuthorizeView>(11);
        // The context argument is unused; the Profile and Logout buttons render only for an
        // authenticated user.
        builder.AddAttribute(12, "Authorized", (RenderFragment<AuthenticationState>)(context => actions =>
        {
            AddNavButton(actions, 0, "person", "/profile", "Profile");
            AddNavButton(actions, 1, "logout", "/logout", "Logout");
        }));
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(13);
        builder.AddComponentParameter(14, "Icon", "menu");
        builder.AddComponentParameter(15, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(16, "Variant", Variant.Text);
        // Shown only below md, and it flips _sidebarExpanded through ToggleSidebar.
        builder.AddComponentParameter(17, "class", "d-md-none");
        builder.AddComponentParameter(18, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSidebar));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives each button its own sequence space, so callers pass distinct outer numbers
    /// (0 and 1) while the inner frames reuse 0 to 6.
    /// </summary>
    private void AddNavButton(RenderTreeBuilder builder, int sequence, string icon, string path, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenButton>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(3, "Variant", Variant.Text);
        builder.AddComponentParameter(4, "Size", ButtonSize.Small);
        // Path is captured in the closure, so each button navigates to the route it was built
        // with.
        builder.AddComponentParameter(5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigationManager.NavigateTo(path)));
        builder.AddComponentParameter(6, "title", title);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // The first check is awaited before any timer exists, so the first render after
        // initialization can already show health state.
        await CheckHealth();
        if (_disposed)
        {
            return;
        }
        // Check health every 30 seconds
        _healthCheckTimer = new System.Threading.Timer(async _ =>
        {
            // Runs on a thread-pool thread and writes _healthStatus directly; the UI reads the new
            // value only when StateHasChanged runs on the renderer through InvokeAsync.
            await CheckHealth();
            try
            {
                await InvokeAsync(StateHasChanged);
            }
            catch (ObjectDisposedException)
            {
                // The layout or circuit went away while this tick was running.
            }
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// On a non-success status, a network error or bad JSON, the field keeps its previous value;
    /// for example, a 503 after a healthy reading leaves the old status shown. A body of JSON null
    /// sets it to null.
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
            // Silently fail health check
        }
    }

    private void ToggleSidebar()
    {
        _sidebarExpanded = !_sidebarExpanded;
    }

    private void ShowMoreMenu()
    {
        _moreMenuVisible = true;
    }

    /// <summary>
    /// The flag is set before the timer is disposed; a tick already in flight can still call
    /// InvokeAsync, which is why that call catches ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _healthCheckTimer?.Dispose();
    }

    /// <summary>
    /// Deserialized through ReadFromJsonAsync with web defaults, so JSON property names match these
    /// case-insensitively; only IsDegraded is read by this layout.
    /// </summary>
    public sealed class HealthStatus
    {
        public string Status { get; set; } = default!;
        public bool IsDegraded { get; set; }
    }
}
