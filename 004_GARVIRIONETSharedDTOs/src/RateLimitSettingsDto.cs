namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Represents rate limiting settings.
/// </summary>
public class RateLimitSettingsDto
{
    /// <summary>
    /// Gets or sets the settings ID.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets whether rate limiting is enabled.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Gets or sets the rate limit exceeded message.
    /// </summary>
    public string? RateLimitExceededMessage { get; set; }

    /// <summary>
    /// Gets or sets the default requests per minute.
    /// </summary>
    public int DefaultRequestsPerMinute { get; set; } = 100;

    /// <summary>
    /// Gets or sets the default window size in seconds.
    /// </summary>
    public int DefaultWindowSizeSeconds { get; set; } = 60;

    /// <summary>
    /// Gets or sets the rate limit policy type.
    /// </summary>
    public RateLimitPolicyTypeDto PolicyType { get; set; }

    /// <summary>
    /// Gets or sets whitelisted IP addresses (comma-separated).
    /// </summary>
    public string? WhitelistIps { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the date and time when the settings were created.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets the date and time when the settings were last modified.
    /// </summary>
    public DateTime? ModifiedAt { get; set; }
}
