using GARVIRIO.NET.Shared.DTOs;
using System.Net.Http.Json;

namespace GARVIRIO.NET.Web.Services;

/// <summary>
/// DNS test result
/// </summary>
public record DnsTestResult(
    bool Success,
    string? ErrorMessage,
    string? ErrorCode);

/// <summary>
/// DNS sync result
/// </summary>
public record DnsSyncResult(
    bool Success,
    string Message,
    int RecordsCreated,
    int RecordsUpdated,
    int RecordsDeleted,
    int RecordsFailed,
    List<string> Warnings,
    List<string> Errors);
