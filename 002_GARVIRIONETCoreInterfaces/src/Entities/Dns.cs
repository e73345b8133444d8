namespace GARVIRIO.NET.Core.Entities;

/// <summary>
/// Connection settings of a DNS provider (e.g. "technitium") that proxy host records are managed in.
/// </summary>
public class DnsProviderConfig : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string ProviderType { get; set; } = "technitium";
    public bool IsEnabled { get; set; } = true;
    public bool IsActive { get; set; }
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string ApiToken { get; set; } = string.Empty;
    public string DefaultZone { get; set; } = string.Empty;
    public int DefaultTtl { get; set; } = 300;
    public string? TargetIpAddress { get; set; }
    public string? TargetIpv6Address { get; set; }
    public bool UseCname { get; set; }
    public string? DefaultCnameTarget { get; set; }
    public bool CreateAaaaRecords { get; set; }
    public string? Description { get; set; }
    public DateTime? LastTestedAt { get; set; }
    public bool? LastTestSuccess { get; set; }
    public string? LastTestError { get; set; }
}

/// <summary>
/// A DNS record created for a proxy host domain.
/// </summary>
public class DnsRecord : BaseEntity
{
    public int ProxyHostId { get; set; }
    public ProxyHost ProxyHost { get; set; } = null!;
    public int DnsProviderConfigId { get; set; }
    public DnsProviderConfig DnsProviderConfig { get; set; } = null!;
    public string Hostname { get; set; } = string.Empty;
    public string Zone { get; set; } = string.Empty;
    public string RecordType { get; set; } = string.Empty;
    public string RecordValue { get; set; } = string.Empty;
    public int Ttl { get; set; }

    /// <summary>
    /// "Pending", "Synced" or "Failed".
    /// </summary>
    public string SyncStatus { get; set; } = "Pending";
    public string? LastError { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public int RetryCount { get; set; }
}

/// <summary>
/// Outcome of one DNS provider call.
/// </summary>
public class DnsOperationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }

    public static DnsOperationResult Ok() => new() { Success = true };

    public static DnsOperationResult Fail(string errorMessage, string? errorCode = null) =>
        new() { Success = false, ErrorMessage = errorMessage, ErrorCode = errorCode };
}

/// <summary>
/// Outcome of a DNS provider call that returns data.
/// </summary>
public class DnsOperationResult<T> : DnsOperationResult
{
    public T? Data { get; set; }

    public static DnsOperationResult<T> Ok(T data) => new() { Success = true, Data = data };

    public static new DnsOperationResult<T> Fail(string errorMessage, string? errorCode = null) =>
        new() { Success = false, ErrorMessage = errorMessage, ErrorCode = errorCode };
}

/// <summary>
/// Outcome of keeping a proxy host's DNS records in step with its domains.
/// </summary>
public class DnsIntegrationResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int RecordsCreated { get; set; }
    public int RecordsUpdated { get; set; }
    public int RecordsDeleted { get; set; }
    public int RecordsFailed { get; set; }
    public List<string> Warnings { get; set; } = new();
    public List<string> Errors { get; set; } = new();

    public static DnsIntegrationResult Ok(string message) => new() { Success = true, Message = message };

    /// <summary>
    /// Nothing to do (integration off or no provider); counts as success.
    /// </summary>
    public static DnsIntegrationResult Skipped(string message) => new() { Success = true, Message = message };

    public static DnsIntegrationResult Fail(string message) => new() { Success = false, Message = message, Errors = { message } };
}

/// <summary>
/// A record as listed by a DNS provider.
/// </summary>
public class DnsRecordInfo
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public int Ttl { get; set; }
    public bool Disabled { get; set; }
}
