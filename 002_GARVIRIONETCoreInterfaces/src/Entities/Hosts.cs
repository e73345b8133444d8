namespace GARVIRIO.NET.Core.Entities;

/// <summary>
/// A host that answers every request with a redirect to another domain.
/// </summary>
public class RedirectionHost : BaseEntity
{
    public string[] DomainNames { get; set; } = Array.Empty<string>();
    public string ForwardScheme { get; set; } = "http";
    public string ForwardDomainName { get; set; } = string.Empty;
    public int ForwardHttpCode { get; set; } = 301;
    public bool PreservePath { get; set; }
    public bool BlockExploits { get; set; }
    public string AdvancedConfig { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public int? CertificateId { get; set; }
    public Certificate? Certificate { get; set; }
    public bool SslForced { get; set; }
    public int UserId { get; set; }
}

/// <summary>
/// A host that answers every request with 404.
/// </summary>
public class DeadHost : BaseEntity
{
    public string[] DomainNames { get; set; } = Array.Empty<string>();
    public int? CertificateId { get; set; }
    public Certificate? Certificate { get; set; }
    public bool Enabled { get; set; } = true;
    public int UserId { get; set; }
}

/// <summary>
/// An nginx stream (TCP/UDP port forward), stored in table Streams.
/// </summary>
public class StreamProxy : BaseEntity
{
    public int IncomingPort { get; set; }
    public string ForwardingHost { get; set; } = string.Empty;
    public int ForwardingPort { get; set; }

    /// <summary>
    /// "tcp" or "udp".
    /// </summary>
    public string Protocol { get; set; } = "tcp";
    public bool Enabled { get; set; } = true;
    public int UserId { get; set; }
}
