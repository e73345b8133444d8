namespace GARVIRIO.NET.Core.Entities;

/// <summary>
/// Base of every stored entity. Every table carries these five columns; the cluster sync compares
/// LastModifiedTimestamp and LastModifiedByNode to resolve conflicts between nodes.
/// </summary>
public abstract class BaseEntity
{
    public int Id { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? ModifiedAt { get; set; }

    /// <summary>
    /// When the entity was last changed on any node (set on save unless timestamps are preserved).
    /// </summary>
    public DateTime LastModifiedTimestamp { get; set; }

    /// <summary>
    /// Id of the node that made the last change.
    /// </summary>
    public string? LastModifiedByNode { get; set; }
}
