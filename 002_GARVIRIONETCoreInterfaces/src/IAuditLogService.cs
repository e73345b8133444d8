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
    /// <summary>
    /// The later parameters are other names callers use for the same fields: changeType for
    /// eventType, newValues for changeData, oldValues and previousState for previousData, details
    /// for metadata, and userName, performedBy or source for the actor when no user id is given.
    /// </summary>
    Task<AuditLog> LogEntityActionAsync(string? eventType = null, string entityType = "", int entityId = 0, string? entityName = null, string action = "", int? userId = null, string? changeData = null, string? previousData = null, string? ipAddress = null, string? metadata = null, string? changeType = null, string? newValues = null, string? oldValues = null, string? previousState = null, string? userName = null, string? performedBy = null, string? source = null, string? details = null);
    Task<AuditLog> LogSyncEventAsync(string eventType, Guid syncOperationId, string? entityType = null, int? entityId = null, string action = "Synced", bool success = true, string? changeData = null, string? errorMessage = null);
    Task<AuditLog> LogConfigurationChangeAsync(string eventType, string configKey, int? userId, string? changeData = null, string? previousData = null, string? ipAddress = null);
    Task<AuditLog> LogEventAsync(string eventType, string action, int? userId = null, bool success = true, string? changeData = null, string? errorMessage = null, string? ipAddress = null, string? metadata = null);
    Task<IEnumerable<AuditLog>> GetAuditLogsAsync(string? eventType = null, int? userId = null, string? entityType = null, DateTime? startDate = null, DateTime? endDate = null, int limit = 100);
    Task<IEnumerable<AuditLog>> GetEntityAuditLogsAsync(string entityType, int entityId, int limit = 50);
    Task<AuditLog?> GetAuditLogAsync(int id);
    Task<int> CleanupOldLogsAsync(int retentionDays);
}
