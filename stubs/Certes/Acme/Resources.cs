// Stands in for the Certes ACME client library: the ACME resources (RFC 8555 §7.1) read from the server.
using System.Text.Json.Serialization;

namespace Certes.Acme.Resource;

/// <summary>Order states (RFC 8555 §7.1.6).</summary>
public enum OrderStatus { Pending, Ready, Processing, Valid, Invalid }

/// <summary>Authorization states.</summary>
public enum AuthorizationStatus { Pending, Valid, Invalid, Deactivated, Expired, Revoked }

/// <summary>Challenge states.</summary>
public enum ChallengeStatus { Pending, Processing, Valid, Invalid }

/// <summary>
/// An ACME order.
/// </summary>
public class Order
{
	/// <summary>Order state.</summary>
	public OrderStatus? Status { get; set; }

	[JsonInclude] internal List<Identifier> Identifiers { get; set; } = new();
	[JsonInclude] internal List<Uri> Authorizations { get; set; } = new();
	[JsonInclude] internal Uri? Finalize { get; set; }
	[JsonInclude] internal Uri? Certificate { get; set; }
	[JsonInclude] internal AcmeError? Error { get; set; }
}

/// <summary>
/// An ACME authorization for one identifier.
/// </summary>
public class Authorization
{
	/// <summary>The identifier (domain) authorized.</summary>
	public Identifier? Identifier { get; set; }

	/// <summary>Authorization state.</summary>
	public AuthorizationStatus? Status { get; set; }

	/// <summary>Challenges offered for it.</summary>
	public IList<Challenge>? Challenges { get; set; }
}

/// <summary>
/// An identifier (type dns).
/// </summary>
public class Identifier
{
	/// <summary>The domain name.</summary>
	public string? Value { get; set; }

	[JsonInclude] internal string? Type { get; set; }
}

/// <summary>
/// A challenge of an authorization.
/// </summary>
public class Challenge
{
	/// <summary>Challenge state.</summary>
	public ChallengeStatus? Status { get; set; }

	/// <summary>Why validation failed.</summary>
	public AcmeError? Error { get; set; }

	[JsonInclude] internal string? Type { get; set; }
	[JsonInclude] internal Uri? Url { get; set; }
	[JsonInclude] internal string? Token { get; set; }
}

/// <summary>
/// An ACME problem document (RFC 7807).
/// </summary>
public class AcmeError
{
	/// <summary>Problem type URN.</summary>
	public string? Type { get; set; }

	/// <summary>Human-readable detail.</summary>
	public string? Detail { get; set; }
}
