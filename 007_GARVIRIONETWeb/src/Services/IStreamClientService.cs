/*
 * Declares asynchronous create, read, update and delete operations for streams; single reads and
 * creation return nullable DTOs, while update and delete return booleans.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services;

public interface IStreamClientService
{
    Task<IEnumerable<StreamDto>> GetAllAsync();
    Task<StreamDto?> GetByIdAsync(int id);
    Task<StreamDto?> CreateAsync(CreateStreamDto dto);
    Task<bool> UpdateAsync(int id, UpdateStreamDto dto);
    Task<bool> DeleteAsync(int id);
}
