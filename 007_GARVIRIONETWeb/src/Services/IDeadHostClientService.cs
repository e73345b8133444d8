/*
 * Declares dead host operations for the web client: list, fetch, create returning a nullable DTO,
 * and update and delete returning a success bool.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services
{
    public interface IDeadHostClientService
    {
        Task<IEnumerable<DeadHostDto>> GetAllAsync();
        Task<DeadHostDto?> GetByIdAsync(int id);
        Task<DeadHostDto?> CreateAsync(CreateDeadHostDto dto);
        Task<bool> UpdateAsync(int id, UpdateDeadHostDto dto);
        Task<bool> DeleteAsync(int id);
    }
}
