/*
 * Attaches a bearer token to each outgoing request that passes through this handler. The token is
 * read afresh from the authentication state provider each time, so a login or logout takes effect
 * on the next call.
 */
namespace GARVIRIO.NET.Web.Services;

public class AuthenticationDelegatingHandler : DelegatingHandler
{
    private readonly CustomAuthenticationStateProvider authStateProvider;

    public AuthenticationDelegatingHandler(CustomAuthenticationStateProvider authStateProvider)
    {
        this.authStateProvider = authStateProvider;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await authStateProvider.GetTokenAsync();

        // With no token, the request goes out unchanged.
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        return await base.SendAsync(request, cancellationToken);
    }
}
