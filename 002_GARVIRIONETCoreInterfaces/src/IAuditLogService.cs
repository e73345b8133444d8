using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Each Log method returns the AuditLog entry it created, so a caller can read the stored record
/// without querying again.
/// </summary>
public interface IAuditLogService
{
    /// <summary>
    /// userId is nullable but userEmail is not, so a login can be logged for an email that matched
    /// no user.
    /// </summary>
    Task<AuditLog> LogAuthenticationEventAsync(string eventType, int? userId, string userEmail, string ipAddress, bool success = true, string? errorMessage = null);
    Task<AuditLog> LogEntityActionAsync(string eventType, string entityType, int entityId, string entityName, string action, int? userId, string? changeData = null, string? previousData = null, string? ipAddress = null, string? metadata = null);
    Task<AuditLog> LogSyncEventAsync(string eventType, Guid syncOperationId, string? entityType = null, int? entityId = null, string action = "Synced", bool success = true, string? changeData = null, string? errorMessage = null);
    Task<AuditLog> LogConfigurationChangeAsync(string eventType, string configKey, int? userId, string? changeData = null, string? previousData = null, string? ipAddress = null);
    Task<AuditLog> LogEventAsync(string eventType, string action, int? userId = null, bool success = true, string? changeData = null, string? errorMessage = null, string? ipAddress = null, string? metadata = null);
    Task<IEnumerable<AuditLog>> GetAuditLogsAsync(string? eventType = null, int? userId = null, string? entityType = null, DateTime? startDate = null, DateTime? endDate = null, int limit = 100);
    Task<IEnumerable<AuditLog>> GetEntityAuditLogsAsync(string entityType, int entityId, int limit = 50);
    Task<int> CleanupOldLogsAsync(int retentionDays);
}
