// Stands in for the Certes ACME client library: account and certificate keys (ES256 only).
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Certes;

/// <summary>
/// Key algorithms a key can be made with.
/// </summary>
public enum KeyAlgorithm
{
	/// <summary>ECDSA on P-256 with SHA-256.</summary>
	ES256
}

/// <summary>
/// A private key that can be written as PEM.
/// </summary>
public interface IKey
{
	/// <summary>
	/// Writes the private key as PKCS#8 PEM.
	/// </summary>
	string ToPem();
}

/// <summary>
/// Makes and reads keys.
/// </summary>
public static class KeyFactory
{
	/// <summary>
	/// Makes a new key.
	/// </summary>
	public static IKey NewKey(KeyAlgorithm algorithm) => new EcKey(ECDsa.Create(ECCurve.NamedCurves.nistP256));

	/// <summary>
	/// Reads a key from PEM.
	/// </summary>
	public static IKey FromPem(string pem)
	{
		var ecdsa = ECDsa.Create();
		ecdsa.ImportFromPem(pem);
		return new EcKey(ecdsa);
	}
}

/// <summary>
/// A P-256 key: signs JWS and CSRs, and gives its JWK and RFC 7638 thumbprint.
/// </summary>
internal sealed class EcKey(ECDsa ecdsa) : IKey
{
	/// <summary>The key itself.</summary>
	public ECDsa Ecdsa => ecdsa;

	/// <inheritdoc />
	public string ToPem() => ecdsa.ExportPkcs8PrivateKeyPem();

	/// <summary>The public key as a JWK, members in the lexical order RFC 7638 wants.</summary>
	public SortedDictionary<string, string> Jwk
	{
		get
		{
			var p = ecdsa.ExportParameters(false);
			return new(StringComparer.Ordinal) { ["crv"] = "P-256", ["kty"] = "EC", ["x"] = Base64Url.EncodeToString(p.Q.X!), ["y"] = Base64Url.EncodeToString(p.Q.Y!) };
		}
	}

	/// <summary>base64url(SHA-256 of the JWK's canonical JSON).</summary>
	public string Thumbprint => Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(
		"{" + string.Join(",", this.Jwk.Select(m => $"\"{m.Key}\":\"{m.Value}\"")) + "}")));

	/// <summary>ES256 signature (r||s).</summary>
	public byte[] Sign(byte[] data) => ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
}

