namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// What ITorBondService found of the TorBond installation.
/// </summary>
public class TorBondDiagnostics
{
    /// <summary>
    /// Of the fields below, only the two lists have non-null defaults; callers can enumerate them
    /// even when nothing was found.
    /// </summary>
    public bool Enabled { get; set; }
    public string DataDirectory { get; set; } = string.Empty;
    public string ConfigDirectory { get; set; } = string.Empty;
    public int StartingSocksPort { get; set; }
    public int CircuitCount { get; set; }
    public bool DataDirectoryExists { get; set; }
    public bool ConfigDirectoryExists { get; set; }
    public List<string> CircuitDirectoriesFound { get; set; } = new();
    public List<string> HiddenServicesFound { get; set; } = new();
    public bool IsRunning { get; set; }
}

/// <summary>
/// Rate limiting totals over a time range.
/// </summary>
public class RateLimitMetricsSummary
{
    public int TotalBlocked { get; set; }
    public int TotalAllowed { get; set; }
    public int TotalWhitelisted { get; set; }
    /// <summary>
    /// A count of IPs, separate from TotalBlocked, which counts blocked requests.
    /// </summary>
    public int UniqueIpsBlocked { get; set; }
    /// <summary>
    /// From and To bound the range that every total above was counted over.
    /// </summary>
    public DateTime From { get; set; }
    public DateTime To { get; set; }
}
