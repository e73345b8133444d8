using System.Text.Json.Serialization;
using GARVIRIO.NET.Shared.Caddy;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Shared.Models;



[JsonSerializable(typeof(CaddyApp))]
[JsonSerializable(typeof(CaddyConfig))]
[JsonSerializable(typeof(RateLimitPolicyDto))]
[JsonSerializable(typeof(UpdateUserDto))]
[JsonSerializable(typeof(LoginDto))]
[JsonSerializable(typeof(LoginResponseDto))]
[JsonSerializable(typeof(ChangePasswordDto))]
[JsonSerializable(typeof(AdminChangePasswordDto))]
[JsonSerializable(typeof(UserDto))]
public partial class SharedJsonContext : JsonSerializerContext;
