/*
 * Declares the HAProxy client contract: reading and updating settings, and status, stats and
 * configuration-test queries. Control commands regenerate the configuration, reload, start, stop
 * or restart, and each reports success as a bool. It also declares create, read, update and delete
 * for SNI routes.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services
{
    public interface IHaProxyClientService
    {
        // Settings
        Task<HaProxySettingsDto?> GetSettingsAsync();
        Task<HaProxySettingsDto?> UpdateSettingsAsync(UpdateHaProxySettingsDto dto);

        // Status and control
        Task<HaProxyStatusDto?> GetStatusAsync();
        Task<HaProxyStatsDto?> GetStatsAsync();
        Task<HaProxyConfigTestDto?> TestConfigAsync();
        Task<bool> RegenerateConfigAsync();
        Task<bool> ReloadAsync();
        Task<bool> StartAsync();
        Task<bool> StopAsync();
        Task<bool> RestartAsync();

        // SNI Routes
        Task<IEnumerable<SniRouteDto>> GetAllRoutesAsync();
        Task<SniRouteDto?> GetRouteByIdAsync(int id);
        Task<SniRouteDto?> CreateRouteAsync(CreateSniRouteDto dto);
        Task<bool> UpdateRouteAsync(int id, UpdateSniRouteDto dto);
        Task<bool> DeleteRouteAsync(int id);
    }
}
