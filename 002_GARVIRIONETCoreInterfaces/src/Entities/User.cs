namespace GARVIRIO.NET.Core.Entities;

/// <summary>
/// A user of the management API.
/// </summary>
public class User : BaseEntity
{
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDisabled { get; set; }

    /// <summary>
    /// Role names ("admin", "user"); stored as one delimited text column.
    /// </summary>
    public string[] Roles { get; set; } = Array.Empty<string>();
    public string Avatar { get; set; } = string.Empty;

    /// <summary>
    /// BCrypt hash.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;
}

/// <summary>
/// One audited event: authentication, entity change, sync or configuration change.
/// </summary>
public class AuditLog : BaseEntity
{
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string NodeId { get; set; } = string.Empty;
    public int? UserId { get; set; }
    public User? User { get; set; }
    public string? UserEmail { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string? EntityType { get; set; }
    public int? EntityId { get; set; }
    public string? EntityName { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? ChangeData { get; set; }
    public string? PreviousData { get; set; }
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public Guid? SyncOperationId { get; set; }
    public string? IpAddress { get; set; }
    public string? Metadata { get; set; }
}
