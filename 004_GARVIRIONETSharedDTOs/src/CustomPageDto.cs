namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Custom error or maintenance page DTO for API requests and responses
/// </summary>
public class CustomPageDto
{
    public int Id { get; set; }
    public string PageKey { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Heading { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? CustomHtml { get; set; }
    public string? CustomCss { get; set; }
    /// <summary>
    /// Defaults to true, like IsEnabled, so a DTO that omits either field uses the default template
    /// and stays enabled.
    /// </summary>
    public bool UseDefaultTemplate { get; set; } = true;
    /// <summary>
    /// Null when the page sets no status code.
    /// </summary>
    public int? HttpStatusCode { get; set; }
    public string Icon { get; set; } = string.Empty;
    public string AccentColor { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
}
