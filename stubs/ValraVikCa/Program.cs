// Stand-in for the ValraVik certificate authority HTTP service that
// 005 ValraVikCertificateProvider calls: GET /api/ca/root answers the root certificate as PEM,
// POST /api/ca/issue {domain} answers {certificate, privateKey} signed by that root.
// Every request must carry X-API-Key equal to the key given at start.
// Start: dotnet run --project stubs/ValraVikCa -- --urls http://127.0.0.1:5010 --ApiKey <key> [--DataDir <folder>]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var builder = WebApplication.CreateBuilder(args);
var apiKey = builder.Configuration["ApiKey"] ?? throw new InvalidOperationException("Start with --ApiKey <key>");
var root = LoadOrCreateRoot(builder.Configuration["DataDir"]);
var app = builder.Build();

app.Use(async (context, next) =>
{
    if (context.Request.Headers["X-API-Key"] != apiKey)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { error = "Invalid or missing API key" });
        return;
    }
    await next();
});

app.MapGet("/api/ca/root", () => Results.Text(root.ExportCertificatePem() + "\n", "application/x-pem-file"));

app.MapPost("/api/ca/issue", (IssueRequest request) =>
{
    var domain = request.Domain?.Trim().TrimEnd('.').ToLowerInvariant();
    if (string.IsNullOrEmpty(domain) || Uri.CheckHostName(domain.Replace("*.", "")) != UriHostNameType.Dns)
    {
        return Results.BadRequest(new { error = $"Invalid domain: '{request.Domain}'" });
    }

    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var csr = new CertificateRequest($"CN={domain}", key, HashAlgorithmName.SHA256);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName(domain);
    csr.CertificateExtensions.Add(san.Build());
    csr.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    csr.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
    csr.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    csr.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(csr.PublicKey, false));
    csr.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));

    var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
    var notAfter = DateTimeOffset.UtcNow.AddDays(90);
    using var leaf = csr.Create(root, notBefore, notAfter < root.NotAfter ? notAfter : root.NotAfter, RandomNumberGenerator.GetBytes(16));
    app.Logger.LogInformation("Issued certificate for {Domain}, serial {Serial}, expires {NotAfter}", domain, leaf.SerialNumber, leaf.NotAfter);
    return Results.Ok(new { certificate = leaf.ExportCertificatePem() + "\n", privateKey = key.ExportPkcs8PrivateKeyPem() + "\n" });
});

app.Run();

// The root is made at start; with a data folder it is kept there and reused on the next start.
static X509Certificate2 LoadOrCreateRoot(string? dataDir)
{
    string? certPath = null, keyPath = null;
    if (!string.IsNullOrEmpty(dataDir))
    {
        Directory.CreateDirectory(dataDir);
        certPath = Path.Combine(dataDir, "root.pem");
        keyPath = Path.Combine(dataDir, "root.key");
        if (File.Exists(certPath) && File.Exists(keyPath))
        {
            return X509Certificate2.CreateFromPemFile(certPath, keyPath);
        }
    }

    var key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
    var request = new CertificateRequest("CN=QuataDex Platform Root CA, O=ValraVik", key, HashAlgorithmName.SHA384);
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
    var root = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    if (certPath != null)
    {
        File.WriteAllText(certPath, root.ExportCertificatePem() + "\n");
        File.WriteAllText(keyPath!, key.ExportPkcs8PrivateKeyPem() + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(keyPath!, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    return root;
}

record IssueRequest(string? Domain);
