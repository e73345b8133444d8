/*
 * Declares the web client's access-list operations: list, fetch by id, create, update and delete,
 * where update and delete answer a success bool.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services
{
    public interface IAccessListClientService
    {
        Task<IEnumerable<AccessListDto>> GetAllAsync();
        Task<AccessListDto?> GetByIdAsync(int id);
        Task<AccessListDto?> CreateAsync(CreateAccessListDto dto);
        Task<bool> UpdateAsync(int id, UpdateAccessListDto dto);
        Task<bool> DeleteAsync(int id);
    }
}
