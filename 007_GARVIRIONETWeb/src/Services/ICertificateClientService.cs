/*
 * Declares certificate operations for the web client: list, fetch, create, update and delete, plus
 * RenewAsync, which takes only an id and answers a nullable certificate DTO.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services
{
    public interface ICertificateClientService
    {
        Task<IEnumerable<CertificateDto>> GetAllAsync();
        Task<CertificateDto?> GetByIdAsync(int id);
        Task<CertificateDto?> CreateAsync(CreateCertificateDto dto);
        Task<CertificateDto?> RenewAsync(int id);
        Task<bool> UpdateAsync(int id, UpdateCertificateDto dto);
        Task<bool> DeleteAsync(int id);
    }
}
