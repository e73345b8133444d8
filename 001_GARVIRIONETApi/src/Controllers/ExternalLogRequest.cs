/*
 * Carries one externally submitted log entry; SourceHost and Message default to empty strings,
 * while every other field stays null when absent.
 */
namespace GARVIRIO.NET.Api.Controllers;

public class ExternalLogRequest
{
    public string SourceHost { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? SourceIP { get; set; }
    public string? Severity { get; set; }
    public string? Facility { get; set; }
    public DateTime? Timestamp { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}
