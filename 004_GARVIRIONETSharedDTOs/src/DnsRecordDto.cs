/*
 * Carries one DNS record, naming its proxy host and provider by id and name, with sync status,
 * last error and retries.
 */
namespace GARVIRIO.NET.Shared.DTOs;

public record DnsRecordDto(
    int Id,
    int ProxyHostId,
    string ProxyHostName,
    int DnsProviderConfigId,
    string DnsProviderName,
    string Hostname,
    string Zone,
    string RecordType,
    string RecordValue,
    int Ttl,
    string SyncStatus,
    string? LastError,
    DateTime? LastSyncedAt,
    int RetryCount,
    DateTime CreatedAt);
