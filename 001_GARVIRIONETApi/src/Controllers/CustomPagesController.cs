/*
 * Exposes HTTP endpoints for reading, previewing, updating, resetting and regenerating custom
 * pages, and leaves storage and HTML rendering to ICustomPageService. Any authenticated user can
 * read and preview pages. Update, reset and regenerate need the admin role and write an audit
 * entry with the user id and client IP. The update and reset endpoints take a JSON snapshot of the
 * page before they change anything, so the audit entry holds both the previous and the new state.
 * Handlers wrap their service calls in try blocks that log unexpected exceptions and return 500
 * with a fixed message.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GARVIRIO.NET.Api.Extensions;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class CustomPagesController : ControllerBase
{
    private readonly ICustomPageService customPageService;
    private readonly IAuditLogService auditLog;
    private readonly ILogger<CustomPagesController> logger;

    public CustomPagesController(ICustomPageService customPageService, IAuditLogService auditLog, ILogger<CustomPagesController> logger)
    {
        this.customPageService = customPageService;
        this.auditLog = auditLog;
        this.logger = logger;
    }

    /// <summary>
    /// Gets all custom pages.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<IEnumerable<CustomPageDto>>> GetAllPages()
    {
        try
        {
            var pages = await customPageService.GetAllPagesAsync();
            // Select is lazy, so MapToDto runs while the response is being serialized, after this
            // method has returned, not inside this try block.
            return Ok(pages.Select(MapToDto));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting custom pages");
            return StatusCode(500, new { message = "Failed to get custom pages" });
        }
    }

    /// <summary>
    /// Gets a custom page by key.
    /// </summary>
    [HttpGet("{key}")]
    public async Task<ActionResult<CustomPageDto>> GetPageByKey(string key)
    {
        try
        {
            var page = await customPageService.GetPageByKeyAsync(key);
            // An unknown key gives 404 with the key echoed in the message instead of an empty
            // body.
            if (page is null)
            {
                return NotFound(new { message = $"Custom page '{key}' not found" });
            }

            return Ok(MapToDto(page));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting custom page {Key}", key);
            return StatusCode(500, new { message = "Failed to get custom page" });
        }
    }

    /// <summary>
    /// Gets the rendered HTML preview of a custom page.
    /// </summary>
    [HttpGet("{key}/preview")]
    public async Task<ActionResult<string>> GetPagePreview(string key)
    {
        try
        {
            var page = await customPageService.GetPageByKeyAsync(key);
            if (page is null)
            {
                return NotFound(new { message = $"Custom page '{key}' not found" });
            }

            // Renders the stored entity, so the preview shows saved content only. The HTML goes
            // back as raw text/html, not wrapped in JSON.
            var html = customPageService.RenderPageHtml(page);
            return Content(html, "text/html");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting custom page preview {Key}", key);
            return StatusCode(500, new { message = "Failed to get custom page preview" });
        }
    }

    /// <summary>
    /// Generates a preview HTML from provided content without saving.
    /// </summary>
    [HttpPost("preview")]
    public ActionResult<string> PreviewPage([FromBody] CustomPageDto dto)
    {
        try
        {
            // The posted DTO becomes a throwaway entity that is rendered but never passed to any
            // save method, so unsaved edits can be previewed. None of UpdatePage's required-field
            // or length checks run here.
            var entity = MapToEntity(dto);
            var html = customPageService.RenderPageHtml(entity);
            return Content(html, "text/html");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error generating custom page preview");
            return StatusCode(500, new { message = "Failed to generate preview" });
        }
    }

    /// <summary>
    /// Updates a custom page.
    /// </summary>
    [HttpPut("{key}")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<CustomPageDto>> UpdatePage(string key, [FromBody] CustomPageDto dto)
    {
        // Validation runs before the lookup and outside the try block. The null/whitespace checks
        // come first so the Length checks below never see a null; for example, a 300-character
        // Title passes this check and then fails the 255 limit.
        if (string.IsNullOrWhiteSpace(dto.Title))
        {
            return BadRequest(new { message = "Title is required" });
        }

        if (string.IsNullOrWhiteSpace(dto.Heading))
        {
            return BadRequest(new { message = "Heading is required" });
        }

        if (string.IsNullOrWhiteSpace(dto.Message))
        {
            return BadRequest(new { message = "Message is required" });
        }

        if (dto.Title.Length > 255)
        {
            return BadRequest(new { message = "Title must be 255 characters or less" });
        }

        if (dto.Heading.Length > 255)
        {
            return BadRequest(new { message = "Heading must be 255 characters or less" });
        }

        // Message allows 2000 characters, while Title and Heading stop at 255.
        if (dto.Message.Length > 2000)
        {
            return BadRequest(new { message = "Message must be 2000 characters or less" });
        }

        try
        {
            // This endpoint never creates a page, so a key that passes validation but doesn't
            // exist still gives 404.
            var existing = await customPageService.GetPageByKeyAsync(key);
            if (existing is null)
            {
                return NotFound(new { message = $"Custom page '{key}' not found" });
            }

            // The snapshot must be taken here because existing is the same object that gets
            // overwritten below. It records only Title, Heading, Message, Icon and AccentColor,
            // not the HTML, CSS or flags.
            var previousState = JsonSerializer.Serialize(new
            {
                existing.Title,
                existing.Heading,
                existing.Message,
                existing.Icon,
                existing.AccentColor,
            });

            // Only content fields are copied. Id, PageKey, HttpStatusCode and the timestamps in
            // the DTO are ignored, so a request body cannot rename a page or change its status
            // code.
            existing.Title = dto.Title;
            existing.Heading = dto.Heading;
            existing.Message = dto.Message;
            existing.CustomHtml = dto.CustomHtml;
            existing.CustomCss = dto.CustomCss;
            existing.UseDefaultTemplate = dto.UseDefaultTemplate;
            existing.Icon = dto.Icon;
            existing.AccentColor = dto.AccentColor;
            existing.IsEnabled = dto.IsEnabled;

            // The response and the audit entry use the entity returned by the service, not the
            // locally changed one.
            var updated = await customPageService.UpdatePageAsync(existing);

            // The audit entry is written only after the update returns. It pairs the new values,
            // which also carry PageKey, with the snapshot taken above.
            await auditLog.LogConfigurationChangeAsync(
                "CustomPageUpdated",
                "CustomPage",
                this.GetCurrentUserId(),
                JsonSerializer.Serialize(new
                {
                    updated.PageKey,
                    updated.Title,
                    updated.Heading,
                    updated.Message,
                    updated.Icon,
                    updated.AccentColor
                }),
                previousState,
                this.GetClientIpAddress());

            return Ok(MapToDto(updated));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating custom page {Key}", key);
            return StatusCode(500, new { message = "Failed to update custom page" });
        }
    }

    /// <summary>
    /// Resets a custom page to default values.
    /// </summary>
    [HttpPost("{key}/reset")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<CustomPageDto>> ResetPage(string key)
    {
        try
        {
            // Looking the page up first gives a 404 for a missing key and gives the snapshot below
            // something to read.
            var existing = await customPageService.GetPageByKeyAsync(key);
            if (existing is null)
            {
                return NotFound(new { message = $"Custom page '{key}' not found" });
            }

            var previousState = JsonSerializer.Serialize(new
            {
                existing.Title,
                existing.Heading,
                existing.Message,
                existing.Icon,
                existing.AccentColor,
            });

            // The reset goes by key, not by the loaded entity. The audit's new-state field records
            // only the key and the action, not the values that result.
            var reset = await customPageService.ResetPageAsync(key);

            await auditLog.LogConfigurationChangeAsync(
                "CustomPageReset",
                "CustomPage",
                this.GetCurrentUserId(),
                JsonSerializer.Serialize(new { key, action = "ResetToDefaults" }),
                previousState,
                this.GetClientIpAddress());

            return Ok(MapToDto(reset));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error resetting custom page {Key}", key);
            return StatusCode(500, new { message = "Failed to reset custom page" });
        }
    }

    /// <summary>
    /// Regenerates all custom page files.
    /// </summary>
    [HttpPost("regenerate")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult> RegenerateAllPages()
    {
        try
        {
            // All pages are regenerated in one call with no key. The audit entry that follows has
            // a null previous state because there is no per-page snapshot.
            await customPageService.RegenerateAllPagesAsync();

            await auditLog.LogConfigurationChangeAsync(
                "CustomPagesRegenerated",
                "CustomPage",
                this.GetCurrentUserId(),
                JsonSerializer.Serialize(new { action = "RegenerateAll" }),
                null,
                this.GetClientIpAddress());

            return Ok(new { message = "All custom pages regenerated successfully" });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error regenerating custom pages");
            return StatusCode(500, new { message = "Failed to regenerate custom pages" });
        }
    }

    /// <summary>
    /// Copies every entity field one to one, including HttpStatusCode and the timestamps, without
    /// transforming any of them.
    /// </summary>
    private static CustomPageDto MapToDto(CustomPage entity)
    {
        return new CustomPageDto
        {
            Id = entity.Id,
            PageKey = entity.PageKey,
            Title = entity.Title,
            Heading = entity.Heading,
            Message = entity.Message,
            CustomHtml = entity.CustomHtml,
            CustomCss = entity.CustomCss,
            UseDefaultTemplate = entity.UseDefaultTemplate,
            HttpStatusCode = entity.HttpStatusCode,
            Icon = entity.Icon,
            AccentColor = entity.AccentColor,
            IsEnabled = entity.IsEnabled,
            CreatedAt = entity.CreatedAt,
            ModifiedAt = entity.ModifiedAt
        };
    }

    /// <summary>
    /// Reverse of MapToDto, used only by PreviewPage. The entity it builds is not added to any
    /// context here.
    /// </summary>
    private static CustomPage MapToEntity(CustomPageDto dto)
    {
        return new CustomPage
        {
            Id = dto.Id,
            PageKey = dto.PageKey,
            Title = dto.Title,
            Heading = dto.Heading,
            Message = dto.Message,
            CustomHtml = dto.CustomHtml,
            CustomCss = dto.CustomCss,
            UseDefaultTemplate = dto.UseDefaultTemplate,
            HttpStatusCode = dto.HttpStatusCode,
            Icon = dto.Icon,
            AccentColor = dto.AccentColor,
            IsEnabled = dto.IsEnabled,
            CreatedAt = dto.CreatedAt,
            ModifiedAt = dto.ModifiedAt
        };
    }
}
