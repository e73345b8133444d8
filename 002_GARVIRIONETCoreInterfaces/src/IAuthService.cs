/*
 * Contract for password login, password hashing and checking, and issuing a JWT for a user.
 */
using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

public interface IAuthService
{
    /// <summary>
    /// The user may be null, so read success first.
    /// </summary>
    Task<(bool success, User? user)> AuthenticateAsync(string email, string password);
    Task<string> GenerateJwtTokenAsync(User user);
    Task<bool> ValidatePasswordAsync(string password, string passwordHash);
    string HashPassword(string password);
}
