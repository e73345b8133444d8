/*
 * Declares management of certificate provider configurations: create, read, update and delete,
 * where update returns the nullable DTO instead of a bool. It also declares a connection test from
 * a TestProviderDto and a lookup of the available provider types.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services
{
    public interface ICertificateProviderClientService
    {
        Task<IEnumerable<CertificateProviderConfigDto>?> GetAllAsync();
        Task<CertificateProviderConfigDto?> GetByIdAsync(int id);
        Task<CertificateProviderConfigDto?> CreateAsync(CreateCertificateProviderConfigDto dto);
        Task<CertificateProviderConfigDto?> UpdateAsync(int id, UpdateCertificateProviderConfigDto dto);
        Task<bool> DeleteAsync(int id);
        Task<TestConnectionResultDto?> TestConnectionAsync(TestProviderDto dto);
        Task<IEnumerable<ProviderTypeDto>?> GetAvailableTypesAsync();
    }
}
