/*
 * Installs an X509 certificate as a trusted root on the current operating system, choosing a
 * platform path through RuntimeInformation. Windows writes directly to the LocalMachine Root
 * store. Linux and macOS write the certificate to a temporary file and run sudo commands through
 * bash, where ExecuteCommandAsync turns a nonzero exit code into an exception. Linux tries three
 * strategies in a fixed order and stops at the first that completes. The public methods log errors
 * and report false instead of throwing, and InstallAsync first asks IsInstalledAsync unless a
 * reinstall is forced.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace GARVIRIO.NET.Infrastructure.Services;

public static class RootCertificateInstaller
{
    /// <summary>
    /// Built once from its own console-only LoggerFactory, so output does not follow the host
    /// application's logging setup.
    /// </summary>
    private static readonly ILogger logger = LoggerFactory
        .Create(builder => builder.AddConsole())
        .CreateLogger(nameof(RootCertificateInstaller));

    /// <summary>
    /// Returns true when the certificate is already present (and forceReinstall is false) or when
    /// the platform installer succeeds. Returns false on an unsupported OS, on a failed install, or
    /// on any exception.
    /// </summary>
    public static async Task<bool> InstallAsync(X509Certificate2 certificate, bool forceReinstall = false)
        {
            try
            {
                logger.LogInformation("Installing root CA certificate: {Subject} - {Thumbprint}", certificate.Subject, certificate.Thumbprint);

                // Check if certificate is already installed (unless force reinstall)
                if (!forceReinstall && await IsInstalledAsync(certificate))
                {
                    logger.LogInformation("Root CA certificate is already installed");
                    return true;
                }

                bool success;

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    success = await InstallLinuxAsync(certificate);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    success = await InstallWindowsAsync(certificate);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    success = await InstallMacOSAsync(certificate);
                }
                else
                {
                    logger.LogError("Unsupported operating system: {OS}", RuntimeInformation.OSDescription);
                    return false;
                }

                if (success)
                {
                    logger.LogInformation("Successfully installed root CA certificate");
                    return true;
                }

                logger.LogError("Failed to install root CA certificate");
                return false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception occurred while installing root CA certificate");
                return false;
            }
        }

    /// <summary>
    /// Windows looks for the thumbprint in the store, Linux for the hash-named file, and macOS for
    /// the thumbprint in the security tool's output. Unsupported platforms and errors both fall
    /// through to false.
    /// </summary>
    public static async Task<bool> IsInstalledAsync(X509Certificate2 certificate)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return await IsInstalledWindowsAsync(certificate);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return await IsInstalledLinuxAsync(certificate);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return await IsInstalledMacOSAsync(certificate);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error checking if certificate is installed");
        }

        return false;
    }

    /// <summary>
    /// The temporary file is shared by all three strategies and is removed in the finally block
    /// whatever the outcome. An exception from one strategy is logged and the next one is tried.
    /// </summary>
    private static async Task<bool> InstallLinuxAsync(X509Certificate2 certificate)
    {
        try
        {
            // Export certificate as PEM: update-ca-certificates takes only PEM .crt files and copies
            // them verbatim into the system bundle
            var certBytes = System.Text.Encoding.ASCII.GetBytes(certificate.ExportCertificatePem() + "\n");
            var tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".crt");

            await File.WriteAllBytesAsync(tempFile, certBytes);

            try
            {
                // Try different Linux certificate installation methods
                var methods = new Func<string, X509Certificate2, Task<bool>>[]
                {
                    InstallWithUpdateCaCertificatesAsync,
                    InstallWithTrustAnchorAsync,
                    InstallManuallyAsync
                };

                foreach (var method in methods)
                {
                    try
                    {
                        // Each strategy returns true once its last command finishes. A failing
                        // step only shows up as an exception from ExecuteCommandAsync, so the loop
                        // moves on only when a strategy throws.
                        if (await method(tempFile, certificate))
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Linux install method failed: {Error}", ex.Message);
                    }
                }

                // Reached only when all three strategies threw.
                return false;
            }
            finally
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Linux certificate installation failed");
            return false;
        }
    }

    private static async Task<bool> InstallWithUpdateCaCertificatesAsync(string tempFile, X509Certificate2 cert)
    {
        var caDir = "/usr/local/share/ca-certificates";
        var certPath = Path.Combine(caDir, "quatadex-root-ca.crt");

        // The commands run one after another. mkdir -p also succeeds when the directory already
        // exists, and a failure in any step stops the rest of this strategy.
        await ExecuteCommandAsync($"sudo mkdir -p {caDir}");
        await ExecuteCommandAsync($"sudo cp {tempFile} {certPath}");
        await ExecuteCommandAsync($"sudo chmod 644 {certPath}");
        await ExecuteCommandAsync("sudo update-ca-certificates --fresh");

        logger.LogInformation("Certificate installed using update-ca-certificates");
        return true;
    }

    /// <summary>
    /// If the anchors directory does not exist, the copy fails and throws, which hands control to
    /// the manual strategy.
    /// </summary>
    private static async Task<bool> InstallWithTrustAnchorAsync(string tempFile, X509Certificate2 cert)
    {
        // For RHEL/CentOS/Fedora
        var certPath = "/etc/pki/ca-trust/source/anchors/quatadex-root-ca.crt";

        await ExecuteCommandAsync($"sudo cp {tempFile} {certPath}");
        await ExecuteCommandAsync($"sudo chmod 644 {certPath}");
        await ExecuteCommandAsync("sudo update-ca-trust extract");

        logger.LogInformation("Certificate installed using trust anchor");
        return true;
    }

    /// <summary>
    /// Besides the copy, this creates a "&lt;hash&gt;.0" link in /etc/ssl/certs, which is exactly
    /// the path IsInstalledLinuxAsync checks.
    /// </summary>
    private static async Task<bool> InstallManuallyAsync(string tempFile, X509Certificate2 certificate)
    {
        // Copy to common certificate directory
        var certDir = "/etc/ssl/certs";
        var certPath = Path.Combine(certDir, "quatadex-root-ca.crt");

        await ExecuteCommandAsync($"sudo cp {tempFile} {certPath}");
        await ExecuteCommandAsync($"sudo chmod 644 {certPath}");

        // Create c_rehash symlink
        var hash = await GetCertificateHashAsync(certificate);
        var symlinkPath = Path.Combine(certDir, $"{hash}.0");
        // The -sf flags replace any existing link of the same name instead of failing.
        await ExecuteCommandAsync($"sudo ln -sf {certPath} {symlinkPath}");

        logger.LogInformation("Certificate installed manually");
        return true;
    }

    /// <summary>
    /// Needs write access to the machine-wide Root store. A certificate whose thumbprint is already
    /// there counts as success without being added again. The using declaration disposes the store
    /// on every return path.
    /// </summary>
    private static async Task<bool> InstallWindowsAsync(X509Certificate2 certificate)
    {
        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);

            // Check if certificate already exists
            var existing = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
            if (existing.Count > 0)
            {
                logger.LogInformation("Certificate already exists in Windows trust store");
                return true;
            }

            store.Add(certificate);
            store.Close();

            logger.LogInformation("Certificate installed in Windows trust store");
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Windows certificate installation failed");
            return false;
        }
    }

    /// <summary>
    /// Exports DER bytes (X509ContentType.Cert). There is no catch here, so a failing security
    /// command propagates to InstallAsync's handler, while the finally still deletes the temporary
    /// file.
    /// </summary>
    private static async Task<bool> InstallMacOSAsync(X509Certificate2 certificate)
    {
        // Export to temporary file
        var tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".crt");
        await File.WriteAllBytesAsync(tempFile, certificate.Export(X509ContentType.Cert));

        try
        {
            // Install using security command
            await ExecuteCommandAsync($"sudo security add-trusted-cert -d -r trustRoot -k /Library/Keychains/System.keychain \"{tempFile}\"");

            logger.LogInformation("Certificate installed in macOS trust store");
            return true;
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }
        }
    }

    private static async Task<bool> IsInstalledWindowsAsync(X509Certificate2 certificate)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);

        var found = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
        return found.Count > 0;
    }

    /// <summary>
    /// Only checks whether the hash-named file exists, using the same name InstallManuallyAsync
    /// creates.
    /// </summary>
    private static async Task<bool> IsInstalledLinuxAsync(X509Certificate2 certificate)
    {
        try
        {
            var hash = await GetCertificateHashAsync(certificate);
            var hashPath = $"/etc/ssl/certs/{hash}.0";
            return File.Exists(hashPath);
        }
        catch
        {
            return false;
        }
    }

    private static async Task<bool> IsInstalledMacOSAsync(X509Certificate2 certificate)
    {
        try
        {
            // Searches by common name and prints the matching certificates' SHA-1 hashes with -Z.
            // Success requires this certificate's thumbprint to appear, so a different certificate
            // with the same name does not count.
            var result = await ExecuteCommandAsync($"security find-certificate -c \"QuataDex Platform Root CA\" -a -Z");
            return !string.IsNullOrEmpty(result) && result.Contains(certificate.Thumbprint);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the command through bash -c with the whole command wrapped in double quotes. All of
    /// standard output is read, then all of standard error, before waiting for exit. A nonzero exit
    /// throws InvalidOperationException carrying stderr; otherwise trimmed stdout is returned.
    /// </summary>
    private static async Task<string> ExecuteCommandAsync(string command)
    {
        logger.LogDebug("Executing command: {Command}", command);

        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = $"-c \"{command}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        process.Start();

        var output = await process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();

        await process.WaitForExitAsync();

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"Command failed with exit code {process.ExitCode}: {error}");
        }

        return output.Trim();
    }

    /// <summary>
    /// Hashes the ASCII bytes of the Subject string with SHA-1, keeps the first four bytes,
    /// reverses them and formats them as lowercase hex.
    /// </summary>
    private static async Task<string> GetCertificateHashAsync(X509Certificate2 certificate)
    {
        // Calculate subject hash similar to c_rehash
        var subjectBytes = System.Text.Encoding.ASCII.GetBytes(certificate.Subject);
        using var sha1 = SHA1.Create();
        var hash = sha1.ComputeHash(subjectBytes);
        // For example, hash bytes starting 0x12 0x34 0x56 0x78 become 78 56 34 12, which gives
        // "78563412".
        return BitConverter.ToString(hash.Take(4).Reverse().ToArray()).Replace("-", "").ToLowerInvariant();
    }
}
