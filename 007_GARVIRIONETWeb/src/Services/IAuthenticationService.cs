/*
 * Declares sign-in, sign-out, and reading and storing the session token string.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public interface IAuthenticationService
{
    Task<LoginResponseDto> LoginAsync(string email, string password);
    Task LogoutAsync();
    Task<string?> GetTokenAsync();
    Task SaveTokenAsync(string token);
}
