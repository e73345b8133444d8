/*
 * Writes audit entries to the AuditLogs table and reads them back. Each public method creates its
 * own DI scope and resolves a fresh ApplicationDbContext from it, so no context is shared between
 * calls, and both are disposed when the method returns. Every write method stamps the entry with
 * the current UTC time and this instance's node id, saves it, only then writes a structured log
 * line, and returns the saved entity. The read methods filter, order newest first and cap the row
 * count, and cleanup deletes entries older than a retention window.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Service implementation for writing audit logs to database (H5.1, H5.2, H5.3, H5.4)
/// </summary>
public class AuditLogService : IAuditLogService
{
    /// <summary>
    /// The scope factory is kept instead of a context so that each call gets its own short-lived
    /// context.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<AuditLogService> logger;
    /// <summary>
    /// Resolved once at construction and copied into NodeId of every entry written, so entries can
    /// be traced to the instance that wrote them.
    /// </summary>
    private readonly string nodeId;

    public AuditLogService(
        IServiceScopeFactory scopeFactory,
        ILogger<AuditLogService> logger,
        IConfiguration configuration)
    {
        this.scopeFactory = scopeFactory;
        this.logger = logger;
        // Fallback order is the Clustering:NodeId setting, then the INSTANCE_ID environment
        // variable, then the machine name; with neither set, a host named web01 records "web01".
        // An empty-string setting is not null, so it is kept as it is.
        this.nodeId = configuration.GetValue<string>("Clustering:NodeId") 
            ?? Environment.GetEnvironmentVariable("INSTANCE_ID") 
            ?? Environment.MachineName;
    }

    /// <summary>
    /// H5.1: Log authentication event
    /// </summary>
    public async Task<AuditLog> LogAuthenticationEventAsync(
        string eventType,
        int? userId,
        string userEmail,
        string ipAddress,
        bool success = true,
        string? errorMessage = null)
    {
        using var scope = this.scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Action is derived from the event type by a case-sensitive substring test: "LoginFailed"
        // gives "Authentication", while "Logout" does not contain "Login" and gives "Session". No
        // entity fields are set on these entries.
        var auditLog = new AuditLog
        {
            Timestamp = DateTime.UtcNow,
            NodeId = this.nodeId,
            UserId = userId,
            UserEmail = userEmail,
            EventType = eventType,
            Action = eventType.Contains("Login") ? "Authentication" : "Session",
            Success = success,
            ErrorMessage = errorMessage,
            IpAddress = ipAddress,
        };

        dbContext.AuditLogs.Add(auditLog);
        // If saving throws, the exception reaches the caller and the log line below is not
        // written.
        await dbContext.SaveChangesAsync();

        this.logger.LogInformation(
            "Audit: {EventType} - User: {UserEmail}, IP: {IpAddress}, Success: {Success}",
            eventType,
            userEmail,
            ipAddress,
            success);

        return auditLog;
    }

    /// <summary>
    /// H5.2: Log entity CRUD operation
    /// </summary>
    public async Task<AuditLog> LogEntityActionAsync(
        string? eventType = null,
        string entityType = "",
        int entityId = 0,
        string? entityName = null,
        string action = "",
        int? userId = null,
        string? changeData = null,
        string? previousData = null,
        string? ipAddress = null,
        string? metadata = null,
        string? changeType = null,
        string? newValues = null,
        string? oldValues = null,
        string? previousState = null,
        string? userName = null,
        string? performedBy = null,
        string? source = null,
        string? details = null)
    {
        // Several optional parameters are aliases for the same fields. An explicit eventType wins,
        // then changeType, then action, so a call with only action "Deleted" records EventType
        // "Deleted". In the same way changeData falls back to newValues, previousData to oldValues
        // and then previousState, and metadata to details.
        eventType ??= changeType ?? action;
        changeData ??= newValues;
        previousData ??= oldValues ?? previousState;
        metadata ??= details;
        using var scope = this.scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        string? userEmail = null;
        // The email is looked up only when a user id is given; an id with no matching user leaves
        // it null at this point.
        if (userId.HasValue)
        {
            var user = await dbContext.Users.FindAsync(userId.Value);
            userEmail = user?.Email;
        }

        // A found user's email wins over the free-text names, which are tried in the order
        // userName, performedBy, source; a call without userId but with performedBy "scheduler"
        // stores "scheduler" as UserEmail.
        userEmail ??= userName ?? performedBy ?? source;

        // Success is always true here, and when omitted, entityType and action are stored as empty
        // strings and entityId as 0.
        var auditLog = new AuditLog
        {
            Timestamp = DateTime.UtcNow,
            NodeId = this.nodeId,
            UserId = userId,
            UserEmail = userEmail,
            EventType = eventType,
            EntityType = entityType,
            EntityId = entityId,
            EntityName = entityName,
            Action = action,
            ChangeData = changeData,
            PreviousData = previousData,
            Success = true,
            IpAddress = ipAddress,
            Metadata = metadata
        };

        dbContext.AuditLogs.Add(auditLog);
        await dbContext.SaveChangesAsync();

        this.logger.LogInformation(
            "Audit: {EventType} - {EntityType}#{EntityId} ({EntityName}) - {Action} by User#{UserId}",
            eventType,
            entityType,
            entityId,
            entityName,
            action,
            userId);

        return auditLog;
    }

    /// <summary>
    /// H5.3: Log config sync event
    /// </summary>
    public async Task<AuditLog> LogSyncEventAsync(
        string eventType,
        Guid syncOperationId,
        string? entityType = null,
        int? entityId = null,
        string action = "Synced",
        bool success = true,
        string? changeData = null,
        string? errorMessage = null)
    {
        using var scope = this.scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Sync entries carry no user, email or IP address; SyncOperationId is stored so entries
        // can be grouped by sync operation, and entityType and entityId may be null.
        var auditLog = new AuditLog
        {
            Timestamp = DateTime.UtcNow,
            NodeId = this.nodeId,
            EventType = eventType,
            EntityType = entityType,
            EntityId = entityId,
            Action = action,
            ChangeData = changeData,
            Success = success,
            ErrorMessage = errorMessage,
            SyncOperationId = syncOperationId,
        };

        dbContext.AuditLogs.Add(auditLog);
        await dbContext.SaveChangesAsync();

        this.logger.LogInformation(
            "Audit: {EventType} - SyncOperation: {OperationId}, {EntityType}#{EntityId} - {Action}",
            eventType,
            syncOperationId,
            entityType,
            entityId,
            action);

        return auditLog;
    }

    /// <summary>
    /// H5.4: Log configuration change
    /// </summary>
    public async Task<AuditLog> LogConfigurationChangeAsync(
        string eventType,
        string configKey,
        int? userId,
        string? changeData = null,
        string? previousData = null,
        string? ipAddress = null)
    {
        using var scope = this.scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Same lookup as in LogEntityActionAsync but with no free-text fallback, so an absent or
        // unknown user id leaves UserEmail null.
        string? userEmail = null;
        if (userId.HasValue)
        {
            var user = await dbContext.Users.FindAsync(userId.Value);
            userEmail = user?.Email;
        }

        // EntityType is fixed to "Configuration", the config key goes into EntityName and Action
        // is always "Updated", so these entries can be found with entityType "Configuration" in
        // GetAuditLogsAsync.
        var auditLog = new AuditLog
        {
            Timestamp = DateTime.UtcNow,
            NodeId = this.nodeId,
            UserId = userId,
            UserEmail = userEmail,
            EventType = eventType,
            EntityType = "Configuration",
            EntityName = configKey,
            Action = "Updated",
            ChangeData = changeData,
            PreviousData = previousData,
            Success = true,
            IpAddress = ipAddress
        };

        dbContext.AuditLogs.Add(auditLog);
        await dbContext.SaveChangesAsync();

        this.logger.LogInformation(
            "Audit: {EventType} - Config: {ConfigKey} updated by User#{UserId}",
            eventType,
            configKey,
            userId);

        return auditLog;
    }

    /// <summary>
    /// Log generic event
    /// </summary>
    public async Task<AuditLog> LogEventAsync(
        string eventType,
        string action,
        int? userId = null,
        bool success = true,
        string? changeData = null,
        string? errorMessage = null,
        string? ipAddress = null,
        string? metadata = null)
    {
        using var scope = this.scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        string? userEmail = null;
        if (userId.HasValue)
        {
            var user = await dbContext.Users.FindAsync(userId.Value);
            userEmail = user?.Email;
        }

        var auditLog = new AuditLog
        {
            Timestamp = DateTime.UtcNow,
            NodeId = this.nodeId,
            UserId = userId,
            UserEmail = userEmail,
            EventType = eventType,
            Action = action,
            ChangeData = changeData,
            Success = success,
            ErrorMessage = errorMessage,
            IpAddress = ipAddress,
            Metadata = metadata
        };

        dbContext.AuditLogs.Add(auditLog);
        await dbContext.SaveChangesAsync();

        this.logger.LogInformation(
            "Audit: {EventType} - {Action}, Success: {Success}, User#{UserId}",
            eventType,
            action,
            success,
            userId);

        return auditLog;
    }

    /// <summary>
    /// Get audit logs with filtering
    /// </summary>
    public async Task<IEnumerable<AuditLog>> GetAuditLogsAsync(
        string? eventType = null,
        int? userId = null,
        string? entityType = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        int limit = 100)
    {
        using var scope = this.scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Include loads each entry's User in the same query, since the context is disposed as soon
        // as the method returns.
        var query = dbContext.AuditLogs
            .Include(a => a.User)
            .AsQueryable();

        // Filters are combined with AND, and a null or empty string skips its filter, so a call
        // with no arguments returns the 100 newest entries of any kind.
        if (!string.IsNullOrEmpty(eventType))
            query = query.Where(a => a.EventType == eventType);

        if (userId.HasValue)
            query = query.Where(a => a.UserId == userId.Value);

        if (!string.IsNullOrEmpty(entityType))
            query = query.Where(a => a.EntityType == entityType);

        // Both date bounds are inclusive and are compared directly with the stored timestamps,
        // which the write methods set in UTC.
        if (startDate.HasValue)
            query = query.Where(a => a.Timestamp >= startDate.Value);

        if (endDate.HasValue)
            query = query.Where(a => a.Timestamp <= endDate.Value);

        // Ordering before Take makes the limit keep the newest entries; a limit of 0 returns an
        // empty list.
        return await query
            .OrderByDescending(a => a.Timestamp)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Get audit logs for a specific entity
    /// </summary>
    public async Task<IEnumerable<AuditLog>> GetEntityAuditLogsAsync(
        string entityType,
        int entityId,
        int limit = 50)
    {
        using var scope = this.scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Both type and id must match, since the same id can belong to entities of different
        // types; by default at most 50 entries are returned, newest first.
        return await dbContext.AuditLogs
            .Include(a => a.User)
            .Where(a => a.EntityType == entityType && a.EntityId == entityId)
            .OrderByDescending(a => a.Timestamp)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Get one audit log entry by its id; null when there is none
    /// </summary>
    public async Task<AuditLog?> GetAuditLogAsync(int id)
    {
        using var scope = this.scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // When no row has that id the result is null rather than an exception.
        return await dbContext.AuditLogs
            .Include(a => a.User)
            .FirstOrDefaultAsync(a => a.Id == id);
    }

    /// <summary>
    /// Clean up old audit logs based on retention policy
    /// </summary>
    public async Task<int> CleanupOldLogsAsync(int retentionDays)
    {
        using var scope = this.scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // With retentionDays 30, every entry stamped more than 30 days before now is removed; 0
        // removes everything older than the current instant, and a negative value moves the cutoff
        // into the future.
        var cutoffDate = DateTime.UtcNow.AddDays(-retentionDays);
        // Matching rows are loaded into memory and then deleted through the change tracker in a
        // single SaveChangesAsync.
        var oldLogs = await dbContext.AuditLogs
            .Where(a => a.Timestamp < cutoffDate)
            .ToListAsync();

        var count = oldLogs.Count;
        // With nothing to delete, no save and no log line happen and 0 is returned.
        if (count > 0)
        {
            dbContext.AuditLogs.RemoveRange(oldLogs);
            await dbContext.SaveChangesAsync();

            this.logger.LogInformation(
                "Cleaned up {Count} audit logs older than {Days} days (before {CutoffDate})",
                count,
                retentionDays,
                cutoffDate);
        }

        return count;
    }
}
