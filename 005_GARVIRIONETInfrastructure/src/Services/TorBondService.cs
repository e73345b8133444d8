using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Interfaces;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// TorBond integration service for SolmeRex.
/// Wraps TorBond diagnostics and provides hidden service management for TLS passthrough.
/// </summary>
public partial class TorBondService : ITorBondService
{
    private readonly ILogger<TorBondService> logger;
    private readonly TorBondSettings settings;

    public TorBondService(IConfiguration configuration, ILogger<TorBondService> logger)
    {
        this.logger = logger;
        settings = new TorBondSettings();
        // Bind only overwrites properties whose keys exist under "TorBond"; a missing section or
        // key keeps the defaults in TorBondSettings.
        configuration.GetSection("TorBond").Bind(settings);
    }

    /// <summary>
    /// Gets onion addresses for a hidden service from TorBond instances.
    /// Reads the generated onion addresses from TorBond's data directory.
    /// </summary>
    public async Task<List<string>> GetOnionAddressesAsync(string serviceName)
    {
        var addresses = new List<string>();

        // An empty name yields an empty list rather than an exception, unlike
        // AddHiddenServiceAsync, which throws.
        if (string.IsNullOrEmpty(serviceName))
        {
            logger.LogWarning("GetOnionAddressesAsync called with empty service name");
            return addresses;
        }

        // Each instance has its own data directory: {DataDirectory}/tor_{SocksPort}/
        // Hidden service directories are named: hs_{serviceName}/
        // The hostname file contains the .onion hostname.
        for (int i = 0; i < settings.CircuitCount; i++)
        {
            // Instance ports run from StartingSocksPort upward. With 9060 and CircuitCount 3, the
            // paths are tor_9060/hs_{name}/hostname through tor_9062/hs_{name}/hostname.
            var socksPort = settings.StartingSocksPort + i;
            var instanceDataDir = Path.Combine(settings.DataDirectory, $"tor_{socksPort}");
            var hiddenServiceDir = Path.Combine(instanceDataDir, "hs_" + serviceName);
            var hostnameFile = Path.Combine(hiddenServiceDir, "hostname");
            
            // Each instance has its own try, so one unreadable file skips only that instance. The
            // result can hold fewer than CircuitCount addresses, or none.
            try
            {
                if (File.Exists(hostnameFile))
                {
                    var address = await File.ReadAllTextAsync(hostnameFile);
                    // Trim drops the trailing newline the hostname file ends with.
                    address = address.Trim();
                    
                    // Content that does not end in ".onion" is dropped without a warning.
                    if (!string.IsNullOrEmpty(address) && address.EndsWith(".onion", StringComparison.OrdinalIgnoreCase))
                    {
                        addresses.Add(address);
                        logger.LogDebug("Found onion address for {ServiceName} circuit {Circuit}: {Address}", 
                            serviceName, i + 1, address);
                    }
                }
                else
                {
                    logger.LogDebug("Hostname file not found: {Path}", hostnameFile);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to read hostname file: {Path}", hostnameFile);
            }
        }

        logger.LogInformation("Found {Count} onion addresses for service {ServiceName}", 
            addresses.Count, serviceName);
        return addresses;
    }

    /// <summary>
    /// Checks if TorBond is running and operational.
    /// Verifies TorBond by checking for data directories and the SOCKS port.
    /// </summary>
    public async Task<bool> IsRunningAsync()
    {
        try
        {
            // Check for TorBond data directories (indicates TorBond has been initialized)
            if (!Directory.Exists(settings.DataDirectory))
            {
                return false;
            }
            
            // Check for at least one TorBond instance directory
            var torInstanceDir = Path.Combine(settings.DataDirectory, $"tor_{settings.StartingSocksPort}");
            // Either tor_{port} or circuit_{port} counts as initialized, and only the first
            // instance is looked at.
            var circuitDir = Path.Combine(settings.DataDirectory, $"circuit_{settings.StartingSocksPort}");
            
            if (!Directory.Exists(torInstanceDir) && !Directory.Exists(circuitDir))
            {
                return false;
            }

            // Check if Tor SOCKS port is listening
            using var client = new System.Net.Sockets.TcpClient();
            // Cancelling the connect raises OperationCanceledException, which is reported as a
            // timeout below. The check therefore takes at most about 3 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Only the first SOCKS port on loopback is probed. Any listener that accepts the TCP
            // connect counts as running.
            await client.ConnectAsync(System.Net.IPAddress.Loopback, settings.StartingSocksPort, cts.Token);
            
            return true;
        }
        catch (OperationCanceledException ex)
        {
            logger.LogDebug(ex, "TorBond status check timed out on port {Port}", settings.StartingSocksPort);
            return false;
        }
        catch (System.Net.Sockets.SocketException)
        {
            // Port not listening - TorBond not running or Tor not started
            return false;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to check TorBond status");
            return false;
        }
    }

    /// <summary>
    /// Adds or updates a hidden service in TorBond config for TLS passthrough.
    /// </summary>
    public async Task AddHiddenServiceAsync(string serviceName, int virtualPort, int targetPort)
    {
        if (string.IsNullOrEmpty(serviceName))
        {
            throw new ArgumentException("Service name cannot be empty", nameof(serviceName));
        }

        // A missing config file yields defaults. Saving below then writes the defaults plus this
        // service. An unreadable or unparseable file throws, leaving the file untouched.
        var config = await LoadConfigAsync();
        
        // Check if already exists
        if (config.HiddenServices.Any(hs => hs.Name == serviceName))
        {
            // Names match exactly and case-sensitively. An existing entry keeps its ports, and
            // nothing is saved or reloaded.
            logger.LogInformation("Hidden service {ServiceName} already exists in TorBond config", serviceName);
            return;
        }

        // Traffic is always forwarded to loopback; only the ports come from the caller.
        config.HiddenServices.Add(new TorBondHiddenServiceConfig
        {
            Name = serviceName,
            VirtualPort = virtualPort,
            TargetHost = "127.0.0.1",
            TargetPort = targetPort,
            EnableMultipleOnions = true
        });
        
        // SaveConfigAsync throws on failure, so the reload is only triggered after the file was
        // written.
        await SaveConfigAsync(config);
        logger.LogInformation("Added hidden service {ServiceName} (:{VirtualPort} -> 127.0.0.1:{TargetPort}) to TorBond config",
            serviceName, virtualPort, targetPort);

        // Reload failures are only logged, so this method still completes when the trigger file
        // could not be written.
        await ReloadConfigAsync();
    }

    /// <summary>
    /// Removes a hidden service from TorBond config.
    /// </summary>
    public async Task RemoveHiddenServiceAsync(string serviceName)
    {
        if (string.IsNullOrEmpty(serviceName))
        {
            return;
        }

        var config = await LoadConfigAsync();
        // RemoveAll drops every entry with this name. When none matched, the file is neither
        // rewritten nor reloaded.
        var removed = config.HiddenServices.RemoveAll(hs => hs.Name == serviceName) > 0;
        
        if (removed)
        {
            await SaveConfigAsync(config);
            logger.LogInformation("Removed hidden service {ServiceName} from TorBond config", serviceName);
            await ReloadConfigAsync();
        }
    }

    /// <summary>
    /// Triggers TorBond to reload its configuration
    /// by writing a trigger file to the config directory.
    /// </summary>
    public async Task ReloadConfigAsync()
    {
        try
        {
            // We write a timestamp to the .reload file in the config directory.
            var triggerFile = Path.Combine(settings.ConfigDirectory, ".reload");
            
            // The round-trip "O" timestamp makes the content differ on every call. The config
            // directory is not created here, so writing fails and is only logged if it does not
            // exist yet.
            await File.WriteAllTextAsync(triggerFile, DateTime.UtcNow.ToString("O"));
            
            logger.LogInformation("Triggered TorBond configuration reload");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to trigger TorBond reload");
        }
    }

    /// <summary>
    /// Generates a safe service name from a domain for TorBond.
    /// Replaces non-alphanumeric characters with underscores.
    /// </summary>
    public string GenerateServiceName(string domain)
    {
        if (string.IsNullOrEmpty(domain))
        {
            // An empty result is rejected by AddHiddenServiceAsync.
            return string.Empty;
        }
        // Replace all non-alphanumeric chars with underscores and lowercase
        // Lowercasing first matters because the pattern keeps only a-z and 0-9, so uppercase
        // letters would otherwise become underscores. "Shop.Example-1.com" becomes
        // "shop_example_1_com". Different domains can collide: "a-b.com" and "a.b.com" both give
        // "a_b_com".
        return ServiceNameRegex().Replace(domain.ToLowerInvariant(), "_");
    }

    /// <summary>
    /// Gets detailed diagnostics from TorBond for troubleshooting.
    /// </summary>
    public async Task<TorBondDiagnostics> GetDiagnosticsAsync()
    {
        var diagnostics = new TorBondDiagnostics
        {
            Enabled = settings.Enabled,
            DataDirectory = settings.DataDirectory,
            ConfigDirectory = settings.ConfigDirectory,
            StartingSocksPort = settings.StartingSocksPort,
            CircuitCount = settings.CircuitCount
        };

        try
        {
            // The settings values above are assigned outside the try, so they are reported even
            // when probing the file system fails.
            diagnostics.DataDirectoryExists = Directory.Exists(settings.DataDirectory);
            diagnostics.ConfigDirectoryExists = Directory.Exists(settings.ConfigDirectory);

            if (diagnostics.DataDirectoryExists)
            {
                // Enumerate TorBond instance directories
                for (var i = 0; i < settings.CircuitCount; i++)
                {
                    var socksPort = settings.StartingSocksPort + i;
                    var instanceDir = Path.Combine(settings.DataDirectory, $"tor_{socksPort}");
                    var circuitDir = Path.Combine(settings.DataDirectory, $"circuit_{socksPort}");
                    
                    // When both naming schemes exist for a port, tor_ wins.
                    var dataDir = Directory.Exists(instanceDir) ? instanceDir : 
                                 Directory.Exists(circuitDir) ? circuitDir : null;
                    
                    if (dataDir != null)
                    {
                        diagnostics.CircuitDirectoriesFound.Add(Path.GetFileName(dataDir));
                        
                        // Find hidden service directories
                        try
                        {
                            // Enumeration failures for one instance are swallowed, so the
                            // remaining instances are still listed.
                            var hsDirs = Directory.GetDirectories(dataDir, "hs_*");
                            foreach (var hsDir in hsDirs)
                            {
                                var hsName = Path.GetFileName(hsDir);
                                var hostnameExists = File.Exists(Path.Combine(hsDir, "hostname"));
                                diagnostics.HiddenServicesFound.Add($"{hsName} (circuit {i + 1}, hostname: {hostnameExists})");
                            }
                        }
                        catch
                        {
                            // Directory enumeration failed
                        }
                    }
                }
            }
            
            // IsRunningAsync handles its own exceptions and may add up to about 3 seconds to the
            // diagnostics.
            diagnostics.IsRunning = await IsRunningAsync();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error gathering TorBond diagnostics");
        }

        return diagnostics;
    }

    // Shared JSON serialization options to avoid creating new instances per call
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private async Task<TorBondConfig> LoadConfigAsync()
    {
        var configPath = Path.Combine(settings.ConfigDirectory, "torbond-config.json");
        
        if (File.Exists(configPath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(configPath);
                // With CamelCase and case-sensitive matching, keys in the file must be camelCase,
                // such as "hiddenServices". A file containing only null yields the class defaults,
                // not the values from settings.
                return JsonSerializer.Deserialize<TorBondConfig>(json, JsonOptions) ?? new TorBondConfig();
            }
            catch (Exception ex)
            {
                // Read or parse failures are raised so that an existing file is never replaced by
                // defaults.
                logger.LogError(ex, "Failed to read or parse TorBond config at {Path}", configPath);
                throw new InvalidOperationException($"Failed to read TorBond config from {configPath}", ex);
            }
        }

        // Return default config based on settings
        return new TorBondConfig
        {
            ConnectionCount = settings.CircuitCount,
            StartingSocksPort = settings.StartingSocksPort,
            StartingControlPort = settings.StartingControlPort,
            DataDirectoryBase = settings.DataDirectory
        };
    }

    private async Task SaveConfigAsync(TorBondConfig config)
    {
        var configPath = Path.Combine(settings.ConfigDirectory, "torbond-config.json");
        
        try
        {
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(settings.ConfigDirectory);
            var json = JsonSerializer.Serialize(config, JsonOptions);
            await File.WriteAllTextAsync(configPath, json);
            logger.LogDebug("Saved TorBond config to {Path}", configPath);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to save TorBond config to {Path}", configPath);
            // Wrapping the exception lets Add and Remove callers see a save failure, since those
            // methods do not catch it.
            throw new InvalidOperationException($"Failed to save TorBond config to {configPath}", ex);
        }
    }

    /// <summary>
    /// Only ASCII lowercase letters and digits survive; every other character, including non-ASCII
    /// letters, becomes "_".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[^a-z0-9]")]
    private static partial System.Text.RegularExpressions.Regex ServiceNameRegex();
}

/// <summary>
/// TorBond service integration settings.
/// </summary>
public class TorBondSettings
{
    /// <summary>
    /// Whether TorBond integration is enabled in SolmeRex.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Path to the TorBond data directory.
    /// </summary>
    public string DataDirectory { get; set; } = "/var/lib/solmerex/tor-data";

    /// <summary>
    /// Path to the TorBond config directory.
    /// </summary>
    public string ConfigDirectory { get; set; } = "/var/lib/solmerex/torbond";

    /// <summary>
    /// SOCKS port used by TorBond for outgoing connections.
    /// </summary>
    public int StartingSocksPort { get; set; } = 9060;

    /// <summary>
    /// Control port used by TorBond for Tor control.
    /// </summary>
    public int StartingControlPort { get; set; } = 9150;

    /// <summary>
    /// Number of TorBond circuits/instances to manage.
    /// </summary>
    public int CircuitCount { get; set; } = 3;
}

/// <summary>
/// TorBond configuration model matching TorBond's expected config format.
/// </summary>
public class TorBondConfig
{
    /// <summary>
    /// Number of TorBond instances to run.
    /// </summary>
    public int ConnectionCount { get; set; } = 3;

    /// <summary>
    /// Base SOCKS port for TorBond instances.
    /// </summary>
    public int StartingSocksPort { get; set; } = 9060;

    /// <summary>
    /// Base control port for TorBond instances.
    /// </summary>
    public int StartingControlPort { get; set; } = 9150;

    /// <summary>
    /// Base data directory for TorBond instances.
    /// </summary>
    public string DataDirectoryBase { get; set; } = "/var/lib/solmerex/tor-data";

    /// <summary>
    /// Whether to enable hidden services support.
    /// </summary>
    public bool EnableHiddenServices { get; set; } = true;

    /// <summary>
    /// Hidden services to create for TLS passthrough.
    /// </summary>
    public List<TorBondHiddenServiceConfig> HiddenServices { get; set; } = new();
}

/// <summary>
/// Hidden service configuration for TorBond.
/// </summary>
public class TorBondHiddenServiceConfig
{
    /// <summary>
    /// Name for this hidden service (used for onion address generation).
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Virtual port the hidden service exposes.
    /// </summary>
    public int VirtualPort { get; set; } = 80;

    /// <summary>
    /// Target host (usually localhost where proxy listens).
    /// </summary>
    public string TargetHost { get; set; } = "127.0.0.1";

    /// <summary>
    /// Target port on localhost.
    /// </summary>
    public int TargetPort { get; set; }

    /// <summary>
    /// Whether to enable multiple onion addresses.
    /// </summary>
    public bool EnableMultipleOnions { get; set; } = true;
}
