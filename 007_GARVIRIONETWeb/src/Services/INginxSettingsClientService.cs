/*
 * Declares reading nginx settings and replacing them with a full settings DTO.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services
{
    public interface INginxSettingsClientService
    {
        Task<NginxSettingsDto?> GetSettingsAsync();
        Task<NginxSettingsDto?> UpdateSettingsAsync(NginxSettingsDto settings);
    }
}
