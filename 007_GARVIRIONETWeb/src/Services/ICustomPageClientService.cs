/*
 * Declares custom page operations keyed by string: fetch, update, reset and regenerate all.
 * Previews come back as strings, either of a stored page by key or of an unsaved page object.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public interface ICustomPageClientService
{
    Task<IEnumerable<CustomPageDto>?> GetAllPagesAsync();
    Task<CustomPageDto?> GetPageByKeyAsync(string key);
    Task<CustomPageDto?> UpdatePageAsync(string key, CustomPageDto page);
    Task<CustomPageDto?> ResetPageAsync(string key);
    Task<string?> GetPagePreviewAsync(string key);
    Task<string?> PreviewPageAsync(CustomPageDto page);
    Task<bool> RegenerateAllPagesAsync();
}
