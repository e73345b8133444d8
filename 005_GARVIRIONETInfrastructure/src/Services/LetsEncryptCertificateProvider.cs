using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Let's Encrypt certificate provider implementation using ACME v2 protocol
/// </summary>
public class LetsEncryptCertificateProvider : ICertificateProvider
{
	private readonly ILogger<LetsEncryptCertificateProvider> logger;
	private readonly IConfiguration configuration;
	private readonly SignalRPeerManager peerManager;

	/// <summary>
	/// Type identifier for this provider
	/// </summary>
	public string ProviderType => "letsencrypt";

	/// <summary>
	/// Display name shown in UI
	/// </summary>
	public string DisplayName => "Let's Encrypt";

	/// <summary>
	/// Domain patterns this provider supports (wildcards allowed)
	/// </summary>
	public string[] SupportedDomainPatterns => new[] { "*" }; // Supports all public domains

	/// <summary>
	/// Constructor for LetsEncryptCertificateProvider
	/// </summary>
	public LetsEncryptCertificateProvider(
		ILogger<LetsEncryptCertificateProvider> logger,
		ApplicationDbContext context,
		IConfiguration configuration,
		IConfigurationSyncService syncService,
		SignalRPeerManager peerManager)
	{
		this.logger = logger;
		this.configuration = configuration;
		this.peerManager = peerManager;
		// context and syncService are unused and kept in the signature for DI compatibility.
	}

	/// <summary>
	/// Test connection to Let's Encrypt
	/// </summary>
	public async Task<TestConnectionResult> TestConnectionAsync(CertificateProviderConfig config)
	{
		try
		{
			logger.LogInformation("Testing connection to Let's Encrypt ACME servers");

			var serverUri = config.UseStaging
				? WellKnownServers.LetsEncryptStagingV2
				: WellKnownServers.LetsEncryptV2;

			var acme = new AcmeContext(serverUri);

			// Try to get account info (this tests the connection)
			await acme.NewAccount(config.AcmeEmail ?? "admin@company.example", true);

			logger.LogInformation("Successfully connected to Let's Encrypt ({Environment})",
				config.UseStaging ? "staging" : "production");

			return TestConnectionResult.Successful(
				$"Connected to Let's Encrypt {(config.UseStaging ? "staging" : "production")} environment");
		} catch(Exception ex)
		{
			logger.LogError(ex, "Failed to connect to Let's Encrypt");
			return TestConnectionResult.Failed(ex.Message);
		}
	}

	/// <summary>
	/// Request a new certificate from Let's Encrypt
	/// </summary>
	public async Task<CertificateRequestResult> RequestCertificateAsync(CertificateRequestData request)
	{
		try
		{
			this.logger.LogInformation("Requesting Let's Encrypt certificate for domains: {Domains}",
				string.Join(", ", request.Domains ?? Array.Empty<string>()));

			// Null or empty domain lists fail before any contact with the ACME server. The log
			// line above already tolerates null.
			if (request.Domains == null || request.Domains.Length == 0)
			{
				return CertificateRequestResult.Failed("No domains specified");
			}

			// Validate email from request or fallback to configuration
			var acmeEmail = request.AcmeEmail ?? this.configuration["LetsEncrypt:Email"];
			if (string.IsNullOrWhiteSpace(acmeEmail))
			{
				return CertificateRequestResult.Failed("ACME email is required for Let's Encrypt certificates");
			}

			// Determine staging vs production
			var useStaging = request.UseStaging ||
							 this.configuration.GetValue<bool>("LetsEncrypt:UseStaging", defaultValue: false);
			var acmeUri = useStaging ? WellKnownServers.LetsEncryptStagingV2 : WellKnownServers.LetsEncryptV2;

			var config = request.Config;
			// Reuse a previously registered ACME account when one is stored on the
			// provider configuration. Let's Encrypt caps new account registrations
			// per IP (10 per 3h per IP), so registering a fresh account on every renewal
			// would exhaust the limit quickly. See CertificateProviderConfig.AcmeAccountKey
			// /AcmeAccountUri.
			var acme = await this.ResolveAcmeContextAsync(acmeUri, acmeEmail, config);

			// Create order for domains
			var order = await acme.NewOrder(request.Domains);
			// Tracks only the files actually written, so both cleanup paths remove exactly those
			// and their matching tokens.
			var challengeFiles = new List<string>();

			try
			{
				// Process each domain authorization
				var authzList = await order.Authorizations();
				foreach (var authz in authzList)
				{
					var httpChallenge = await authz.Http();
					var keyAuthz = httpChallenge.KeyAuthz;

					// Proxy container serves /.well-known/acme-challenge from this directory via Docker volume
					const string wellKnownPath = "/var/www/html/.well-known/acme-challenge";
					Directory.CreateDirectory(wellKnownPath);
					// The token is the file name, and Path.GetFileName recovers it later for the
					// removal broadcast.
					var challengeFile = Path.Combine(wellKnownPath, httpChallenge.Token);
					await File.WriteAllTextAsync(challengeFile, keyAuthz);
					challengeFiles.Add(challengeFile);

					this.logger.LogInformation("HTTP-01 Challenge token: {Token}", httpChallenge.Token);

					// Broadcast challenge to cluster peers via SignalR
					// CRITICAL for multi-node setups: solve() may run on a different node
					// than the one serving the ACME challenge to Let's Encrypt
					try
					{
						await this.peerManager.BroadcastAcmeChallengeAsync(httpChallenge.Token, keyAuthz);
						this.logger.LogInformation("ACME challenge broadcasted to cluster peers");
					}
					catch (Exception broadcastEx)
					{
						// Log but don't fail - challenge might be served locally
						this.logger.LogWarning(broadcastEx, "Failed to broadcast ACME challenge to peers");
					}

					try
					{
						// Validate only asks the server to start checking and does not wait for
						// the result. WaitForOrderAsync does the waiting, so challenge files must
						// stay in place until the order leaves Pending.
						await httpChallenge.Validate();
						this.logger.LogInformation("Challenge validation initiated for token: {Token}",
							httpChallenge.Token);
					} catch(OperationCanceledException tce)
					{
						this.logger.LogError(tce,
							"Challenge validation request timeout for token: {Token}",
							httpChallenge.Token);
						throw new InvalidOperationException(
							 $"Let's Encrypt challenge validation request timeout for {httpChallenge.Token}",
							tce);
					}
				}
			}
			catch(Exception ex) when(ex is not OperationCanceledException)
			{
				this.logger.LogError(ex,
					"Error during challenge setup. Cleaning up challenge files...");

				// Cleanup all challenge files on error
				foreach(var challengeFile in challengeFiles)
				{
					try
					{
						if(File.Exists(challengeFile))
						{
							File.Delete(challengeFile);
							// On this error path a removal is broadcast only if the file still
							// existed locally. The success path broadcasts for every tracked
							// token.
							var token = Path.GetFileName(challengeFile);

							// Broadcast challenge removal to cluster peers
							try
							{
								await peerManager.BroadcastAcmeChallengeRemovalAsync(token);
							}
							catch (Exception broadcastEx)
							{
								this.logger.LogWarning(broadcastEx, "Failed to broadcast ACME challenge removal to peers");
							}
						}
					}
					catch(Exception cleanupEx)
					{
						this.logger.LogWarning(cleanupEx, "Failed to cleanup challenge file: {Path}", challengeFile);
					}
				}
				// The rethrow lands in the outer catch, which turns it into a Failed result.
				throw;
			}

			// Poll order status until the challenges have been validated
			var finalOrder = await this.WaitForOrderAsync(order);
			// Ready means every authorization passed but no certificate exists yet, so Generate
			// still has to finalize. Valid is also accepted.
			if(finalOrder.Status != OrderStatus.Valid && finalOrder.Status != OrderStatus.Ready)
			{
				throw new InvalidOperationException(
					 $"Order validation failed with status: {finalOrder.Status}");
			}

			// Generate certificate key and CSR
			var privateKey = KeyFactory.NewKey(KeyAlgorithm.ES256);
			CertificateChain certChain;

			try
			{
				// Wrap Generate in try-catch to capture ACME errors (AcmeException inherits from Exception)
				certChain = await order.Generate(new CsrInfo
				{
					CountryName = "US",
					State = "State",
					Locality = "City",
					Organization = "Organization",
					OrganizationUnit = "IT",
					CommonName = request.Domains[0]
				}, privateKey);
			}
			catch(AcmeException acmeEx)
			{
				this.logger.LogError(acmeEx, "ACME error during order.Generate");
				throw new InvalidOperationException(
					 $"Let's Encrypt certificate generation failed: {acmeEx.Message}",
					acmeEx);
			}

			// Convert Let's Encrypt PEM to certificate data
			var certBytes = System.Text.Encoding.UTF8.GetBytes(certChain.Certificate.ToPem());
			var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certBytes);

			// Cleanup challenge files from disk AND cluster peers
			foreach (var challengeFile in challengeFiles)
			{
				try
				{
					if (File.Exists(challengeFile))
					{
						File.Delete(challengeFile);
					}
					var token = Path.GetFileName(challengeFile);

					// Broadcast challenge removal to cluster peers
					try
					{
						await peerManager.BroadcastAcmeChallengeRemovalAsync(token);
					}
					catch (Exception broadcastEx)
					{
						this.logger.LogWarning(broadcastEx, "Failed to broadcast ACME challenge removal to peers");
					}
				}
				catch (Exception cleanupEx)
				{
					this.logger.LogWarning(cleanupEx, "Failed to cleanup challenge file: {Path}", challengeFile);
				}
			}

			this.logger.LogInformation("Successfully obtained Let's Encrypt certificate. Expires: {ExpiryDate}",
				cert.NotAfter);

			var certPem = certChain.Certificate.ToPem();
			var keyPem = privateKey.ToPem();
			// Only issuers are joined here, newline-separated. The leaf certificate is returned
			// separately as certPem.
			var issuerPem = string.Join("\n",
				certChain.Issuers.Select(i => i.ToPem()));
			var expiryDate = (DateTime?)cert.NotAfter;
			var orderUri = order.Location?.ToString();

			// The account URL is returned as provider metadata.
			var account = await acme.Account();

			return CertificateRequestResult.Successful(
				certPem: certPem,
				keyPem: keyPem,
				issuerChainPem: issuerPem,
				expiryDate: expiryDate,
				externalId: orderUri,
				providerMetadata: account.Location?.ToString());
		}
		catch(Exception ex)
		{
			this.logger.LogError(ex, "Failed to request Let's Encrypt certificate");
			// Every failure, including timeouts and ACME errors, is reported as a Failed result
			// with the exception message instead of being thrown.
			return CertificateRequestResult.Failed(ex.Message);
		}
	}

	/// <summary>
	/// Renew an expiring certificate
	/// </summary>
	public async Task<CertificateRequestResult> RenewCertificateAsync(Certificate certificate)
	{
		this.logger.LogInformation("Renewing Let's Encrypt certificate {CertificateId}", certificate.Id);

		// Create request from existing certificate metadata
		var request = new CertificateRequestData
		{
			Domains = certificate.DomainNames,
			Config = certificate.CertificateProviderConfig,
			AcmeEmail = certificate.AcmeEmail,
			UseStaging = certificate.CertificateProviderConfig?.UseStaging ?? false,
			Metadata = certificate.ProviderMetadata
		};

		// Request new certificate
		return await this.RequestCertificateAsync(request);
	}

	/// <summary>
	/// Revoke a certificate (optional for Let's Encrypt)
	/// </summary>
	public async Task<bool> RevokeCertificateAsync(Certificate certificate)
	{
		this.logger.LogInformation("Certificate revocation not yet implemented for Let's Encrypt");
		await Task.CompletedTask;
		return false;
	}

	/// <summary>
	/// Check if this provider supports a domain
	/// </summary>
	public bool IsDomainSupported(string domain)
	{
		// Let's Encrypt supports all publicly resolvable domains
		return true;
	}

	/// <summary>
	/// Poll order status asynchronously, with exponential backoff and timeout
	/// </summary>
	/// <param name="order">Let's Encrypt order context</param>
	/// <param name="maxAttempts">Maximum polling attempts (default 30 = ~2.5 minutes)</param>
	/// <returns>Final order object</returns>
	private async Task<Order> WaitForOrderAsync(IOrderContext order, int maxAttempts = 30)
	{
		// Delays run 1s, 2s, 4s, then 5s for every later attempt. With 30 attempts that is 1 + 2 +
		// 4 + 27 × 5 = 142 seconds of waiting, plus request time, before the TimeoutException.
		var delayMs = 1000; // Start with 1 second
		for(var i = 0; i < maxAttempts; i++)
		{
			try
			{
				var orderRes = await order.Resource();
				this.logger.LogInformation("Order status attempt {Attempt}: {Status}", i + 1, orderRes.Status);

				// Accept Ready status - challenges completed but certificate not yet generated
				// Ready status means all challenges passed and we can call Generate()
				if (orderRes.Status == OrderStatus.Ready || orderRes.Status == OrderStatus.Valid)
				{
					this.logger.LogInformation("Order reached {Status} status on attempt {Attempt}",
						orderRes.Status, i + 1);
					return orderRes;
				}

				if(orderRes.Status == OrderStatus.Invalid)
				{
					// Fetch authorization details for the actual failure reason
					var errorDetails = await this.GetOrderErrorDetailsAsync(order);
					this.logger.LogError("Order is Invalid. ACME error details: {Details}", errorDetails);
					throw new InvalidOperationException(
						 $"Order validation failed: {errorDetails}");
				}

				if(orderRes.Status == OrderStatus.Pending)
				{
					// Still pending, wait and retry
					this.logger.LogInformation("Order still pending on attempt {Attempt}. Waiting {DelayMs}ms before retry",
						i + 1, delayMs);
				}
			} catch(Exception ex) when(ex is not InvalidOperationException)
			{
				this.logger.LogWarning(ex,
					"Error checking order status on attempt {Attempt}", i + 1);
			}

			// Wait before polling again (exponential backoff: 1s, 2s, 4s, 5s, 5s...)
			await Task.Delay(delayMs);
			delayMs = Math.Min(delayMs * 2, 5000); // Cap at 5 seconds
		}

		throw new TimeoutException($"Timeout waiting for order validation after {maxAttempts} attempts");
	}

	/// <summary>
	/// Retrieve detailed ACME error information from failed authorizations
	/// </summary>
	private async Task<string> GetOrderErrorDetailsAsync(IOrderContext order)
	{
		try
		{
			var authzList = await order.Authorizations();
			var errors = new List<string>();

			foreach (var authz in authzList)
			{
				var authzRes = await authz.Resource();

				if (authzRes.Status == AuthorizationStatus.Invalid)
				{
					var domain = authzRes.Identifier?.Value ?? "unknown";

					// Get challenge error details
					var failedChallenge = authzRes.Challenges?.FirstOrDefault(c => c.Status == ChallengeStatus.Invalid);
					if (failedChallenge?.Error != null)
					{
						var error = failedChallenge.Error;
						errors.Add($"{domain}: [{error.Type}] {error.Detail}");
						continue;
					}

					errors.Add($"{domain}: challenge failed (no error detail)");
				}
			}

			// Falls back to a generic hint when no authorization is marked Invalid.
			return errors.Count > 0
				? string.Join("; ", errors)
				: "Check ACME challenge accessibility (no detail available)";
		}
		catch (Exception ex)
		{
			logger.LogWarning(ex, "Failed to retrieve ACME order error details");
			return "Check ACME challenge accessibility";
		}
	}

	/// <summary>
	/// Resolves an ACME context reusing a previously registered account when one
	/// is stored on the provider configuration.
	/// </summary>
	/// <remarks>
	/// Let's Encrypt enforces strict rate limits on account registrations (10 new
	/// accounts per IP per 3h). Registering a fresh account on every certificate
	/// request would exhaust that limit. Storing the account key on the provider
	/// configuration lets us re-open the same ACME account on subsequent renewals,
	/// avoiding repeated registrations.
	/// </remarks>
	public virtual async Task<IAcmeContext> ResolveAcmeContextAsync(
		Uri acmeUri,
		string acmeEmail,
		CertificateProviderConfig? config)
	{
		if (config != null && !string.IsNullOrEmpty(config.AcmeAccountKey))
		{
			logger.LogInformation(
				"Reusing stored ACME account {AccountUri} from provider config {ConfigId}",
				config.AcmeAccountUri ?? "(uri unknown)", config.Id);
			// The stored key opens the existing account without calling NewAccount, so the email
			// on this request is not sent to the server.
			var storedKey = KeyFactory.FromPem(config.AcmeAccountKey);
			return CreateAcmeContext(acmeUri, storedKey);
		}

		if (config == null)
		{
			logger.LogWarning(
				"No certificate provider configuration linked to this request - a new ACME account will be registered and cannot be reused. Let's Encrypt allows only 10 new account registrations per IP per 3 hours.");
		}

		// With a null key, AcmeContext creates its own account key. That key is read back through
		// acme.AccountKey after registration.
		var acme = CreateAcmeContext(acmeUri, null);
		var account = await acme.NewAccount(email: acmeEmail, termsOfServiceAgreed: true);

		// Persist the freshly generated account so future renewals can reuse it instead
		// of hitting the registration rate limit again.
		if (config != null)
		{
			// Only the passed config object is updated here and nothing is saved. Later requests
			// reuse this account only if the caller persists AcmeAccountKey and AcmeAccountUri.
			config.AcmeAccountKey = acme.AccountKey.ToPem();
			config.AcmeAccountUri = account.Location?.ToString();
			logger.LogInformation(
				"Registered new ACME account {AccountUri} for provider config {ConfigId}; it will be reused for subsequent certificate requests",
				config.AcmeAccountUri ?? "(uri unknown)", config.Id);
		}

		return acme;
	}

	/// <summary>
	/// Factory method for obtaining an IAcmeContext instance.
	/// Extracted as virtual for unit-test seam.
	/// </summary>
	protected virtual IAcmeContext CreateAcmeContext(Uri acmeUri, IKey? accountKey)
	{
		if (accountKey != null)
		{
			return new AcmeContext(acmeUri, accountKey);
		}
		return new AcmeContext(acmeUri);
	}
}
