/*
 * Carry password-change request bodies; only the self-service record requires the current
 * password.
 */
namespace GARVIRIO.NET.Shared.DTOs;

public record ChangePasswordDto(string CurrentPassword, string NewPassword);
public record AdminChangePasswordDto(string NewPassword);
