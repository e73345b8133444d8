namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Represents the overall status of the DNS integration system.
/// </summary>
/// <param name="IsEnabled">Indicates whether DNS integration is enabled.</param>
/// <param name="ActiveProviderId">The ID of the currently active DNS provider.</param>
/// <param name="ActiveProviderName">The name of the currently active DNS provider.</param>
/// <param name="ActiveProviderType">The type of the currently active DNS provider.</param>
/// <param name="TotalManagedRecords">Total number of managed DNS records.</param>
/// <param name="SyncedRecords">Number of successfully synced records.</param>
/// <param name="FailedRecords">Number of failed synced records.</param>
/// <param name="PendingRecords">Number of records awaiting synchronization.</param>
public record DnsIntegrationStatusDto(
    bool IsEnabled,
    int? ActiveProviderId,
    string? ActiveProviderName,
    string? ActiveProviderType,
    int TotalManagedRecords,
    int SyncedRecords,
    int FailedRecords,
    int PendingRecords
);
