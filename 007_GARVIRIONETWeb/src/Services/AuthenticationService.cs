using Microsoft.AspNetCore.Components.Authorization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

/// <summary>
/// Keeps the provider's token and this HttpClient's default header in step on login, logout and
/// save.
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    private readonly HttpClient httpClient;
    private readonly CustomAuthenticationStateProvider authStateProvider;

    public AuthenticationService(HttpClient httpClient, AuthenticationStateProvider authStateProvider)
    {
        this.httpClient = httpClient;
        // This cast throws InvalidCastException unless the registered provider is a
        // CustomAuthenticationStateProvider.
        this.authStateProvider = (CustomAuthenticationStateProvider)authStateProvider;
    }

    public async Task<LoginResponseDto?> LoginAsync(string email, string password)
    {
        var loginDto = new LoginDto(email, password);
        var response = await httpClient.PostAsJsonAsync("/api/auth/login", loginDto);

        // Note: We don't handle HTTP errors here because this is a login endpoint
        // where 401 is expected for invalid credentials

        if (!response.IsSuccessStatusCode)
        {
            // Every non-success status gives null, not only 401, and the body is left unread.
            return null;
        }

        var result = await response.Content.ReadFromJsonAsync<LoginResponseDto>();

        // A JSON null body leaves both the auth state and the header untouched.
        if (result != null)
        {
            // Notify the authentication state provider about the new token
            await authStateProvider.NotifyUserAuthentication(result.Token);

            // Set the authorization header for future requests
            httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", result.Token);
        }

        return result;
    }

    public async Task LogoutAsync()
    {
        // Notify the authentication state provider
        await authStateProvider.NotifyUserLogout();

        // Clear the authorization header
        httpClient.DefaultRequestHeaders.Authorization = null;
    }

    public async Task<string?> GetTokenAsync()
    {
        return await authStateProvider.GetTokenAsync();
    }

    /// <summary>
    /// Repeats the two steps of a successful login for a token obtained some other way.
    /// </summary>
    public async Task SaveTokenAsync(string token)
    {
        await authStateProvider.NotifyUserAuthentication(token);
        httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
    }
}
