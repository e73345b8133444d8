using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;

namespace GARVIRIO.NET.Api.Extensions;

/// <summary>
/// Extension methods for controllers.
/// </summary>
public static class ControllerExtensions
{
    /// <summary>
    /// Gets the current user's ID from the nameidentifier claim.
    /// </summary>
    /// <returns>User ID if found, null otherwise</returns>
    public static int? GetCurrentUserId(this ControllerBase controller)
    {
        var claim = controller.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        // TryParse returns false for a null claim, so a missing claim and a non-numeric value both
        // give null.
        if (!int.TryParse(claim, out var userId))
            return null;

        return userId;
    }

    /// <summary>
    /// Gets IP address from the connection
    /// </summary>
    public static string? GetClientIpAddress(this ControllerBase controller)
    {
        // This is the address of the direct connection. Behind a reverse proxy it is the proxy's
        // address unless forwarded-header handling has rewritten it. It is null when no remote
        // address is known.
        return controller.HttpContext.Connection.RemoteIpAddress?.ToString();
    }

    /// <summary>
    /// Gets email from JWT claims.
    /// Uses ClaimTypes.Email which maps to "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress".
    /// </summary>
    public static string? GetCurrentUserEmail(this ControllerBase controller)
    {
        // Null when the principal carries no email claim.
        return controller.User.FindFirst(ClaimTypes.Email)?.Value;
    }
}
