/*
 * Checks an email and password against a stored BCrypt hash and issues HMAC-SHA256 signed JWTs for
 * an authenticated user. Unlike the audit service, it uses the injected ApplicationDbContext
 * directly. A caller runs AuthenticateAsync first and passes the returned user to
 * GenerateJwtTokenAsync.
 */
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Authentication service implementation
/// </summary>
public class AuthService : IAuthService
{
    private readonly ApplicationDbContext context;
    private readonly IConfiguration configuration;

    public AuthService(ApplicationDbContext context, IConfiguration configuration)
    {
        this.context = context;
        this.configuration = configuration;
    }

    public async Task<(bool success, User? user)> AuthenticateAsync(string email, string password)
    {
        // Disabled accounts are excluded by the query, so they give the same (false, null) result
        // as an unknown email.
        var user = await this.context.Users.FirstOrDefaultAsync(u => u.Email == email && !u.IsDisabled);
        if (user == null)
        {
            return (false, null);
        }

        var isValid = await this.ValidatePasswordAsync(password, user.PasswordHash);
        // The user is null whenever success is false, so a failed password check returns no
        // entity.
        return (isValid, isValid ? user : null);
    }

    public async Task<string> GenerateJwtTokenAsync(User user)
    {
        // The token carries the user id, email, name and one role claim per entry in Roles; an
        // empty Roles list yields no role claims.
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new Claim(ClaimTypes.Email, user.Email),
            new Claim(ClaimTypes.Name, user.Name),
        };

        // Add user roles
        foreach (var role in user.Roles)
        {
            claims.Add(new Claim(ClaimTypes.Role, role));
        }

        // Issuer and audience fall back to built-in defaults when the configuration entry is
        // missing. The key must be configured.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(this.configuration["Jwt:Key"] ?? throw new InvalidOperationException("Jwt:Key is not configured.")));
        var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        // Tokens expire seven days after they are issued.
        var token = new JwtSecurityToken(
            issuer: this.configuration["Jwt:Issuer"] ?? "GARVIRIO.NET",
            audience: this.configuration["Jwt:Audience"] ?? "GARVIRIO.NET",
            claims: claims,
            expires: DateTime.UtcNow.AddDays(7),
            signingCredentials: creds);

        // No real asynchronous work happens here; the token string is built synchronously and
        // wrapped in a completed task.
        return await Task.FromResult(new JwtSecurityTokenHandler().WriteToken(token));
    }

    public Task<bool> ValidatePasswordAsync(string password, string passwordHash)
    {
        try
        {
            // Any exception from Verify, for example on a malformed stored hash, is turned into
            // false.
            return Task.FromResult(BCrypt.Net.BCrypt.Verify(password, passwordHash));
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    public string HashPassword(string password)
    {
        // BCrypt generates a random salt and embeds it in the returned hash, which is why
        // ValidatePasswordAsync needs only the password and that hash.
        return BCrypt.Net.BCrypt.HashPassword(password);
    }
}
