using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Pages are addressed by a string key, not an id. RenderPageHtml is synchronous and only builds
/// HTML; nothing reaches disk until WritePageToDiskAsync or RegenerateAllPagesAsync runs.
/// </summary>
public interface ICustomPageService
{
    /// <summary>
    /// Get all status pages (default nginx error pages)
    /// </summary>
    Task<IEnumerable<CustomPage>> GetAllPagesAsync();
    
    /// <summary>
    /// Get a specific page by key
    /// </summary>
    Task<CustomPage?> GetPageByKeyAsync(string pageKey);
    
    /// <summary>
    /// Update a page with custom HTML content
    /// </summary>
    Task<CustomPage> UpdatePageAsync(CustomPage page);
    
    /// <summary>
    /// Reset a page to its default design
    /// </summary>
    Task<CustomPage> ResetPageAsync(string pageKey);
    
    /// <summary>
    /// Generate HTML from custom content (handles Markdown)
    /// </summary>
    string RenderPageHtml(CustomPage page);
    
    /// <summary>
    /// Regenerate all nginx error page files on disk
    /// </summary>
    Task RegenerateAllPagesAsync();
    
    /// <summary>
    /// Write a single page to disk
    /// </summary>
    Task WritePageToDiskAsync(CustomPage page);
}
