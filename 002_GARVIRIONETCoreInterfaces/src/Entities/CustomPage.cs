namespace GARVIRIO.NET.Core.Entities;

/// <summary>
/// An error or maintenance page nginx serves, keyed by PageKey ("default", "404", "maintenance", ...).
/// </summary>
public class CustomPage : BaseEntity
{
    public string PageKey { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Heading { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? CustomHtml { get; set; }
    public string? CustomCss { get; set; }
    public bool UseDefaultTemplate { get; set; } = true;
    public int? HttpStatusCode { get; set; }
    public string Icon { get; set; } = "🌐";
    public string AccentColor { get; set; } = "#6366f1";
    public bool IsEnabled { get; set; } = true;
}
