/*
 * Serves user account management over HTTP through the injected ApplicationDbContext: listing,
 * reading, creating, updating, password changes and deletion. Each action finds the caller through
 * GetCurrentUserId and decides access by the admin role. It then validates the input, saves, and
 * finally logs and writes an audit entry. Because every mutating action saves before auditing, an
 * audit entry is only written once the change has been stored. Disabling an admin, removing the
 * admin role and deleting an admin each call OtherActiveAdminCountAsync first, and are refused
 * when no other enabled admin exists. Responses are UserDto records in which a null Avatar becomes
 * an empty string.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Api.Extensions;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Shared.DTOs;
using System.Text.Json;

namespace GARVIRIO.NET.Api.Controllers
{
    /// <summary>
    /// The Authorize(Roles = "admin") attributes on some methods add an admin-role requirement on
    /// top of this class-level one. Actions without that attribute make their own decisions through
    /// User.IsInRole("admin") and the caller's id.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize] // All user endpoints require authentication
    public class UsersController : ControllerBase
    {
        /// <summary>
        /// Edits to entities loaded through this context are stored only when SaveChangesAsync
        /// runs, so an action that returns early before that call leaves the database unchanged.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly IAuthService authService;
        private readonly IAuditLogService auditLog;
        private readonly ILogger<UsersController> logger;

        public UsersController(
            ApplicationDbContext context,
            IAuthService authService,
            IAuditLogService auditLog,
            ILogger<UsersController> logger)
        {
            this.context = context;
            this.authService = authService;
            this.auditLog = auditLog;
            this.logger = logger;
        }

        /// <summary>
        /// Get all users (admin only)
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "admin")]
        public async Task<ActionResult<IEnumerable<UserDto>>> GetUsers()
        {
            // Loads every user ordered by email with no paging, then maps the list in memory, so
            // the response grows with the table.
            var users = await context.Users
                .OrderBy(u => u.Email)
                .ToListAsync();

            // Avatar is nullable on the entity and is sent as an empty string instead of null.
            var userDtos = users.Select(u => new UserDto(
                u.Id,
                u.Email,
                u.Name,
                u.IsDisabled,
                u.Roles,
                u.Avatar ?? string.Empty,
                u.CreatedAt,
                u.ModifiedAt
            ));

            return Ok(userDtos);
        }

        /// <summary>
        /// Get user by ID (admin or self)
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<UserDto>> GetUser(int id)
        {
            var currentUserId = GetCurrentUserId();
            var isAdmin = User.IsInRole("admin");

            // Users can only view their own profile unless they're admin
            if (!isAdmin && currentUserId != id)
            {
                // The access check runs before the lookup, so a non-admin asking for another id
                // gets 403 whether or not that id exists.
                return Forbid();
            }

            var user = await context.Users.FindAsync(id);
            if (user == null)
            {
                return NotFound(new { message = "User not found" });
            }

            var userDto = new UserDto(
                user.Id,
                user.Email,
                user.Name,
                user.IsDisabled,
                user.Roles,
                user.Avatar ?? string.Empty,
                user.CreatedAt,
                user.ModifiedAt
            );

            return Ok(userDto);
        }

        /// <summary>
        /// Create a new user (admin only)
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "admin")]
        public async Task<ActionResult<UserDto>> CreateUser(CreateUserDto createUserDto)
        {
            // Check if email already exists
            var emailExists = await context.Users
                .AnyAsync(u => u.Email == createUserDto.Email);

            // The duplicate-email check runs before the password and role checks, so a request
            // that fails several of them reports the duplicate.
            if (emailExists)
            {
                return BadRequest(new { message = "A user with this email already exists" });
            }

            // Validate password
            if (string.IsNullOrWhiteSpace(createUserDto.Password) || createUserDto.Password.Length < 8)
            {
                return BadRequest(new { message = "Password must be at least 8 characters long" });
            }

            // Validate roles
            var validRoles = new[] { "admin", "user", "viewer" };
            // Each role must be one of the three listed. An empty role list passes this check and
            // creates a user with no roles.
            if (createUserDto.Roles.Any(r => !validRoles.Contains(r)))
            {
                return BadRequest(new { message = "Invalid role specified. Valid roles are: admin, user, viewer" });
            }

            // Create new user
            var user = new User
            {
                Email = createUserDto.Email,
                Name = createUserDto.Name,
                PasswordHash = authService.HashPassword(createUserDto.Password),
                Roles = createUserDto.Roles,
                IsDisabled = false
            };

            // EF Core fills in user.Id during SaveChangesAsync, and the audit entry and Location
            // header below both depend on that key.
            context.Users.Add(user);
            await context.SaveChangesAsync();

            logger.LogInformation(
                "User {Email} created by admin {AdminEmail}",
                user.Email,
                User.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value
            );

            // Audit
            await auditLog.LogEntityActionAsync(
                "UserCreated",
                "User",
                user.Id,
                user.Email,
                "Created",
                GetCurrentUserId(),
                JsonSerializer.Serialize(new { user.Email, user.Name, user.Roles }),
                null,
                this.GetClientIpAddress());

            var userDto = new UserDto(
                user.Id,
                user.Email,
                user.Name,
                user.IsDisabled,
                user.Roles,
                user.Avatar ?? string.Empty,
                user.CreatedAt,
                user.ModifiedAt
            );

            // Returns 201 with a Location header built from the GetUser route and the new id, for
            // example api/users/12.
            return CreatedAtAction(nameof(GetUser), new { id = user.Id }, userDto);
        }

        /// <summary>
        /// Update user (admin can update all fields, users can update their own name only)
        /// </summary>
        [HttpPut("{id}")]
        public async Task<ActionResult<UserDto>> UpdateUser(int id, UpdateUserDto updateUserDto)
        {
            var currentUserId = GetCurrentUserId();
            var isAdmin = User.IsInRole("admin");

            var user = await context.Users.FindAsync(id);
            if (user == null)
            {
                return NotFound(new { message = "User not found" });
            }

            // The snapshot is taken before any field changes, so the audit entry can record both
            // the earlier and the updated name, status and roles.
            var previousState = JsonSerializer.Serialize(new { user.Name, user.IsDisabled, user.Roles });

            // Non-admin users can only update their own name
            if (!isAdmin)
            {
                if (currentUserId != id)
                {
                    return Forbid();
                }

                // Users can only update their name, not disable status, roles, or password
                if (updateUserDto.Name != null)
                {
                    user.Name = updateUserDto.Name;
                }

                // Restricted fields sent by a non-admin are ignored, not rejected. The request
                // still succeeds and saves any name change, and only a warning is logged.
                if (updateUserDto.IsDisabled.HasValue || updateUserDto.Roles != null || updateUserDto.Password != null)
                {
                    logger.LogWarning("User {UserId} attempted to modify restricted fields", currentUserId);
                }
            }
            else
            {
                // Admin can update everything
                if (updateUserDto.Name != null)
                {
                    user.Name = updateUserDto.Name;
                }

                if (updateUserDto.IsDisabled.HasValue)
                {
                    // Disabling: refuse if this is the last active admin
                    if (updateUserDto.IsDisabled.Value && user.Roles.Contains("admin"))
                    {
                        // Example: admins 5 and 7 exist and 7 is already disabled. Disabling 5
                        // finds no other enabled admin, the count is 0, and the request is
                        // refused.
                        var otherActiveAdmins = await OtherActiveAdminCountAsync(id);
                        if (otherActiveAdmins == 0)
                        {
                            return BadRequest(new { message = "Cannot disable the last active admin user" });
                        }
                    }
                    // IsDisabled is set on the tracked entity before the role and password checks
                    // run. If one of those checks returns BadRequest, this change is never saved
                    // because SaveChangesAsync is not reached.
                    user.IsDisabled = updateUserDto.IsDisabled.Value;
                }

                if (updateUserDto.Roles != null)
                {
                    // Validate roles
                    var validRoles = new[] { "admin", "user", "viewer" };
                    if (updateUserDto.Roles.Any(r => !validRoles.Contains(r)))
                    {
                        return BadRequest(new { message = "Invalid role specified. Valid roles are: admin, user, viewer" });
                    }

                    // Removing admin role: refuse if this is the last active admin
                    if (user.Roles.Contains("admin") && !updateUserDto.Roles.Contains("admin"))
                    {
                        // The count runs only when the user currently holds admin and the new list
                        // lacks it. Keeping or adding admin skips the query.
                        var otherActiveAdmins = await OtherActiveAdminCountAsync(id);
                        if (otherActiveAdmins == 0)
                        {
                            return BadRequest(new { message = "Cannot remove admin role from the last active admin user" });
                        }
                    }

                    // The supplied list replaces the existing roles entirely. Sending ["user"] for
                    // an admin removes admin, which is why the last-admin check runs first.
                    user.Roles = updateUserDto.Roles;
                }

                if (updateUserDto.Password != null)
                {
                    // A null password leaves the hash unchanged. A supplied password shorter than
                    // 8 characters rejects the whole update, including the edits above.
                    if (updateUserDto.Password.Length < 8)
                    {
                        return BadRequest(new { message = "Password must be at least 8 characters long" });
                    }
                    user.PasswordHash = authService.HashPassword(updateUserDto.Password);
                }
            }

            // ModifiedAt is stamped on every successful call, even when a non-admin request
            // changed nothing.
            user.ModifiedAt = DateTime.UtcNow;
            await context.SaveChangesAsync();

            // The audit call below passes the state after the change, followed by the
            // previousState snapshot.
            logger.LogInformation(
                "User {UserId} updated by {UpdaterEmail}",
                user.Id,
                User.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value
            );

            // Audit
            await auditLog.LogEntityActionAsync(
                "UserUpdated",
                "User",
                user.Id,
                user.Email,
                "Updated",
                GetCurrentUserId(),
                JsonSerializer.Serialize(new { user.Name, user.IsDisabled, user.Roles }),
                previousState,
                this.GetClientIpAddress());

            var userDto = new UserDto(
                user.Id,
                user.Email,
                user.Name,
                user.IsDisabled,
                user.Roles,
                user.Avatar ?? string.Empty,
                user.CreatedAt,
                user.ModifiedAt
            );

            return Ok(userDto);
        }

        /// <summary>
        /// Change password (users can change their own password)
        /// </summary>
        [HttpPost("change-password")]
        public async Task<IActionResult> ChangePassword(ChangePasswordDto changePasswordDto)
        {
            // This action always works on the caller's own account, taken from the claim rather
            // than the route. A missing claim yields 0, which finds no user unless one has Id 0.
            var userId = GetCurrentUserId();
            var user = await context.Users.FindAsync(userId);

            if (user == null)
            {
                return NotFound(new { message = "User not found" });
            }

            // Verify current password
            var isValidPassword = await authService.ValidatePasswordAsync(changePasswordDto.CurrentPassword, user.PasswordHash);
            // The current password is verified before the new one is validated, so a wrong current
            // password is reported even when the new one is also too short.
            if (!isValidPassword)
            {
                return BadRequest(new { message = "Current password is incorrect" });
            }

            // Validate new password
            if (string.IsNullOrWhiteSpace(changePasswordDto.NewPassword) || changePasswordDto.NewPassword.Length < 8)
            {
                return BadRequest(new { message = "New password must be at least 8 characters long" });
            }

            // Update password
            user.PasswordHash = authService.HashPassword(changePasswordDto.NewPassword);
            user.ModifiedAt = DateTime.UtcNow;
            await context.SaveChangesAsync();

            logger.LogInformation("User {UserId} changed their password", user.Id);

            // Audit (no password value)
            await auditLog.LogEntityActionAsync(
                "PasswordChanged",
                "User",
                user.Id,
                user.Email,
                "PasswordChanged",
                GetCurrentUserId(),
                null,
                null,
                this.GetClientIpAddress());

            return Ok(new { message = "Password changed successfully" });
        }

        /// <summary>
        /// Reset user password (admin only)
        /// </summary>
        [HttpPost("{id}/reset-password")]
        [Authorize(Roles = "admin")]
        public async Task<IActionResult> AdminResetPassword(int id, AdminChangePasswordDto changePasswordDto)
        {
            // Unlike ChangePassword, no current password is needed here; the admin role on the
            // action is the only gate.
            var user = await context.Users.FindAsync(id);
            if (user == null)
            {
                return NotFound(new { message = "User not found" });
            }

            // Validate new password
            if (string.IsNullOrWhiteSpace(changePasswordDto.NewPassword) || changePasswordDto.NewPassword.Length < 8)
            {
                return BadRequest(new { message = "Password must be at least 8 characters long" });
            }

            // Update password
            user.PasswordHash = authService.HashPassword(changePasswordDto.NewPassword);
            user.ModifiedAt = DateTime.UtcNow;
            await context.SaveChangesAsync();

            logger.LogWarning(
                "Admin {AdminEmail} reset password for user {UserId}",
                User.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value,
                user.Id
            );

            // Audit (no password value)
            await auditLog.LogEntityActionAsync(
                "PasswordResetByAdmin",
                "User",
                user.Id,
                user.Email,
                "PasswordResetByAdmin",
                GetCurrentUserId(),
                JsonSerializer.Serialize(new { targetEmail = user.Email, byAdmin = this.GetCurrentUserEmail() }),
                null,
                this.GetClientIpAddress());

            return Ok(new { message = "Password reset successfully" });
        }

        /// <summary>
        /// Delete user (admin only)
        /// </summary>
        [HttpDelete("{id}")]
        [Authorize(Roles = "admin")]
        public async Task<IActionResult> DeleteUser(int id)
        {
            var user = await context.Users.FindAsync(id);
            if (user == null)
            {
                return NotFound(new { message = "User not found" });
            }

            // Prevent admin from deleting themselves
            var currentUserId = GetCurrentUserId();
            // Self-deletion is refused before the last-admin check, so an admin who targets their
            // own id always gets this message.
            if (currentUserId == id)
            {
                return BadRequest(new { message = "Cannot delete your own account" });
            }

            // Prevent deleting the last active admin
            if (user.Roles.Contains("admin"))
            {
                // Example: the target is the only enabled admin, and the other users either lack
                // admin or are disabled. The count is 0 and the delete is refused.
                var otherActiveAdmins = await OtherActiveAdminCountAsync(id);
                if (otherActiveAdmins == 0)
                {
                    return BadRequest(new { message = "Cannot delete the last active admin user" });
                }
            }

            // The email is copied before Remove for the audit call. The removed user object is
            // still read afterward for the log and for the former-state snapshot.
            var userEmail = user.Email;
            context.Users.Remove(user);
            await context.SaveChangesAsync();

            // The audit call below passes null where UpdateUser passes the new state, and passes
            // the removed user's fields where UpdateUser passes previousState.
            logger.LogWarning(
                "User {UserId} ({Email}) deleted by admin {AdminEmail}",
                user.Id,
                user.Email,
                User.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value
            );

            // Audit
            await auditLog.LogEntityActionAsync(
                "UserDeleted",
                "User",
                id,
                userEmail,
                "Deleted",
                GetCurrentUserId(),
                null,
                JsonSerializer.Serialize(new { user.Email, user.Name, user.Roles }),
                this.GetClientIpAddress());

            return Ok(new { message = "User deleted successfully" });
        }

        /// <summary>
        /// Get current authenticated user info
        /// </summary>
        [HttpGet("me")]
        public async Task<ActionResult<UserDto>> GetCurrentUser()
        {
            // ASP.NET Core routing prefers the literal "me" segment over the {id} parameter, so
            // GET api/users/me reaches this action rather than GetUser.
            var userId = GetCurrentUserId();
            var user = await context.Users.FindAsync(userId);

            if (user == null)
            {
                return NotFound(new { message = "User not found" });
            }

            var userDto = new UserDto(
                user.Id,
                user.Email,
                user.Name,
                user.IsDisabled,
                user.Roles,
                user.Avatar ?? string.Empty,
                user.CreatedAt,
                user.ModifiedAt
            );

            return Ok(userDto);
        }

        /// <summary>
        /// Returns 0 when the NameIdentifier claim is absent. int.Parse throws FormatException if
        /// the claim value is not an integer.
        /// </summary>
        private int GetCurrentUserId()
        {
            var userIdClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier);
            return userIdClaim != null ? int.Parse(userIdClaim.Value) : 0;
        }

        private async Task<int> OtherActiveAdminCountAsync(int id)
        {
            // Fetches the enabled users other than id, then counts in memory those whose Roles
            // contains "admin". Example: with enabled admins 5 and 7, id 5 gives 1; if 7 is
            // disabled, id 5 gives 0.
            var otherEnabledUsers = await context.Users
                .Where(u => !u.IsDisabled && u.Id != id)
                .ToListAsync();
            return otherEnabledUsers.Count(u => u.Roles.Contains("admin"));
        }
    }
}
