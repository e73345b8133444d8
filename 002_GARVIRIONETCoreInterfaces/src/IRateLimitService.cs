using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

public interface IRateLimitService
{
    Task<RateLimitSettings> GetSettingsAsync();
    Task<RateLimitSettings> UpdateSettingsAsync(RateLimitSettings settings);
    /// <summary>
    /// domain may be null; the tuple holds the rate, window and whitelist that apply to it.
    /// </summary>
    Task<(int RequestsPerMinute, int WindowSeconds, string[] WhitelistIps)> GetEffectiveRateLimitAsync(string? domain);
    Task<bool> IsRateLimitingEnabledAsync();
    Task<bool> IsIpWhitelistedAsync(string ipAddress, string? domain = null);
}
