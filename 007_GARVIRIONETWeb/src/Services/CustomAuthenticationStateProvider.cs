/*
 * Bridges a JWT sign-in into the Blazor Server authentication state by turning the token's claims
 * into a cookie-backed principal. NotifyUserAuthentication signs the cookie in, storing the raw
 * token as an extra claim, and then tells connected components about the new principal.
 * GetTokenAsync later reads that claim back from the current request's user. NotifyUserLogout
 * clears the cookie and announces an anonymous principal. The base class revalidates every 30
 * minutes, and the validation here always passes.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Text.Json;

namespace GARVIRIO.NET.Web.Services;

public class CustomAuthenticationStateProvider : RevalidatingServerAuthenticationStateProvider
{
    private readonly IHttpContextAccessor httpContextAccessor;
    /// <summary>
    /// Built with no authentication type, so IsAuthenticated is false; logout announces this
    /// principal.
    /// </summary>
    private readonly ClaimsPrincipal anonymous = new ClaimsPrincipal(new ClaimsIdentity());

    public CustomAuthenticationStateProvider(
        ILoggerFactory loggerFactory,
        IHttpContextAccessor httpContextAccessor) : base(loggerFactory)
    {
        this.httpContextAccessor = httpContextAccessor;
    }

    protected override TimeSpan RevalidationInterval => TimeSpan.FromMinutes(30);

    protected override Task<bool> ValidateAuthenticationStateAsync(
        AuthenticationState authenticationState, 
        CancellationToken cancellationToken)
    {
        // Always true, so the periodic check never replaces the current principal with an
        // anonymous one.
        return Task.FromResult(true);
    }

    public async Task NotifyUserAuthentication(string token)
    {
        var httpContext = httpContextAccessor.HttpContext;
        if (httpContext == null)
        {
            // Without a request context no cookie can be written, so the method returns without
            // signing in or notifying.
            return;
        }

        var claims = ParseClaimsFromJwt(token).ToList();
        // Keeps the raw token inside the cookie principal so GetTokenAsync can return it on later
        // requests.
        claims.Add(new Claim("jwt_token", token));

        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
        var principal = new ClaimsPrincipal(identity);

        // Sign in with cookies so authentication persists
        await httpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            principal,
            new AuthenticationProperties
            {
                IsPersistent = true,
                ExpiresUtc = DateTimeOffset.UtcNow.AddHours(2)
            });

        // Tells the circuit's components about the new principal now, without waiting for the next
        // request to read the cookie.
        var authState = Task.FromResult(new AuthenticationState(principal));
        NotifyAuthenticationStateChanged(authState);
    }

    public async Task NotifyUserLogout()
    {
        var httpContext = httpContextAccessor.HttpContext;
        if (httpContext != null)
        {
            await httpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        }
        
        var authState = Task.FromResult(new AuthenticationState(anonymous));
        NotifyAuthenticationStateChanged(authState);
    }

    public Task<string?> GetTokenAsync()
    {
        var httpContext = httpContextAccessor.HttpContext;
        // A user without an identity, or one that is not authenticated, counts as signed out and
        // gets null.
        if (httpContext?.User?.Identity?.IsAuthenticated != true)
        {
            return Task.FromResult<string?>(null);
        }

        // Null when the principal has no jwt_token claim, for example when it was not signed in
        // through NotifyUserAuthentication.
        var jwt = httpContext.User.FindFirst("jwt_token")?.Value;
        return Task.FromResult(jwt);
    }

    private static IEnumerable<Claim> ParseClaimsFromJwt(string jwt)
    {
        var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
        // ReadJwtToken only parses the header and payload into claims and throws if the string is
        // not a well-formed JWT.
        var token = handler.ReadJwtToken(jwt);
        return token.Claims;
    }
}
