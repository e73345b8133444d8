namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Response from GET /api/nginx-config-files/list. Contains all config files grouped by category.
/// </summary>
public class NginxConfigFileListResponse
{
    /// <summary>
    /// Every category starts as an empty list, so a category with no files serializes as [] and
    /// callers can loop over it without null checks. A response that leaves out a category also
    /// reads back as an empty list.
    /// </summary>
    public List<NginxConfigFileEntry> GlobalFiles { get; set; } = [];
    public List<NginxConfigFileEntry> ProxyHosts { get; set; } = [];
    public List<NginxConfigFileEntry> RedirectionHosts { get; set; } = [];
    public List<NginxConfigFileEntry> DeadHosts { get; set; } = [];
    public List<NginxConfigFileEntry> Streams { get; set; } = [];
}

/// <summary>
/// A single config file entry with its on-disk filename, friendly display name, and category.
/// </summary>
public class NginxConfigFileEntry
{
    /// <summary>CLI filename without extension, e.g. "site-myapp.example.com"</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>Database entity ID that owns this file, if applicable</summary>
    public int? EntityId { get; set; }

    /// <summary>Human-friendly display name, e.g. "Proxy Host: myapp.example.com"</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Whether this file currently exists on disk</summary>
    public bool ExistsOnDisk { get; set; }

    /// <summary>File last-modified timestamp (UTC), if the file exists on disk</summary>
    public DateTime? LastModifiedUtc { get; set; }

    /// <summary>Category the file belongs to</summary>
    public string Category { get; set; } = string.Empty;
}
