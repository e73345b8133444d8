/*
 * Declares listing generated nginx configuration files and fetching one by file name.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services
{
    public interface INginxConfigFileService
    {
        Task<NginxConfigFileListResponse?> ListConfigFilesAsync();
        Task<NginxConfigResponse?> GetConfigFileAsync(string fileName);
    }
}
