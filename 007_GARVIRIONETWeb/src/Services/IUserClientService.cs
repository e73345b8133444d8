/*
 * Declares asynchronous user operations: listing, lookup by ID or of the current user, create,
 * update, delete, a password change taking no ID, and an admin password reset by ID.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public interface IUserClientService
{
    Task<IEnumerable<UserDto>> GetAllAsync();
    Task<UserDto?> GetByIdAsync(int id);
    Task<UserDto?> GetCurrentUserAsync();
    Task<UserDto?> CreateAsync(CreateUserDto dto);
    Task<bool> UpdateAsync(int id, UpdateUserDto dto);
    Task<bool> DeleteAsync(int id);
    Task<bool> ChangePasswordAsync(ChangePasswordDto dto);
    Task<bool> AdminResetPasswordAsync(int id, AdminChangePasswordDto dto);
}
