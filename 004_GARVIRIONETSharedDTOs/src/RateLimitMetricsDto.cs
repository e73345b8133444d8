namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Represents a summary of rate limit metrics.
/// </summary>
public class RateLimitMetricsSummaryDto
{
    /// <summary>
    /// Gets or sets the total number of blocked requests.
    /// </summary>
    public int TotalBlocked { get; set; }

    /// <summary>
    /// Gets or sets the total number of allowed requests.
    /// </summary>
    public int TotalAllowed { get; set; }

    /// <summary>
    /// Gets or sets the total number of whitelisted requests.
    /// </summary>
    public int TotalWhitelisted { get; set; }

    /// <summary>
    /// Gets or sets the number of unique IP addresses blocked.
    /// </summary>
    public int UniqueIpsBlocked { get; set; }

    /// <summary>
    /// Gets or sets the start date for the metrics period.
    /// </summary>
    public DateTime From { get; set; }

    /// <summary>
    /// Gets or sets the end date for the metrics period.
    /// </summary>
    public DateTime To { get; set; }
}

/// <summary>
/// Represents an IP address with its block count.
/// </summary>
public class TopBlockedIpDto
{
    /// <summary>
    /// Gets or sets the IP address.
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the number of times this IP was blocked.
    /// </summary>
    public int BlockCount { get; set; }
}

/// <summary>
/// Represents domain-level metrics.
/// </summary>
public class DomainMetricsDto
{
    /// <summary>
    /// Gets or sets the domain name.
    /// </summary>
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the number of blocked requests for this domain.
    /// </summary>
    public int Blocked { get; set; }

    /// <summary>
    /// Gets or sets the number of allowed requests for this domain.
    /// </summary>
    public int Allowed { get; set; }

    /// <summary>
    /// Gets or sets the total number of requests for this domain.
    /// </summary>
    public int Total { get; set; }
}
