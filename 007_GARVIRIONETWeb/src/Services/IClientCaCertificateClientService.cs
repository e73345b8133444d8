/*
 * Declares client CA certificate operations: list and fetch by id, while create and delete answer
 * only a success bool.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services
{
    public interface IClientCaCertificateClientService
    {
        Task<IEnumerable<ClientCaCertificateDto>> GetAllAsync();
        Task<ClientCaCertificateDto?> GetByIdAsync(int id);
        Task<bool> CreateAsync(CreateClientCaCertificateDto dto);
        Task<bool> DeleteAsync(int id);
    }
}
