// Stands in for the Certes ACME client library: the ACME (RFC 8555) client itself, JWS-signed requests with replay nonces.
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Certes.Acme;

namespace Certes;

/// <summary>
/// An ACME server session under one account key.
/// </summary>
public interface IAcmeContext
{
	/// <summary>The account key.</summary>
	IKey AccountKey { get; }

	/// <summary>Registers an account (or finds the key's existing one).</summary>
	Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed);

	/// <summary>The account of the key, looked up on the server when not known yet.</summary>
	Task<IAccountContext> Account();

	/// <summary>Places an order for the given domain names.</summary>
	Task<IOrderContext> NewOrder(IList<string> identifiers);
}

/// <summary>
/// ACME client over HttpClient. Signs every request as flattened JWS with ES256: with the jwk for
/// newAccount, with the account URL (kid) afterwards. The server's TLS certificate is checked as
/// usual; when ACME_TRUSTED_ROOT_PEM names a PEM file, that root is also accepted as trust anchor.
/// </summary>
public class AcmeContext : IAcmeContext
{
	private static readonly HttpClient Client = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = ValidateServerCertificate });
	internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
	{
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
	};

	private readonly Uri directoryUri;
	private JsonElement? directory;
	private string? nonce;
	private Uri? accountLocation;

	/// <summary>
	/// Opens a session with the directory at <paramref name="directoryUri"/>, under <paramref name="accountKey"/> or a new key.
	/// </summary>
	public AcmeContext(Uri directoryUri, IKey? accountKey = null)
	{
		this.directoryUri = directoryUri;
		this.AccountKey = accountKey ?? KeyFactory.NewKey(KeyAlgorithm.ES256);
	}

	/// <inheritdoc />
	public IKey AccountKey { get; }

	internal EcKey Key => (EcKey)this.AccountKey;

	/// <inheritdoc />
	public async Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed)
	{
		var response = await this.PostAsync(await this.ResourceUrlAsync("newAccount"),
			new { termsOfServiceAgreed, contact = new[] { "mailto:" + email } }, useJwk: true);
		this.accountLocation = response.Location;
		return new AccountContext(this.accountLocation!);
	}

	/// <inheritdoc />
	public async Task<IAccountContext> Account()
	{
		if (this.accountLocation == null)
		{
			var response = await this.PostAsync(await this.ResourceUrlAsync("newAccount"), new { onlyReturnExisting = true }, useJwk: true);
			this.accountLocation = response.Location;
		}

		return new AccountContext(this.accountLocation!);
	}

	/// <inheritdoc />
	public async Task<IOrderContext> NewOrder(IList<string> identifiers)
	{
		var response = await this.PostAsync(await this.ResourceUrlAsync("newOrder"),
			new { identifiers = identifiers.Select(name => new { type = "dns", value = name }) });
		return new OrderContext(this, response.Location!);
	}

	/// <summary>
	/// Sends a signed POST (POST-as-GET when <paramref name="payload"/> is null), retrying on badNonce.
	/// Error answers become <see cref="AcmeException"/>.
	/// </summary>
	internal async Task<AcmeResponse> PostAsync(Uri url, object? payload, bool useJwk = false)
	{
		if (!useJwk && this.accountLocation == null)
		{
			await this.Account();
		}

		for (var attempt = 1; ; attempt++)
		{
			this.nonce ??= await this.NewNonceAsync();
			var header = new Dictionary<string, object> { ["alg"] = "ES256", ["nonce"] = this.nonce, ["url"] = url.AbsoluteUri };
			header[useJwk ? "jwk" : "kid"] = useJwk ? this.Key.Jwk : this.accountLocation!.AbsoluteUri;
			var protectedPart = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(header, JsonOptions));
			var payloadPart = payload == null ? "" : Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions));
			var signature = Base64Url.EncodeToString(this.Key.Sign(Encoding.ASCII.GetBytes(protectedPart + "." + payloadPart)));
			var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(new { @protected = protectedPart, payload = payloadPart, signature }));
			content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");

			using var response = await Client.PostAsync(url, content);
			this.nonce = response.Headers.TryGetValues("Replay-Nonce", out var nonces) ? nonces.First() : null;
			var body = await response.Content.ReadAsStringAsync();
			if (response.IsSuccessStatusCode)
			{
				return new AcmeResponse(response.Headers.Location, body);
			}

			var problem = body.TrimStart().StartsWith('{') ? JsonSerializer.Deserialize<Acme.Resource.AcmeError>(body, JsonOptions) : null;
			if (problem?.Type == "urn:ietf:params:acme:error:badNonce" && attempt < 5)
			{
				continue;
			}

			throw new AcmeException($"{problem?.Detail ?? body} ({problem?.Type ?? ((int)response.StatusCode).ToString()}, {url})");
		}
	}

	private async Task<Uri> ResourceUrlAsync(string name)
	{
		this.directory ??= JsonDocument.Parse(await Client.GetStringAsync(this.directoryUri)).RootElement;
		return new Uri(this.directory.Value.GetProperty(name).GetString()!);
	}

	private async Task<string> NewNonceAsync()
	{
		using var response = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, await this.ResourceUrlAsync("newNonce")));
		return response.Headers.GetValues("Replay-Nonce").First();
	}

	/// <summary>
	/// Accepts what the system trusts, or, for chain errors only, a chain that ends in the root named by ACME_TRUSTED_ROOT_PEM.
	/// </summary>
	private static bool ValidateServerCertificate(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
	{
		if (errors == SslPolicyErrors.None)
		{
			return true;
		}

		var rootFile = Environment.GetEnvironmentVariable("ACME_TRUSTED_ROOT_PEM");
		if (errors != SslPolicyErrors.RemoteCertificateChainErrors || certificate == null || string.IsNullOrEmpty(rootFile))
		{
			return false;
		}

		using var custom = new X509Chain();
		custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
		custom.ChainPolicy.CustomTrustStore.ImportFromPemFile(rootFile);
		custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
		if (chain != null)
		{
			custom.ChainPolicy.ExtraStore.AddRange(chain.ChainPolicy.ExtraStore);
		}

		return custom.Build(certificate);
	}
}

/// <summary>
/// A successful ACME answer: its Location header and body.
/// </summary>
internal sealed record AcmeResponse(Uri? Location, string Body)
{
	/// <summary>The body read as a resource.</summary>
	public T As<T>() => JsonSerializer.Deserialize<T>(this.Body, AcmeContext.JsonOptions)!;
}
