/*
 * Serves login, registration and user lookup over HTTP under api/[controller]. Login hands the
 * credential check and token creation to the auth service, writes an audit entry for each failure
 * or success along with the caller's IP address, and then returns the token with a user DTO.
 * Registration turns away an email already in use, hashes the password, saves the user and only
 * then writes its audit entry. GetUser needs authorization and returns 404 for an unknown id.
 * Every user sent back passes through MapToUserDto.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Core.Interfaces;
using System.Text.Json;

namespace GARVIRIO.NET.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    private readonly ApplicationDbContext context;
    private readonly IAuthService authService;
    private readonly IAuditLogService auditLog;

    public AuthController(ApplicationDbContext context, IAuthService authService, IAuditLogService auditLog)
    {
        this.context = context;
        this.authService = authService;
        this.auditLog = auditLog;
    }

    [HttpPost("login")]
    public async Task<ActionResult<LoginResponseDto>> Login(LoginDto loginDto)
    {
        // RemoteIpAddress can be null, and then a null ipAddress goes to the audit log unchanged.
        var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString();
        
        var (isValid, user) = await authService.AuthenticateAsync(loginDto.Email, loginDto.Password);

        // Both the flag and the user are checked, so a true flag with a null user still fails. The
        // same message covers a wrong email and a wrong password.
        if (!isValid || user == null)
        {
            await auditLog.LogAuthenticationEventAsync("LoginFailed", null, loginDto.Email, ipAddress, false, "Invalid email or password");
            return Unauthorized(new { error = "Invalid email or password" });
        }

        // The success entry is written before the token is made, so it exists even if token
        // generation throws.
        await auditLog.LogAuthenticationEventAsync("UserLogin", user.Id, user.Email, ipAddress, true);

        var token = await authService.GenerateJwtTokenAsync(user);
        var userDto = MapToUserDto(user);

        return Ok(new LoginResponseDto(token, userDto));
    }

    [HttpPost("register")]
    public async Task<ActionResult<UserDto>> Register(CreateUserDto createUserDto)
    {
        var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString();
        
        // Check if user already exists
        if (await context.Users.AnyAsync(u => u.Email == createUserDto.Email))
        {
            return BadRequest(new { error = "Email already exists" });
        }

        var user = new User
        {
            Email = createUserDto.Email,
            Name = createUserDto.Name,
            PasswordHash = authService.HashPassword(createUserDto.Password),
            // Only the first account chooses its roles: it is the administrator that the start makes.
            Roles = await context.Users.AnyAsync() ? new User().Roles : createUserDto.Roles,
            CreatedAt = DateTime.UtcNow
        };

        context.Users.Add(user);
        // Id is read only after this save, so the audit entry and the Location URL use the key
        // stored with the row.
        await context.SaveChangesAsync();

        await auditLog.LogEntityActionAsync(
            "UserRegistered",
            "User",
            user.Id,
            user.Email,
            "Created",
            changeData: JsonSerializer.Serialize(new { user.Email, user.Name, user.Roles }),
            ipAddress: ipAddress
        );

        // Returns 201 with a Location header that points at GetUser for the new id.
        return CreatedAtAction(nameof(GetUser), new { id = user.Id }, MapToUserDto(user));
    }

    [Authorize]
    [HttpGet("{id}")]
    public async Task<ActionResult<UserDto>> GetUser(int id)
    {
        var user = await context.Users.FindAsync(id);

        if (user == null)
        {
            return NotFound();
        }

        return MapToUserDto(user);
    }

    /// <summary>
    /// A null Avatar becomes an empty string, and every other field is copied as it stands.
    /// </summary>
    private static UserDto MapToUserDto(User user)
    {
        return new UserDto(
            user.Id,
            user.Email,
            user.Name,
            user.IsDisabled,
            user.Roles,
            user.Avatar ?? string.Empty,
            user.CreatedAt,
            user.ModifiedAt);
    }
}
