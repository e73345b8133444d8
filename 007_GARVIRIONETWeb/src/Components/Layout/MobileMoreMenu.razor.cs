/*
 * Renders a mobile "more" menu as a slide-up panel over a clickable dim overlay, both styled by a
 * "visible" class that follows the Visible parameter. Signed-in users get sectioned links (hosts,
 * security, configuration, monitoring, administration, account), and anonymous users get only a
 * login link. Some entries are wrapped so they render only for the "admin" role. Every link built
 * by the shared item helper, plus the overlay and the Diagnostics link, calls Close on click,
 * which sets Visible to false and reports that through VisibleChanged so a two-way bound parent
 * stays in sync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using static GARVIRIO.NET.Web.Components.Layout.MainLayout;

namespace GARVIRIO.NET.Web.Components.Layout;

/// <summary>
/// This attribute resolves to the private nested attribute class declared at the end of this
/// component, which selects the interactive server render mode.
/// </summary>
[InteractiveServerRenderMode]
public class MobileMoreMenu : ComponentBase
{
	private bool _visible;

	[Parameter]
	public bool Visible
	{
		get => _visible;
		set
		{
			// The equality check means only real changes raise VisibleChanged, so a parent that
			// writes back the value it was just given does not trigger another callback.
			if (_visible != value)
			{
				_visible = value;
				// The task from the callback is not awaited, so the setter returns before the
				// parent's handler finishes.
				VisibleChanged.InvokeAsync(value);
			}
		}
	}

	[Parameter]
	public EventCallback<bool> VisibleChanged { get; set; }

	[Parameter]
	public HealthStatus? HealthStatus { get; set; }

	private void Close()
	{
		Visible = false;
	}

	[Inject]
	NavigationManager NavigationManager { get; set; } = null!;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		// With _visible false the class ends in a trailing space and has no "visible" token, and
		// styling alone decides whether the overlay shows.
		builder.AddAttribute(1, "class", "sg-more-menu-overlay " + (_visible ? "visible" : ""));
		builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
		builder.CloseElement();

		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "sg-more-menu " + (_visible ? "visible" : ""));
		builder.AddMarkupContent(5, "<div class=\"sg-more-menu-handle\"></div>");
		builder.OpenComponent<AuthorizeView>(6);
		// AuthorizeView chooses between these two fragments from the current authentication state,
		// and both builders ignore that state.
		builder.AddComponentParameter(7, "Authorized", (RenderFragment<AuthenticationState>)(context => BuildAuthorizedMenu));
		builder.AddComponentParameter(8, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => BuildAnonymousMenu));
		builder.CloseComponent();
		builder.CloseElement();
	}

	private void BuildAuthorizedMenu(RenderTreeBuilder builder)
	{
		// Hosts
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "sg-more-menu-section");
		builder.AddMarkupContent(2, "<div class=\"sg-more-menu-section-title\">Hosts</div>");
		BuildMenuItem(builder, 3, "/proxy-hosts", "alt_route", "Proxy Hosts");
		BuildMenuItem(builder, 4, "/redirection-hosts", "shortcut", "Redirection Hosts");
		BuildMenuItem(builder, 5, "/streams", "swap_horiz", "Streams");
		BuildMenuItem(builder, 6, "/dead-hosts", "block", "404 Hosts");
		builder.CloseElement();

		// Security
		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "sg-more-menu-section");
		builder.AddMarkupContent(12, "<div class=\"sg-more-menu-section-title\">Security</div>");
		BuildMenuItem(builder, 13, "/certificates", "verified_user", "SSL Certificates");
		BuildMenuItem(builder, 14, "/client-ca-certificates", "key", "Client CA Certificates");
		BuildMenuItem(builder, 15, "/access-lists", "vpn_key", "Access Lists");
		BuildMenuItem(builder, 16, "/settings/rate-limiting", "speed", "Rate Limiting");
		builder.CloseElement();

		// Configuration
		builder.OpenElement(20, "div");
		builder.AddAttribute(21, "class", "sg-more-menu-section");
		builder.AddMarkupContent(22, "<div class=\"sg-more-menu-section-title\">Configuration</div>");
		BuildMenuItem(builder, 23, "/settings/nginx", "tune", "Nginx Settings");
		BuildMenuItem(builder, 24, "/settings/nginx-configs", "description", "Config Files");
		// Wrapping in an admin-only region lets the inner item restart its sequence at 0 without
		// clashing with the numbers around it.
		BuildAdminOnly(builder, 25, inner => BuildMenuItem(inner, 0, "/settings/database", "storage", "Database Settings"));
		BuildAdminOnly(builder, 26, BuildCustomPagesLink);
		builder.CloseElement();

		// Monitoring
		builder.OpenElement(30, "div");
		builder.AddAttribute(31, "class", "sg-more-menu-section");
		builder.AddMarkupContent(32, "<div class=\"sg-more-menu-section-title\">Monitoring</div>");
		// Diagnostics is built inline rather than through BuildMenuItem because its icon and badge
		// depend on HealthStatus.
		builder.OpenElement(33, "a");
		builder.AddAttribute(34, "href", "/diagnostics");
		builder.AddAttribute(35, "class", "sg-more-menu-item");
		builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
		builder.OpenComponent<RadzenIcon>(37);
		// A null HealthStatus counts as not degraded. For example, IsDegraded true gives the
		// "warning" icon, and false or null gives "monitor_heart".
		builder.AddComponentParameter(38, "Icon", HealthStatus?.IsDegraded ?? false ? "warning" : "monitor_heart");
		builder.CloseComponent();
		builder.AddContent(39, "Diagnostics");
		// The "!" warning badge appears only in the degraded case, pushed to the right edge by
		// "ms-auto".
		if (HealthStatus?.IsDegraded ?? false)
		{
			builder.OpenComponent<RadzenBadge>(40);
			builder.AddComponentParameter(41, "BadgeStyle", BadgeStyle.Warning);
			builder.AddComponentParameter(42, "Text", "!");
			builder.AddComponentParameter(43, "class", "ms-auto");
			builder.CloseComponent();
		}
		builder.CloseElement();
		BuildMenuItem(builder, 44, "/cluster-status", "hub", "Cluster Status");
		BuildAdminOnly(builder, 45, inner => BuildMenuItem(inner, 0, "/cluster-configuration", "settings_suggest", "Cluster Config"));
		BuildMenuItem(builder, 46, "/sync-history", "history", "Sync History");
		BuildMenuItem(builder, 47, "/logs", "article", "Logs");
		BuildMenuItem(builder, 48, "/audit-logs", "policy", "Audit Logs");
		builder.CloseElement();

		// Administration
		BuildAdminOnly(builder, 50, inner =>
		{
			inner.OpenElement(0, "div");
			inner.AddAttribute(1, "class", "sg-more-menu-section");
			inner.AddMarkupContent(2, "<div class=\"sg-more-menu-section-title\">Administration</div>");
			BuildMenuItem(inner, 3, "/users", "people", "Users");
			inner.CloseElement();
		});

		// Account
		builder.OpenElement(60, "div");
		builder.AddAttribute(61, "class", "sg-more-menu-section");
		builder.AddMarkupContent(62, "<div class=\"sg-more-menu-section-title\">Account</div>");
		BuildMenuItem(builder, 63, "/profile", "account_circle", "My Profile");
		BuildMenuItem(builder, 64, "/logout", "logout", "Logout");
		builder.CloseElement();
	}

	private void BuildAnonymousMenu(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "sg-more-menu-section");
		BuildMenuItem(builder, 2, "/login", "login", "Login");
		builder.CloseElement();
	}

	/// <summary>
	/// Renders Custom Pages as a NavLink inside a nav-item div, using different classes and a
	/// relative href rather than the sg-more-menu-item anchor the other entries use.
	/// </summary>
	private static void BuildCustomPagesLink(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "nav-item px-3");
		builder.OpenComponent<NavLink>(2);
		builder.AddComponentParameter(3, "class", "nav-link");
		builder.AddComponentParameter(4, "href", "settings/custom-pages");
		builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
			content.AddMarkupContent(0, "<span class=\"bi bi-file-earmark-text\" aria-hidden=\"true\"></span> Custom Pages")));
		builder.CloseComponent();
		builder.CloseElement();
	}

	private static void BuildAdminOnly(RenderTreeBuilder builder, int sequence, RenderFragment content)
	{
		// The region gives the wrapped content its own sequence numbering, so callers pass one
		// sequence number and the content can start from 0.
		builder.OpenRegion(sequence);
		builder.OpenComponent<AuthorizeView>(0);
		builder.AddComponentParameter(1, "Roles", "admin");
		// Only Authorized is supplied, so users outside the admin role see nothing here.
		builder.AddComponentParameter(2, "Authorized", (RenderFragment<AuthenticationState>)(state => content));
		builder.CloseComponent();
		builder.CloseRegion();
	}

	private void BuildMenuItem(RenderTreeBuilder builder, int sequence, string href, string icon, string text)
	{
		// Like BuildAdminOnly, this takes one sequence number from the caller and numbers its own
		// frames inside a region.
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "a");
		builder.AddAttribute(1, "href", href);
		builder.AddAttribute(2, "class", "sg-more-menu-item");
		// Clicking any item closes the menu through Close while the browser follows the link.
		builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
		builder.OpenComponent<RadzenIcon>(4);
		builder.AddComponentParameter(5, "Icon", icon);
		builder.CloseComponent();
		builder.AddContent(6, text);
		builder.CloseElement();
		builder.CloseRegion();
	}

	private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
	{
		/// <summary>
		/// Returning InteractiveServer makes the component run interactively over a server
		/// connection, which the click callbacks need in order to fire.
		/// </summary>
		public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
	}
}
