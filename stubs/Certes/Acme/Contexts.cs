// Stands in for the Certes ACME client library: directory addresses and the account, order, authorization and challenge contexts.
using Certes.Acme.Resource;

namespace Certes.Acme;

/// <summary>
/// The Let's Encrypt directory addresses. Each one is read from an environment variable when set
/// (ACME_DIRECTORY_URL, ACME_STAGING_DIRECTORY_URL; here pebble on 127.0.0.1), else the real one.
/// </summary>
public static class WellKnownServers
{
	/// <summary>Production directory.</summary>
	public static Uri LetsEncryptV2 => new(Environment.GetEnvironmentVariable("ACME_DIRECTORY_URL") is { Length: > 0 } url
		? url : "https://acme-v02.api.letsencrypt.org/directory");

	/// <summary>Staging directory.</summary>
	public static Uri LetsEncryptStagingV2 => new(Environment.GetEnvironmentVariable("ACME_STAGING_DIRECTORY_URL") is { Length: > 0 } url
		? url : "https://acme-staging-v02.api.letsencrypt.org/directory");
}

/// <summary>An ACME account.</summary>
public interface IAccountContext
{
	/// <summary>The account URL.</summary>
	Uri Location { get; }
}

/// <summary>An ACME order.</summary>
public interface IOrderContext
{
	/// <summary>The order URL.</summary>
	Uri Location { get; }

	/// <summary>Fetches the order.</summary>
	Task<Order> Resource();

	/// <summary>The order's authorizations.</summary>
	Task<IEnumerable<IAuthorizationContext>> Authorizations();
}

/// <summary>An ACME authorization.</summary>
public interface IAuthorizationContext
{
	/// <summary>Fetches the authorization.</summary>
	Task<Authorization> Resource();
}

/// <summary>An ACME challenge.</summary>
public interface IChallengeContext
{
	/// <summary>The challenge token.</summary>
	string Token { get; }

	/// <summary>The key authorization: token + "." + account key thumbprint.</summary>
	string KeyAuthz { get; }

	/// <summary>Tells the server the challenge is ready to be checked; does not wait for the result.</summary>
	Task<Challenge> Validate();
}

internal sealed record AccountContext(Uri Location) : IAccountContext;

internal sealed class OrderContext(AcmeContext acme, Uri location) : IOrderContext
{
	public Uri Location => location;

	public AcmeContext Acme => acme;

	public async Task<Order> Resource() => (await acme.PostAsync(location, null)).As<Order>();

	public async Task<IEnumerable<IAuthorizationContext>> Authorizations() =>
		(await this.Resource()).Authorizations.Select(url => new AuthorizationContext(acme, url)).ToList();
}

internal sealed class AuthorizationContext(AcmeContext acme, Uri location) : IAuthorizationContext
{
	public AcmeContext Acme => acme;

	public async Task<Authorization> Resource() => (await acme.PostAsync(location, null)).As<Authorization>();
}

internal sealed class ChallengeContext(AcmeContext acme, Uri url, string token) : IChallengeContext
{
	public string Token => token;

	public string KeyAuthz => token + "." + acme.Key.Thumbprint;

	public async Task<Challenge> Validate() => (await acme.PostAsync(url, new { })).As<Challenge>();
}
