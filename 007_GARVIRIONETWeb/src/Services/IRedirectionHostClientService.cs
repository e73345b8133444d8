/*
 * Declares asynchronous create, read, update and delete operations for redirection hosts; single
 * reads and creation yield nullable DTOs, while update and delete yield a flag.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public interface IRedirectionHostClientService
{
    Task<IEnumerable<RedirectionHostDto>> GetAllAsync();
    Task<RedirectionHostDto?> GetByIdAsync(int id);
    Task<RedirectionHostDto?> CreateAsync(CreateRedirectionHostDto dto);
    Task<bool> UpdateAsync(int id, UpdateRedirectionHostDto dto);
    Task<bool> DeleteAsync(int id);
}
