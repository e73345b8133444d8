/*
 * Declares the DNS integration client contract in three groups: DNS provider management with
 * activation, connection tests, and zone, status and managed-record queries. Connection tests and
 * zone listing each have two overloads. One works on a stored or active provider, and the other
 * works on unsaved settings carried in a TestDnsProviderConnectionDto.
 */
using GARVIRIO.NET.Shared.DTOs;

namespace GARVIRIO.NET.Web.Services
{
    public interface IDnsClientService
    {
        // Provider management
        Task<IEnumerable<DnsProviderDto>> GetProvidersAsync();
        Task<DnsProviderDto?> GetProviderByIdAsync(int id);
        Task<DnsProviderDto?> CreateProviderAsync(CreateDnsProviderDto dto);
        Task<bool> UpdateProviderAsync(int id, UpdateDnsProviderDto dto);
        Task<bool> DeleteProviderAsync(int id);
        Task<bool> ActivateProviderAsync(int id);

        // Connection testing
        Task<DnsTestResult?> TestProviderConnectionAsync(int id);
        /// <summary>
        /// Tests the settings passed in the DTO instead of those of a stored provider chosen by id.
        /// </summary>
        Task<DnsTestResult?> TestProviderConnectionAsync(TestDnsProviderConnectionDto dto);

        // Zone & record management
        Task<DnsZoneListDto?> ListZonesAsync();
        /// <summary>
        /// Lists zones with unsaved connection settings; the overload above uses the active provider.
        /// </summary>
        Task<DnsZoneListDto?> ListZonesAsync(TestDnsProviderConnectionDto dto);
        Task<DnsIntegrationStatusDto?> GetStatusAsync();
        Task<IEnumerable<DnsRecordDto>?> GetManagedRecordsAsync(int? proxyHostId = null);
        Task<DnsSyncResult?> SyncProxyHostRecordsAsync(int proxyHostId);
    }
}
