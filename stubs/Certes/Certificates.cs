// Stands in for the Certes ACME client library: CSR data, the certificate chain, the HTTP-01 and finalize helpers, AcmeException.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Certes.Acme;
using Certes.Acme.Resource;

namespace Certes;

/// <summary>
/// Subject fields of the certificate signing request.
/// </summary>
public class CsrInfo
{
	/// <summary>C</summary>
	public string? CountryName { get; set; }
	/// <summary>ST</summary>
	public string? State { get; set; }
	/// <summary>L</summary>
	public string? Locality { get; set; }
	/// <summary>O</summary>
	public string? Organization { get; set; }
	/// <summary>OU</summary>
	public string? OrganizationUnit { get; set; }
	/// <summary>CN</summary>
	public string? CommonName { get; set; }
}

/// <summary>
/// One PEM certificate of a chain.
/// </summary>
public sealed class PemCertificate(string pem)
{
	/// <summary>The certificate as PEM.</summary>
	public string ToPem() => pem;
}

/// <summary>
/// An issued certificate and the certificates that issued it.
/// </summary>
public class CertificateChain(PemCertificate certificate, IList<PemCertificate> issuers)
{
	/// <summary>The leaf certificate.</summary>
	public PemCertificate Certificate => certificate;

	/// <summary>The issuer certificates, nearest first.</summary>
	public IList<PemCertificate> Issuers => issuers;
}

/// <summary>
/// An error answer from the ACME server.
/// </summary>
public class AcmeException(string message) : Exception(message);

/// <summary>
/// Helpers over the ACME contexts.
/// </summary>
public static class AcmeContextExtensions
{
	/// <summary>
	/// The authorization's HTTP-01 challenge.
	/// </summary>
	public static async Task<IChallengeContext> Http(this IAuthorizationContext authorization)
	{
		var context = (AuthorizationContext)authorization;
		var challenge = (await context.Resource()).Challenges?.FirstOrDefault(c => c.Type == "http-01")
			?? throw new AcmeException("The authorization offers no http-01 challenge");
		return new ChallengeContext(context.Acme, challenge.Url!, challenge.Token!);
	}

	/// <summary>
	/// Finalizes a ready order with a CSR for its names signed by <paramref name="key"/>, waits until it is valid
	/// and downloads the certificate chain.
	/// </summary>
	public static async Task<CertificateChain> Generate(this IOrderContext order, CsrInfo csr, IKey key)
	{
		var context = (OrderContext)order;
		var resource = await order.Resource();
		if (resource.Status == OrderStatus.Ready)
		{
			var subject = new X500DistinguishedNameBuilder();
			void Add(string? value, Action<string> add) { if (!string.IsNullOrEmpty(value)) add(value); }
			Add(csr.CountryName, v => subject.AddCountryOrRegion(v));
			Add(csr.State, v => subject.AddStateOrProvinceName(v));
			Add(csr.Locality, v => subject.AddLocalityName(v));
			Add(csr.Organization, v => subject.AddOrganizationName(v));
			Add(csr.OrganizationUnit, v => subject.AddOrganizationalUnitName(v));
			Add(csr.CommonName, v => subject.AddCommonName(v));
			var request = new CertificateRequest(subject.Build(), ((EcKey)key).Ecdsa, HashAlgorithmName.SHA256);
			var names = new SubjectAlternativeNameBuilder();
			resource.Identifiers.ForEach(i => names.AddDnsName(i.Value!));
			request.CertificateExtensions.Add(names.Build());
			resource = (await context.Acme.PostAsync(resource.Finalize!,
				new { csr = Base64Url.EncodeToString(request.CreateSigningRequest()) })).As<Order>();
		}

		for (var attempt = 0; resource.Status is OrderStatus.Processing or OrderStatus.Ready && attempt < 120; attempt++)
		{
			await Task.Delay(500);
			resource = await order.Resource();
		}

		if (resource.Status != OrderStatus.Valid || resource.Certificate == null)
		{
			throw new AcmeException($"Order {order.Location} is {resource.Status}: {resource.Error?.Detail ?? "no certificate"}");
		}

		var pem = (await context.Acme.PostAsync(resource.Certificate, null)).Body;
		var certificates = Regex.Matches(pem, "-----BEGIN CERTIFICATE-----.+?-----END CERTIFICATE-----", RegexOptions.Singleline)
			.Select(m => new PemCertificate(m.Value + "\n")).ToList();
		if (certificates.Count == 0)
		{
			throw new AcmeException($"No certificate in the answer from {resource.Certificate}");
		}

		return new CertificateChain(certificates[0], certificates.Skip(1).ToList());
	}
}
