/*
 * Wraps the backend's user endpoints in the injected HttpClient, with one HTTP call per method.
 * Every method catches all exceptions, logs them with the user id where there is one, and returns
 * an empty array, null or false. Callers therefore get a fallback value instead of an exception.
 * Create logs a warning with the status code on a non-success status. Update, delete and the
 * password calls only answer whether the status was a success and log nothing for a rejected
 * request.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public class UserClientService : IUserClientService
{
    private readonly HttpClient http;
    private readonly ILogger<UserClientService> logger;

    public UserClientService(HttpClient http, ILogger<UserClientService> logger)
    {
        this.http = http;
        this.logger = logger;
    }

    public async Task<IEnumerable<UserDto>> GetAllAsync()
    {
        try
        {
            var result = await http.GetFromJsonAsync<IEnumerable<UserDto>>("/api/users");
            // A JSON null body becomes an empty array, so the list result is never null.
            return result ?? Array.Empty<UserDto>();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get users");
            return Array.Empty<UserDto>();
        }
    }

    public async Task<UserDto?> GetByIdAsync(int id)
    {
        try
        {
            // GetFromJsonAsync throws on a non-success status, so a missing user, for example a
            // 404, is logged as an error and returns null.
            return await http.GetFromJsonAsync<UserDto>($"/api/users/{id}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get user {Id}", id);
            return null;
        }
    }

    public async Task<UserDto?> GetCurrentUserAsync()
    {
        try
        {
            return await http.GetFromJsonAsync<UserDto>("/api/users/me");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get current user");
            return null;
        }
    }

    public async Task<UserDto?> CreateAsync(CreateUserDto dto)
    {
        try
        {
            var response = await http.PostAsJsonAsync("/api/users", dto);

            // Only a success response is read as the created user. Any other status logs its code
            // and yields null.
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<UserDto>();
            }

            logger.LogWarning("Failed to create user. Status: {StatusCode}", response.StatusCode);
            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error creating user");
            return null;
        }
    }

    public async Task<bool> UpdateAsync(int id, UpdateUserDto dto)
    {
        try
        {
            var response = await http.PutAsJsonAsync($"/api/users/{id}", dto);
            // A rejected update returns false without a log entry. Only exceptions are logged.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating user {Id}", id);
            return false;
        }
    }

    public async Task<bool> DeleteAsync(int id)
    {
        try
        {
            var response = await http.DeleteAsync($"/api/users/{id}");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error deleting user {Id}", id);
            return false;
        }
    }

    public async Task<bool> ChangePasswordAsync(ChangePasswordDto dto)
    {
        try
        {
            var response = await http.PostAsJsonAsync("/api/users/change-password", dto);
            // Changes the caller's own password, so no user id appears in the path.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error changing password");
            return false;
        }
    }

    public async Task<bool> AdminResetPasswordAsync(int id, AdminChangePasswordDto dto)
    {
        try
        {
            // Admin reset targets the user by id in the path and sends the new password DTO as
            // JSON.
            var response = await http.PostAsJsonAsync($"/api/users/{id}/reset-password", dto);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error resetting password for user {Id}", id);
            return false;
        }
    }
}
