/*
 * Carry login credentials in, and a token with user details out.
 */
namespace GARVIRIO.NET.Shared.DTOs;

public record LoginDto(string Email, string Password);
public record LoginResponseDto(string Token, UserDto User);
