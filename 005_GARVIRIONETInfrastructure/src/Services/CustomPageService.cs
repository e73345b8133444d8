/*
 * Manages the HTML error and placeholder pages stored in the CustomPages table and writes each one
 * to a configured directory as a file named after its PageKey plus ".html". Reads go straight to
 * the database. UpdatePageAsync and ResetPageAsync save the row first and then rewrite that page's
 * file, while RegenerateAllPagesAsync rewrites the files of all enabled pages. RenderPageHtml
 * chooses between a page's own stored HTML and a built-in responsive template filled from its
 * title, heading, message, icon, accent color, status code and extra CSS. DefaultPages holds the
 * values a reset restores, keyed by page key.
 */
using System.Text;
using System.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Implementation of custom page management service
/// </summary>
public class CustomPageService : ICustomPageService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<CustomPageService> _logger;
    /// <summary>
    /// Directory that every rendered page file is written into. It is created on demand before
    /// writing.
    /// </summary>
    private readonly string _errorPagesPath;

    // Default page templates
    internal static readonly Dictionary<string, (string Title, string Heading, string Message, string Icon, string AccentColor, int? StatusCode)> DefaultPages = new()
    {
        ["default"] = (
            "Domain Not Configured",
            "Domain Not Configured",
            "This domain is not yet configured on this server. If you are the administrator, please add this domain in the SolmeRex management panel.",
            "🌐",
            "#6366f1",
            null
        ),
        ["404"] = (
            "Page Not Found",
            "Page Not Found",
            "The page you are looking for does not exist or has been moved.",
            "🔍",
            "#f59e0b",
            404
        ),
        ["429"] = (
            "Too Many Requests",
            "Slow Down!",
            "You have sent too many requests in a short period. Please wait a moment before trying again.",
            "⏳",
            "#ef4444",
            429
        ),
        ["502"] = (
            "Bad Gateway",
            "Service Unavailable",
            "We could not connect to the upstream service. This is usually a temporary issue.",
            "🔌",
            "#f5576c",
            502
        ),
        ["503"] = (
            "Service Unavailable",
            "Under Maintenance",
            "This service is temporarily unavailable for maintenance. Please try again later.",
            "🔧",
            "#8b5cf6",
            503
        ),
        ["504"] = (
            "Gateway Timeout",
            "Request Timed Out",
            "The upstream server did not respond in time. This may be due to high load.",
            "⏰",
            "#06b6d4",
            504
        ),
        ["maintenance"] = (
            "Scheduled Maintenance",
            "We Will Be Back Soon",
            "We are currently performing scheduled maintenance. Please check back later.",
            "🛠️",
            "#10b981",
            null
        )
    };

    public CustomPageService(
        ApplicationDbContext context,
        IConfiguration configuration,
        ILogger<CustomPageService> logger)
    {
        _context = context;
        _logger = logger;
        // Read from configuration, falling back to a fixed default directory when the key is
        // absent.
        _errorPagesPath = configuration["Nginx:ErrorPagesPath"] ?? "/etc/nginx/error-pages";
    }

    /// <summary>
    /// Get all custom pages
    /// </summary>
    public async Task<IEnumerable<CustomPage>> GetAllPagesAsync()
    {
        // Sorting by PageKey gives a stable alphabetical order, both for listings and for
        // regeneration.
        return await _context.CustomPages
            .OrderBy(p => p.PageKey)
            .ToListAsync();
    }

    /// <summary>
    /// Get a custom page by its page key
    /// </summary>
    public async Task<CustomPage?> GetPageByKeyAsync(string pageKey)
    {
        // Returns null when no row has that key.
        return await _context.CustomPages
            .FirstOrDefaultAsync(p => p.PageKey == pageKey);
    }

    /// <summary>
    /// Update a custom page and regenerate HTML file
    /// </summary>
    public async Task<CustomPage> UpdatePageAsync(CustomPage page)
    {
        // FindAsync looks up by primary key and can return an already tracked entity without
        // issuing a query.
        var existing = await _context.CustomPages
            .FindAsync(page.Id);

        if (existing == null)
        {
            // An unknown ID throws rather than creating a new page.
            throw new InvalidOperationException($"Custom page with ID {page.Id} not found");
        }

        // Update fields
        existing.Title = page.Title;
        // Only the editable display fields are copied. PageKey and HttpStatusCode are left
        // untouched, so an update cannot rename a page or change its status code.
        existing.Heading = page.Heading;
        existing.Message = page.Message;
        existing.CustomHtml = page.CustomHtml;
        existing.CustomCss = page.CustomCss;
        existing.UseDefaultTemplate = page.UseDefaultTemplate;
        existing.Icon = page.Icon;
        existing.AccentColor = page.AccentColor;
        existing.IsEnabled = page.IsEnabled;
        existing.ModifiedAt = DateTime.UtcNow;

        // The row is saved before the file is written, so a failed disk write leaves the database
        // updated and surfaces as the InvalidOperationException from WritePageToDiskAsync. The
        // file is rewritten here even when IsEnabled is false.
        await _context.SaveChangesAsync();

        // Write to disk
        await WritePageToDiskAsync(existing);

        _logger.LogInformation("Updated custom page: {PageKey}", existing.PageKey);

        return existing;
    }

    /// <summary>
    /// Reset a page to default template
    /// </summary>
    public async Task<CustomPage> ResetPageAsync(string pageKey)
    {
        var existing = await _context.CustomPages
            .FirstOrDefaultAsync(p => p.PageKey == pageKey);

        if (existing == null)
        {
            throw new InvalidOperationException($"Custom page '{pageKey}' not found");
        }

        // A page can exist in the database under a key that has no entry in DefaultPages. Such a
        // page cannot be reset, and the method throws before changing anything.
        if (!DefaultPages.TryGetValue(pageKey, out var defaults))
        {
            throw new InvalidOperationException($"No default configuration for page '{pageKey}'");
        }

        // Reset to defaults
        existing.Title = defaults.Title;
        // A reset also restores HttpStatusCode, discards any custom HTML and CSS, and re-enables
        // the page on the template.
        existing.Heading = defaults.Heading;
        existing.Message = defaults.Message;
        existing.Icon = defaults.Icon;
        existing.AccentColor = defaults.AccentColor;
        existing.HttpStatusCode = defaults.StatusCode;
        existing.CustomHtml = null;
        existing.CustomCss = null;
        existing.UseDefaultTemplate = true;
        existing.IsEnabled = true;
        existing.ModifiedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        // Write to disk
        await WritePageToDiskAsync(existing);

        _logger.LogInformation("Reset custom page to defaults: {PageKey}", pageKey);

        return existing;
    }

    /// <summary>
    /// Render HTML content for a page using template
    /// </summary>
    public string RenderPageHtml(CustomPage page)
    {
        // Example: a page with UseDefaultTemplate false and CustomHtml holding only spaces still
        // renders the template. Custom HTML, when used, is returned exactly as stored, with no
        // template around it.
        if (!page.UseDefaultTemplate && !string.IsNullOrWhiteSpace(page.CustomHtml))
        {
            return page.CustomHtml;
        }

        return RenderFromTemplate(page);
    }

    /// <summary>
    /// Regenerate all enabled pages to disk
    /// </summary>
    public async Task RegenerateAllPagesAsync()
    {
        // Ensure directory exists
        if (!Directory.Exists(_errorPagesPath))
        {
            Directory.CreateDirectory(_errorPagesPath);
            _logger.LogInformation("Created error pages directory: {Path}", _errorPagesPath);
        }

        var pages = await GetAllPagesAsync();

        foreach (var page in pages)
        {
            // Disabled pages are skipped, so a file written earlier for a page that is now
            // disabled is left in place.
            if (!page.IsEnabled)
            {
                continue;
            }

            await WritePageToDiskAsync(page);
        }

        // The count covers every page loaded, disabled ones included.
        _logger.LogInformation("Regenerated {Count} custom pages", pages.Count());
    }

    /// <summary>
    /// Write a single page's HTML to disk
    /// </summary>
    public async Task WritePageToDiskAsync(CustomPage page)
    {
        try
        {
            // Ensure directory exists
            if (!Directory.Exists(_errorPagesPath))
            {
                Directory.CreateDirectory(_errorPagesPath);
            }

            var html = RenderPageHtml(page);
            // An existing file with the same name is overwritten.
            var fileName = $"{page.PageKey}.html";
            var filePath = Path.Combine(_errorPagesPath, fileName);

            await File.WriteAllTextAsync(filePath, html, Encoding.UTF8);

            _logger.LogDebug("Wrote custom page to disk: {FilePath}", filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write custom page {PageKey} to disk", page.PageKey);
            // Any failure, from directory creation through rendering to the write, is logged and
            // then rethrown with the original exception as the inner exception.
            throw new InvalidOperationException($"Failed to write custom page {page.PageKey} to disk", ex);
        }
    }

    /// <summary>
    /// Render HTML from template using page settings
    /// </summary>
    private static string RenderFromTemplate(CustomPage page)
    {
        // Extra CSS goes in its own style element after the built-in one. Its rules therefore win
        // over built-in rules of equal specificity.
        var customCssBlock = string.IsNullOrWhiteSpace(page.CustomCss) 
            ? string.Empty 
            : $"<style>{page.CustomCss}</style>";

        // Pages without a status code, such as the "default" and "maintenance" entries of
        // DefaultPages, get no code line and, below, no retry button.
        var errorCodeBlock = page.HttpStatusCode.HasValue
            ? $"<div class=\"error-code\">HTTP {page.HttpStatusCode}</div>"
            : string.Empty;

        // Only 502, 503 and 504 pages reload themselves, after 5000 ms; other codes and null get
        // no script.
        var autoReloadScript = page.HttpStatusCode is 502 or 503 or 504
            ? "<script>setTimeout(() => { window.location.reload(); }, 5000);</script>"
            : string.Empty;

        var retryButton = page.HttpStatusCode.HasValue
            ? "<button class=\"retry-btn\" onclick=\"window.location.reload()\">🔄 Try Again</button>"
            : string.Empty;

        // Shown on every page, whatever its status code.
        var goBackButton = "<button class=\"secondary-btn\" onclick=\"window.history.back()\">← Go Back</button>";

        // Literal CSS braces are doubled because this is an interpolated string. Title, heading
        // and message are HTML-encoded, while Icon, AccentColor and the extra CSS are inserted as
        // stored. Two hex digits are appended to AccentColor as an alpha channel: "#6366f1"
        // becomes "#6366f133" (0x33 = 51 of 255, about 20% opacity) and "#6366f111" for the
        // gradient, and "#6366f166" for the button shadow. This forms a valid color only when
        // AccentColor is a six-digit hex value.
        return $@"<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>{HttpUtility.HtmlEncode(page.Title)} - SolmeRex</title>
    <style>
        * {{
            margin: 0;
            padding: 0;
            box-sizing: border-box;
        }}

        body {{
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Oxygen, Ubuntu, Cantarell, sans-serif;
            background: linear-gradient(135deg, {page.AccentColor}33 0%, {page.AccentColor}11 100%);
            min-height: 100vh;
            display: flex;
            align-items: center;
            justify-content: center;
            padding: 20px;
        }}

        .container {{
            background: white;
            border-radius: 16px;
            box-shadow: 0 20px 60px rgba(0,0,0,0.15);
            max-width: 600px;
            width: 100%;
            padding: 48px 40px;
            text-align: center;
        }}

        .icon {{
            font-size: 72px;
            margin-bottom: 24px;
        }}

        h1 {{
            color: #2d3748;
            font-size: 32px;
            font-weight: 700;
            margin-bottom: 16px;
        }}

        .error-code {{
            color: {page.AccentColor};
            font-size: 20px;
            font-weight: 600;
            margin-bottom: 24px;
        }}

        .message {{
            color: #4a5568;
            font-size: 16px;
            line-height: 1.6;
            margin-bottom: 32px;
        }}

        .retry-btn {{
            background: {page.AccentColor};
            color: white;
            border: none;
            padding: 14px 32px;
            border-radius: 8px;
            font-size: 16px;
            font-weight: 600;
            cursor: pointer;
            transition: all 0.3s;
            text-decoration: none;
            display: inline-block;
            margin-right: 12px;
        }}

        .retry-btn:hover {{
            opacity: 0.9;
            transform: translateY(-2px);
            box-shadow: 0 4px 12px {page.AccentColor}66;
        }}

        .secondary-btn {{
            background: transparent;
            color: {page.AccentColor};
            border: 2px solid {page.AccentColor};
            padding: 12px 32px;
            border-radius: 8px;
            font-size: 16px;
            font-weight: 600;
            cursor: pointer;
            transition: all 0.3s;
            text-decoration: none;
            display: inline-block;
        }}

        .secondary-btn:hover {{
            background: {page.AccentColor};
            color: white;
        }}

        .footer {{
            margin-top: 32px;
            padding-top: 32px;
            border-top: 1px solid #e2e8f0;
            color: #a0aec0;
            font-size: 14px;
        }}

        .footer strong {{
            color: {page.AccentColor};
        }}

        @media (max-width: 640px) {{
            .container {{
                padding: 32px 24px;
            }}

            h1 {{
                font-size: 24px;
            }}

            .retry-btn, .secondary-btn {{
                display: block;
                width: 100%;
                margin: 8px 0;
            }}
        }}
    </style>
    {customCssBlock}
</head>
<body>
    <div class=""container"">
        <div class=""icon"">{page.Icon}</div>
        <h1>{HttpUtility.HtmlEncode(page.Heading)}</h1>
        {errorCodeBlock}
        <div class=""message"">
            {HttpUtility.HtmlEncode(page.Message)}
        </div>

        <div class=""buttons"">
            {retryButton}
            {goBackButton}
        </div>

        <div class=""footer"">
            <p>Managed by <strong>SolmeRex</strong></p>
        </div>
    </div>
    {autoReloadScript}
</body>
</html>";
    }
}
