namespace GARVIRIO.NET.Core.Entities;

/// <summary>
/// An nginx access list: basic-auth users and allow/deny address rules.
/// </summary>
public class AccessList : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// nginx "satisfy any" (either auth or address) instead of "satisfy all".
    /// </summary>
    public bool SatisfyAny { get; set; }

    /// <summary>
    /// Pass the Authorization header on to the upstream.
    /// </summary>
    public bool PassAuth { get; set; }
    public string? ExternalRef { get; set; }
    public int UserId { get; set; }

    public List<AccessListAuth> Authorizations { get; set; } = new();
    public List<AccessListClient> Clients { get; set; } = new();
    public ICollection<ProxyHost> ProxyHosts { get; set; } = new List<ProxyHost>();
}

/// <summary>
/// A basic-auth user of an access list.
/// </summary>
public class AccessListAuth : BaseEntity
{
    public int AccessListId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
}

/// <summary>
/// An address rule of an access list ("allow" or "deny").
/// </summary>
public class AccessListClient : BaseEntity
{
    public int AccessListId { get; set; }
    public string Directive { get; set; } = "allow";
    public string Address { get; set; } = string.Empty;
}
