namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Represents the current status and health of the HAProxy process.
/// </summary>
public record HaProxyStatusDto(
    bool IsRunning,
    string? Version,
    TimeSpan? Uptime,
    int? ProcessId,
    int ActiveConnections,
    string? ErrorMessage,
    bool? LastConfigTestSuccess,
    string? LastConfigTestError,
    bool IsInstalled,
    bool IsEnabled)
{
    /// <summary>
    /// Gets whether HAProxy process is currently running.
    /// </summary>
    public bool IsRunning { get; init; } = IsRunning;

    /// <summary>
    /// Gets the HAProxy version string (e.g., "2.8.5").
    /// </summary>
    public string? Version { get; init; } = Version;

    /// <summary>
    /// Gets how long HAProxy has been running, or null if not running.
    /// </summary>
    public TimeSpan? Uptime { get; init; } = Uptime;

    /// <summary>
    /// Gets HAProxy process ID (PID), or null if not running.
    /// </summary>
    public int? ProcessId { get; init; } = ProcessId;

    /// <summary>
    /// Gets current active TCP connections across all frontends.
    /// </summary>
    public int ActiveConnections { get; init; } = ActiveConnections;

    /// <summary>
    /// Gets error message if HAProxy failed to start or crashed.
    /// </summary>
    public string? ErrorMessage { get; init; } = ErrorMessage;

    /// <summary>
    /// Gets whether the last config test passed (<c>haproxy -c</c> exit code 0).
    /// <see langword="null"/> when no config test has been run since startup.
    /// </summary>
    public bool? LastConfigTestSuccess { get; init; } = LastConfigTestSuccess;

    /// <summary>
    /// Gets raw stderr output from the last <c>haproxy -c</c> validation run.
    /// <see langword="null"/> when the last test passed or no test has been run.
    /// </summary>
    public string? LastConfigTestError { get; init; } = LastConfigTestError;

    /// <summary>
    /// Gets whether HAProxy binary is installed and available on this system.
    /// </summary>
    public bool IsInstalled { get; init; } = IsInstalled;

    /// <summary>
    /// Gets whether EnableHaProxy setting is enabled.
    /// </summary>
    public bool IsEnabled { get; init; } = IsEnabled;
}
