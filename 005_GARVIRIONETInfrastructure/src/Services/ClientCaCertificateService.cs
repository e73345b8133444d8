/*
 * Writes each client CA certificate PEM to its own ca-{id}.pem file in a cacerts folder under the
 * configured cert root, and deletes that file on request. After each save or delete, it rebuilds
 * one shared bundle by joining the remaining per-CA files. Errors while rebuilding are only logged
 * as warnings and are never passed to the caller, but a failed write in the save path does
 * propagate.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text;

namespace GARVIRIO.NET.Infrastructure.Services;

public class ClientCaCertificateService : Core.Interfaces.IClientCaCertificateService
{
    private readonly IConfiguration configuration;
    private readonly ILogger<ClientCaCertificateService> logger;
    private readonly string certPath;

    public ClientCaCertificateService(IConfiguration configuration, ILogger<ClientCaCertificateService> logger)
    {
        this.configuration = configuration;
        this.logger = logger;
        // Same root and default as CertificateService, so the per-CA files sit beside the garvirio-{id}
        // directories.
        certPath = configuration["Nginx:CertPath"] ?? "/etc/letsencrypt/live";
    }

    /// <summary>
    /// Save a client CA certificate PEM to cert/cacerts/ca-{id}.pem
    /// </summary>
    public async Task SaveClientCaCertificateFilesAsync(GARVIRIO.NET.Core.Entities.ClientCaCertificate ca)
    {
        var cacertsDir = Path.Combine(certPath, "cacerts");
        Directory.CreateDirectory(cacertsDir);

        var filePath = Path.Combine(cacertsDir, $"ca-{ca.Id}.pem");
        // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the PEM
        // header.
        await File.WriteAllTextAsync(filePath, ca.CaCertificatePem, new UTF8Encoding(false));

        logger.LogInformation("Client CA certificate files saved to {FilePath}", filePath);

        // The rebuild runs after the write so the bundle includes the new file; if the write
        // throws, the rebuild is skipped.
        await RebuildLegacyClientCaBundleAsync();
    }

    /// <summary>
    /// Delete the PEM file cert/cacerts/ca-{id}.pem if it exists
    /// </summary>
    public async Task DeleteClientCaCertificateFilesAsync(int id)
    {
        var filePath = Path.Combine(certPath, "cacerts", $"ca-{id}.pem");

        // A missing file is not an error, and a failed delete is only logged, so the rebuild below
        // runs in every case.
        if (File.Exists(filePath))
        {
            try
            {
                File.Delete(filePath);
                logger.LogInformation("Client CA certificate files deleted from {FilePath}", filePath);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to delete client CA certificate files from {FilePath}", filePath);
            }
        }

        await RebuildLegacyClientCaBundleAsync();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Regenerate the legacy shared Client CA bundle file from the per-CA PEM files under
    /// cert/cacerts/. This keeps the old global bundle path updated for existing load
    /// balancers while virtual servers now also have their own per-virtual-server bundles.
    /// </summary>
    private async Task RebuildLegacyClientCaBundleAsync()
    {
        try
        {
            var cacertsDir = Path.Combine(certPath, "cacerts");
            var bundlePath = configuration["Nginx:LegacyClientCaBundlePath"] ?? "/etc/nginx/ssl/ca-bundle.crt";

            // When the cacerts folder does not exist yet, any existing bundle file is left as it
            // is.
            if (!Directory.Exists(cacertsDir))
            {
                return;
            }

            // Ordinal sorting gives a stable bundle order by file name, for example ca-10.pem
            // before ca-2.pem because '1' sorts before '2'.
            var pemFiles = Directory.GetFiles(cacertsDir, "ca-*.pem")
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();

            var bundleBuilder = new StringBuilder();
            foreach (var pemFile in pemFiles)
            {
                var content = await File.ReadAllTextAsync(pemFile);
                // Blank files are skipped, and AppendLine adds a line break after each kept file
                // so neighbouring PEM blocks stay apart.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    bundleBuilder.AppendLine(content);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(bundlePath)!);
            var bundle = bundleBuilder.ToString();
            // When no non-blank CA files remain, the old bundle is deleted instead of being
            // rewritten empty, so it no longer lists removed CAs.
            if (string.IsNullOrWhiteSpace(bundle))
            {
                if (File.Exists(bundlePath))
                {
                    File.Delete(bundlePath);
                    logger.LogInformation("Removed stale legacy Client CA bundle {BundlePath}", bundlePath);
                }
                return;
            }

            await File.WriteAllTextAsync(bundlePath, bundle, new UTF8Encoding(false));

            logger.LogInformation("Rebuilt legacy Client CA bundle {BundlePath} from {Count} CA file(s)",
                bundlePath, pemFiles.Count);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to rebuild legacy Client CA bundle (non-fatal)");
        }
    }
}
