/*
 * Fetches audit log rows and the list of event types, and triggers retention cleanup, through the
 * /api/auditlogs endpoints. Filters become query parameters only when they are set. Both reads
 * swallow every exception and return null or an empty list, while cleanup lets HTTP errors
 * propagate. The private records mirror the JSON wrappers the API replies with.
 */
using System.Net.Http.Json;
using System.Web;

namespace GARVIRIO.NET.Web.Services;

public class AuditLogClientService : IAuditLogClientService
{
    private readonly HttpClient httpClient;

    public AuditLogClientService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<List<object>?> GetAuditLogsAsync(
        string? eventType = null,
        int? userId = null,
        string? entityType = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        int limit = 100)
    {
        try
        {
            // An empty parsed collection is used because its ToString emits a URL-encoded query
            // string, so values containing spaces or ampersands need no manual escaping.
            var queryParams = HttpUtility.ParseQueryString(string.Empty);

            if (!string.IsNullOrEmpty(eventType))
                queryParams["eventType"] = eventType;

            if (userId.HasValue)
                queryParams["userId"] = userId.Value.ToString();

            if (!string.IsNullOrEmpty(entityType))
                queryParams["entityType"] = entityType;

            if (startDate.HasValue)
                queryParams["startDate"] = startDate.Value.ToString("o");

            if (endDate.HasValue)
                queryParams["endDate"] = endDate.Value.ToString("o");

            // Unlike the optional filters, limit is always sent, as 100 unless the caller passes
            // another value.
            queryParams["limit"] = limit.ToString();

            // The API wraps the rows in "logs"; typed rows let the page bind their members dynamically.
            var response = await httpClient.GetFromJsonAsync<AuditLogPage>($"/api/auditlogs?{queryParams}");
            return response?.Logs.Cast<object>().ToList();
        }
        catch
        {
            // Returning null rather than an empty list lets callers tell a failed request apart
            // from a query with no matches.
            return null;
        }
    }

    public async Task<List<string>> GetEventTypesAsync()
    {
        try
        {
            var response = await httpClient.GetFromJsonAsync<EventTypeList>("/api/auditlogs/event-types");
            return response?.EventTypes ?? [];
        }
        catch
        {
            return [];
        }
    }

    public async Task<string> CleanupOldLogsAsync(int retentionDays)
    {
        var response = await httpClient.PostAsync($"/api/auditlogs/cleanup?retentionDays={retentionDays}", null);
        response.EnsureSuccessStatusCode();
        // Unlike the reads, a non-success status throws here, and the text returned is the message
        // field of the reply.
        return (await response.Content.ReadFromJsonAsync<CleanupResult>())!.Message;
    }

    private sealed record AuditLogPage(List<AuditLogEntry> Logs);

    private sealed record CleanupResult(string Message);

    private sealed record EventTypeList(List<string> EventTypes);
}

/// <summary>
/// One audit log row as GET /api/auditlogs lists it.
/// </summary>
public sealed record AuditLogEntry(
    DateTime Timestamp,
    string NodeId,
    string? UserEmail,
    string EventType,
    string? EntityType,
    int? EntityId,
    string? EntityName,
    string Action,
    bool Success,
    string? IpAddress);
