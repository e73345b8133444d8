/*
 * Logs the user out as soon as the /logout page initializes, then sends the browser to /login. The
 * nested attribute applies interactive server rendering to this component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using GARVIRIO.NET.Web.Services;

namespace GARVIRIO.NET.Web.Components.Pages
{
    [Microsoft.AspNetCore.Components.Route("/logout")]
    [InteractiveServerRenderMode]
    public class Logout : ComponentBase
    {
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private IAuthenticationService AuthService { get; set; } = default!;

        protected override async Task OnInitializedAsync()
        {
            await AuthService.LogoutAsync();
            // With forceLoad the browser loads /login as a full page request instead of
            // client-side navigation.
            Navigation.NavigateTo("/login", forceLoad: true);
        }

        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
