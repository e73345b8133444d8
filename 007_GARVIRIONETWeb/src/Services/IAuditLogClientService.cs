using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public interface IAuditLogClientService
{
    /// <summary>
    /// Each null filter is left out, and limit caps the result at 100 by default. Entries come back
    /// untyped.
    /// </summary>
    Task<List<object>?> GetAuditLogsAsync(
        string? eventType = null,
        int? userId = null,
        string? entityType = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        int limit = 100);
    Task<List<string>?> GetEventTypesAsync();

    /// <summary>
    /// Deletes the audit entries older than retentionDays (POST /api/auditlogs/cleanup) and answers
    /// the API's message. A failed status throws.
    /// </summary>
    Task<string> CleanupOldLogsAsync(int retentionDays);
}
