/*
 * Declares asynchronous proxy host operations: create, read, update and delete, plus per-host
 * lookups of onion addresses and nginx configuration, and regeneration of one or all configs
 * reporting success with a message.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public interface IProxyHostService
{
    Task<IEnumerable<ProxyHostDto>> GetAllAsync();
    Task<ProxyHostDto?> GetByIdAsync(int id);
    Task<ProxyHostDto?> CreateAsync(CreateProxyHostDto dto);
    Task<bool> UpdateAsync(int id, UpdateProxyHostDto dto);
    Task<bool> DeleteAsync(int id);
    Task<List<string>> GetOnionAddressesAsync(int id);
    Task<NginxConfigResponse?> GetNginxConfigAsync(int id);
    Task<(bool success, string message)> RegenerateConfigAsync(int id);
    Task<(bool success, string message)> RegenerateAllConfigsAsync();
}
