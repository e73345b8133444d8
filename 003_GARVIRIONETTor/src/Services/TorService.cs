/*
 * Runs the Tor integration as one service object. It starts and stops a set of circuits through
 * the circuit manager, picks circuits for routing through the load balancer, and keeps onion
 * hidden services on disk and, when TorBond is present, in TorBond's config. Settings come from
 * the options monitor, with Enabled and GatewayModeEnabled overridden from the optional state
 * repository, and the merged result is cached until it is cleared or replaced. _serviceLock
 * serializes StartAsync and StopAsync, while _settingsLock guards the settings cache. Running
 * state lives in memory, is saved to the repository when one exists, and is pushed to clients
 * through the optional broadcaster after each start or stop.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Tor.Interfaces;

namespace GARVIRIO.NET.Tor.Services;

/// <summary>
/// Main Tor service for managing Tor circuits and hidden services
/// </summary>
public class TorService : ITorService
{
    private readonly ILogger<TorService> _logger;
    private readonly ITorCircuitManager _circuitManager;
    private readonly ITorLoadBalancer _loadBalancer;
    private readonly IOptionsMonitor<Models.TorSettings> _settingsMonitor;
    /// <summary>
    /// Optional dependency; when null, running state, Enabled and gateway mode are neither saved
    /// nor read back, so settings come only from the options monitor.
    /// </summary>
    private readonly ITorStateRepository? _stateRepository;
    /// <summary>
    /// Optional; when null, EnableHiddenServiceAsync writes a generated placeholder address instead
    /// of asking TorBond's tor for a real one.
    /// </summary>
    private readonly ITorBondService? _torBond;
    /// <summary>
    /// Optional; when null, BroadcastStatusAsync returns at once and no status is pushed.
    /// </summary>
    private readonly ITorEventBroadcaster? _eventBroadcaster;
    
    /// <summary>
    /// Maps a proxy host id to its onion address. It lives only in memory and is refilled as
    /// EnableHiddenServiceAsync reads or creates each host's hostname file.
    /// </summary>
    private readonly Dictionary<int, string> _hiddenServices = new();
    /// <summary>
    /// Serializes StartAsync and StopAsync. GetStatusAsync does not take it, so StartAsync and
    /// StopAsync can broadcast status while still holding it.
    /// </summary>
    private readonly SemaphoreSlim _serviceLock = new(1, 1);
    /// <summary>
    /// Guards _cachedSettings. SemaphoreSlim is not reentrant, so no method takes it while already
    /// holding it; each holder releases it before calling another method that needs it.
    /// </summary>
    private readonly SemaphoreSlim _settingsLock = new(1, 1);
    private DateTime? _startedAt;
    private bool _isRunning;
    /// <summary>
    /// Merged settings, built once by GetSettingsWithDatabaseOverridesAsync and then returned as
    /// the same instance until ClearCachedSettingsAsync or UpdateSettingsAsync replaces it.
    /// </summary>
    private Models.TorSettings? _cachedSettings;

    /// <summary>
    /// The last three parameters default to null, so the service also runs without a repository,
    /// TorBond or broadcaster.
    /// </summary>
    public TorService(
        ILogger<TorService> logger,
        ITorCircuitManager circuitManager,
        ITorLoadBalancer loadBalancer,
        IOptionsMonitor<Models.TorSettings> settingsMonitor,
        ITorStateRepository? stateRepository = null,
        ITorBondService? torBond = null,
        ITorEventBroadcaster? eventBroadcaster = null)
    {
        _logger = logger;
        _circuitManager = circuitManager;
        _loadBalancer = loadBalancer;
        _settingsMonitor = settingsMonitor;
        _stateRepository = stateRepository;
        _torBond = torBond;
        _eventBroadcaster = eventBroadcaster;
    }

    /// <summary>
    /// Builds a status snapshot from the circuit manager and load balancer. It also corrects
    /// _isRunning when every known circuit has gone inactive, so a read can change the service
    /// state.
    /// </summary>
    public async Task<Models.TorStatus> GetStatusAsync()
    {
        var settings = await GetSettingsWithDatabaseOverridesAsync();
        var circuits = await _circuitManager.GetAllCircuitsAsync();
        var healthyCircuits = await _loadBalancer.GetHealthyCircuitsAsync();

        // Counts only circuits flagged active; stopped circuits that the manager still lists are
        // excluded.
        var activeCount = circuits.Count(c => c.IsActive);

        // If service thinks it's running but no circuits are active, it was killed
        if (_isRunning && circuits.Count > 0 && activeCount == 0)
        {
            // Requires at least one circuit: with an empty list the running flag is left as it is.
            // Example: _isRunning true and three circuits all with IsActive false flips the
            // service to stopped.
            _logger.LogWarning("All Tor circuits have failed, marking service as stopped");
            _isRunning = false;
            _startedAt = null;

            // Persist the stopped state so the UI reflects reality after container restart
            if (_stateRepository != null)
            {
                await _stateRepository.SaveRunningStateAsync(false);
            }
        }

        var status = new Models.TorStatus
        {
            Enabled = settings.Enabled,
            IsRunning = _isRunning,
            ActiveCircuits = activeCount,
            HealthyCircuits = healthyCircuits.Count,
            HiddenServices = _hiddenServices.Count,
            Uptime = _startedAt.HasValue ? DateTime.UtcNow - _startedAt.Value : TimeSpan.Zero
        };

        // Calculate average latency from all circuits with tested latency
        var circuitsWithLatency = circuits.Where(c => c.LastLatency != TimeSpan.Zero).ToList();
        // Untested circuits keep LastLatency at zero and are filtered out above. Example:
        // latencies 0, 200 and 400 ms give (200 + 400) / 2 = 300 ms, not 200.
        if (circuitsWithLatency.Count > 0)
        {
            status.AverageLatencyMs = circuitsWithLatency.Average(c => c.LastLatency.TotalMilliseconds);
        }

        // Get latest health check
        var latestHealthCheck = circuits
            .Where(c => c.LastHealthCheck != default)
            .MaxBy(c => c.LastHealthCheck);

        // MaxBy returns null when no circuit has ever been checked, leaving LastHealthCheck null
        // in the status.
        if (latestHealthCheck != null)
        {
            status.LastHealthCheck = latestHealthCheck.LastHealthCheck;
        }

        return status;
    }

    /// <summary>
    /// Starts the configured number of circuits and marks the service running when at least one
    /// circuit ends up active, counting circuits that were already running.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        await _serviceLock.WaitAsync();
        try
        {
            // Returning true here makes a repeated start look like success; settings are not
            // re-read and no circuits are started.
            if (_isRunning)
            {
                _logger.LogWarning("Tor service is already running");
                return true;
            }

            // Reads the merged settings, so a repository-stored Enabled=false stops the start even
            // if configuration enables Tor.
            var settings = await GetSettingsWithDatabaseOverridesAsync();
            if (!settings.Enabled)
            {
                _logger.LogWarning("Tor integration is disabled in settings");
                return false;
            }

            // Determine bind address for SOCKS5 proxy
            // GatewayModeEnabled = true: bind to 0.0.0.0 for Docker networking / external access
            // GatewayModeEnabled = false: bind to the configured SocksBindAddress
            var bindAddress = settings.GatewayModeEnabled ? "0.0.0.0" : settings.SocksBindAddress;

            _logger.LogInformation(
                "Starting Tor service with {CircuitCount} circuits, BindAddress={BindAddress}, GatewayMode={GatewayMode}",
                settings.DefaultCircuitCount, bindAddress, settings.GatewayModeEnabled);

            // Ensure data directory exists
            Directory.CreateDirectory(settings.DataDirectory);

            // Start the default set of circuits, skipping SOCKS ports already claimed
            // by circuits that are already running (e.g. started by the load balancer),
            // so the same port is never started twice.
            var existingCircuits = await _circuitManager.GetActiveCircuitsAsync();
            // SOCKS ports of circuits that are already active; the loop below skips these slots
            // instead of starting a second Tor on the same port.
            var claimedSocksPorts = existingCircuits.Select(c => c.SocksPort).ToHashSet();
            if (claimedSocksPorts.Count > 0)
            {
                _logger.LogInformation("Adopting {Count} Tor circuit(s) already started by the load balancer", claimedSocksPorts.Count);
            }

            var startTasks = new List<Task<bool>>();
            for (int i = 0; i < settings.DefaultCircuitCount; i++)
            {
                // Slot i gets StartingSocksPort + i and StartingControlPort + i. Example:
                // StartingSocksPort 9050 and three circuits give SOCKS ports 9050, 9051 and 9052,
                // with data directories circuit_9050, circuit_9051 and circuit_9052; if 9051 is
                // already active, that slot is skipped with its control port too.
                var socksPort = settings.StartingSocksPort + i;
                if (claimedSocksPorts.Contains(socksPort))
                    continue;

                var circuit = new Models.TorCircuit
                {
                    SocksPort = socksPort,
                    ControlPort = settings.StartingControlPort + i,
                    DataDirectory = Path.Combine(settings.DataDirectory, $"circuit_{socksPort}"),
                    BindAddress = bindAddress
                };
                startTasks.Add(_circuitManager.StartCircuitAsync(circuit));
            }

            // All circuits start concurrently, and this waits for every start to finish. The
            // per-task results are only logged; success is decided from the active list read next.
            var results = await Task.WhenAll(startTasks);
            var startedCount = results.Count(r => r);

            var activeCircuits = await _circuitManager.GetActiveCircuitsAsync();
            var activeCount = activeCircuits.Count;

            // Adopted circuits count here, so a start where every new circuit failed still
            // succeeds while one pre-existing circuit is active.
            if (activeCount == 0)
            {
                _logger.LogError("Failed to start any Tor circuits");
                return false;
            }

            _isRunning = true;
            _startedAt = DateTime.UtcNow;

            // Persist the running state and gateway mode so they survive container
            // restarts (e.g. `docker compose restart`).
            if (_stateRepository != null)
            {
                // Saving gateway mode here records the mode the circuits were actually started
                // with.
                await _stateRepository.SaveRunningStateAsync(true);
                await _stateRepository.SaveGatewayModeAsync(settings.GatewayModeEnabled);
            }

            _logger.LogInformation("Tor service started with {ActiveCount}/{TotalCount} circuits ({StartedCount} started here, {AdoptedCount} already running)",
                activeCount, settings.DefaultCircuitCount, startedCount, claimedSocksPorts.Count);
            await BroadcastStatusAsync();

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start Tor service");
            return false;
        }
        finally
        {
            _serviceLock.Release();
        }
    }

    /// <summary>
    /// Stopping an already stopped service returns true without touching the circuit manager.
    /// </summary>
    public async Task<bool> StopAsync()
    {
        await _serviceLock.WaitAsync();
        try
        {
            if (!_isRunning)
            {
                return true;
            }

            _logger.LogInformation("Stopping Tor service");

            // Runs before the flags are cleared. If it throws, the catch returns false and
            // _isRunning stays true.
            await _circuitManager.ShutdownAllAsync();

            _isRunning = false;
            _startedAt = null;

            // Persist the stopped state
            if (_stateRepository != null)
            {
                await _stateRepository.SaveRunningStateAsync(false);
            }

            _logger.LogInformation("Tor service stopped");
            await BroadcastStatusAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop Tor service");
            return false;
        }
        finally
        {
            _serviceLock.Release();
        }
    }

    /// <summary>
    /// Not atomic: StopAsync and StartAsync each take _serviceLock on their own, so other calls can
    /// run between them.
    /// </summary>
    public async Task<bool> RestartAsync()
    {
        await StopAsync();

        // Clear cached settings so a stale Enabled=false from stopping doesn't block the restart
        await ClearCachedSettingsAsync();

        await Task.Delay(2000); // Wait for clean shutdown
        return await StartAsync();
    }

    public async Task<List<Models.TorCircuit>> GetCircuitsAsync()
    {
        return await _circuitManager.GetAllCircuitsAsync();
    }

    /// <summary>
    /// Routing choice is left to the load balancer. The circuit returned is not checked here for
    /// being active.
    /// </summary>
    public async Task<Models.TorCircuit?> GetCircuitForRoutingAsync(Models.RoutingMode mode = Models.RoutingMode.RoundRobin)
    {
        return await _loadBalancer.GetCircuitAsync(mode);
    }

    /// <summary>
    /// Adds one circuit above the current set when the total count, stopped circuits included, is
    /// below MaxCircuitCount. Returns null at the limit or when the start fails.
    /// </summary>
    public async Task<Models.TorCircuit?> RequestNewCircuitAsync()
    {
        var settings = await GetSettingsWithDatabaseOverridesAsync();
        var circuits = await _circuitManager.GetAllCircuitsAsync();

        if (circuits.Count >= settings.MaxCircuitCount)
        {
            _logger.LogWarning("Cannot add new circuit: maximum circuit count ({Max}) reached", settings.MaxCircuitCount);
            return null;
        }

        // Find an available port
        var usedPorts = circuits.Select(c => c.SocksPort).ToHashSet();
        // Takes the lowest SOCKS port at or above the start that no listed circuit uses. Example:
        // used ports {9050, 9051, 9053} give 9052.
        var newPort = settings.StartingSocksPort;
        while (usedPorts.Contains(newPort))
        {
            newPort++;
        }


        var newCircuit = new Models.TorCircuit
        {
            SocksPort = newPort,
            ControlPort = newPort + 1000,
            DataDirectory = Path.Combine(settings.DataDirectory, $"circuit_{newPort}"),
            BindAddress = settings.GatewayModeEnabled ? "0.0.0.0" : settings.SocksBindAddress
        };

        // The circuit object is returned only when the manager reports that it started; otherwise
        // it is dropped.
        if (await _circuitManager.StartCircuitAsync(newCircuit))
        {
            return newCircuit;
        }

        return null;
    }

    /// <summary>
    /// Refuses when one or no circuit is active, whether or not circuitId is among the active ones;
    /// otherwise the result is whatever StopCircuitAsync reports.
    /// </summary>
    public async Task<bool> RemoveCircuitAsync(string circuitId)
    {
        var circuits = await _circuitManager.GetActiveCircuitsAsync();
        if (circuits.Count <= 1)
        {
            _logger.LogWarning("Cannot remove circuit: minimum circuit count reached");
            return false;
        }

        return await _circuitManager.StopCircuitAsync(circuitId);
    }

    public async Task<string?> GetSocks5EndpointAsync(string? circuitId = null)
    {
        Models.TorCircuit? circuit;

        if (!string.IsNullOrEmpty(circuitId))
        {
            circuit = await _circuitManager.GetCircuitAsync(circuitId);
        }
        else
        {
            circuit = await _loadBalancer.GetNextCircuitAsync();
        }

        if (circuit == null || !circuit.IsActive)
        {
            return null;
        }

        return $"{circuit.Host}:{circuit.SocksPort}";
    }

    public Task<Dictionary<int, string>> GetAllHiddenServicesAsync()
    {
        // Returns a copy, so callers cannot change the service's own map.
        return Task.FromResult(new Dictionary<int, string>(_hiddenServices));
    }

    public Task<string?> CreateHiddenServiceAsync(int proxyHostId, int localPort)
    {
        _logger.LogInformation(
            "Creating hidden service for proxy host {ProxyHostId} on port {Port}",
            proxyHostId, localPort);

        return Task.FromResult<string?>(null);
    }

    public Task<bool> RemoveHiddenServiceAsync(int proxyHostId)
    {
        // Only drops the in-memory entry. The hidden service directory and TorBond config are left
        // as they are, unlike DisableHiddenServiceAsync.
        if (_hiddenServices.Remove(proxyHostId))
        {
            _logger.LogInformation("Removed hidden service for proxy host {ProxyHostId}", proxyHostId);
            return Task.FromResult(true);
        }

        return Task.FromResult(false);
    }

    public Task<string?> RegenerateHiddenServiceKeysAsync(int proxyHostId)
    {
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Synchronous and without the settings lock. Before the cache is built, it returns the raw
    /// monitor value, which has no repository overrides and an unresolved bind address.
    /// </summary>
    public Models.TorSettings GetSettings()
    {
        // Return cached DB settings if we have them, otherwise fall back to env var config
        return _cachedSettings ?? _settingsMonitor.CurrentValue;
    }

    private async Task ClearCachedSettingsAsync()
    {
        await _settingsLock.WaitAsync();
        try
        {
            _cachedSettings = null;
        }
        finally
        {
            _settingsLock.Release();
        }
    }

    /// <summary>
    /// Builds the merged settings once and caches them; later calls return the cached instance
    /// itself, so changes a caller makes to it change the cache too.
    /// </summary>
    private async Task<Models.TorSettings> GetSettingsWithDatabaseOverridesAsync()
    {
        await _settingsLock.WaitAsync();
        try
        {
            // Return cached settings if available
            if (_cachedSettings != null)
            {
                return _cachedSettings;
            }

            // Start with appsettings.json defaults
            var settings = new Models.TorSettings
            {
                Enabled = _settingsMonitor.CurrentValue.Enabled,
                TorExecutablePath = _settingsMonitor.CurrentValue.TorExecutablePath,
                DataDirectory = _settingsMonitor.CurrentValue.DataDirectory,
                StartingSocksPort = _settingsMonitor.CurrentValue.StartingSocksPort,
                StartingControlPort = _settingsMonitor.CurrentValue.StartingControlPort,
                DefaultCircuitCount = _settingsMonitor.CurrentValue.DefaultCircuitCount,
                MaxCircuitCount = _settingsMonitor.CurrentValue.MaxCircuitCount,
                BootstrapTimeoutSeconds = _settingsMonitor.CurrentValue.BootstrapTimeoutSeconds,
                HealthCheckIntervalSeconds = _settingsMonitor.CurrentValue.HealthCheckIntervalSeconds,
                MaxLatencyMs = _settingsMonitor.CurrentValue.MaxLatencyMs,
                MaxFailures = _settingsMonitor.CurrentValue.MaxFailures,
                EnableDnsOverTor = _settingsMonitor.CurrentValue.EnableDnsOverTor,
                AutoRestartOnFailure = _settingsMonitor.CurrentValue.AutoRestartOnFailure,
                VerboseLogging = _settingsMonitor.CurrentValue.VerboseLogging,
                GatewayModeEnabled = _settingsMonitor.CurrentValue.GatewayModeEnabled,
                SocksBindAddress = _settingsMonitor.CurrentValue.SocksBindAddress
            };

            // Override with database values if they exist
            if (_stateRepository != null)
            {
                // Only Enabled and GatewayModeEnabled are stored in the repository; each overrides
                // configuration only when a value was stored.
                var dbEnabled = await _stateRepository.TryGetTorEnabledAsync();
                if (dbEnabled.HasValue)
                {
                    settings.Enabled = dbEnabled.Value;
                }

                var dbGatewayMode = await _stateRepository.TryGetGatewayModeEnabledAsync();
                if (dbGatewayMode.HasValue)
                {
                    settings.GatewayModeEnabled = dbGatewayMode.Value;
                }
            }

            // Resolve bind address from gateway mode (single source of truth)
            // GatewayModeEnabled = true → 0.0.0.0 (bind all interfaces, Docker-safe)
            // GatewayModeEnabled = false → 127.0.0.1 (loopback only)
            settings.SocksBindAddress = settings.GatewayModeEnabled ? "0.0.0.0" : "127.0.0.1";

            _logger.LogInformation(
                "Resolved Tor settings: Enabled={Enabled}, GatewayMode={GatewayMode}, BindAddress={BindAddress}, StartingPort={Port}",
                settings.Enabled, settings.GatewayModeEnabled, settings.SocksBindAddress, settings.StartingSocksPort);

            _cachedSettings = settings;
            return settings;
        }
        finally
        {
            _settingsLock.Release();
        }
    }

    /// <summary>
    /// Persists only Enabled and GatewayModeEnabled. Every other field lives only in the cache and
    /// reverts to configuration when the cache is cleared, for example by RestartAsync. Running
    /// circuits are not restarted, so new values take effect on the next start or new circuit.
    /// </summary>
    public async Task UpdateSettingsAsync(Models.TorSettings settings)
    {
        _logger.LogInformation(
            "Updating Tor settings: Enabled={Enabled}, GatewayMode={GatewayMode}",
            settings.Enabled, settings.GatewayModeEnabled);

        // Persist to the state repository
        if (_stateRepository != null)
        {
            await _stateRepository.SaveTorEnabledAsync(settings.Enabled);
            await _stateRepository.SaveGatewayModeAsync(settings.GatewayModeEnabled);
        }

        // Update in-memory cache
        await _settingsLock.WaitAsync();
        try
        {
            // Replaces the cache with the caller's object, including its SocksBindAddress as
            // given, which is not re-derived from gateway mode here.
            _cachedSettings = settings;
        }
        finally
        {
            _settingsLock.Release();
        }

        _logger.LogInformation("Tor settings updated and persisted successfully");
    }

    /// <summary>
    /// Update Tor settings using a partial request object
    /// </summary>
    public async Task UpdateSettingsAsync(object updateRequest)
    {
        _logger.LogInformation("Updating Tor settings from partial request");

        // Get current settings
        var settings = await GetSettingsWithDatabaseOverridesAsync();

        // Apply partial updates
        if (updateRequest is Models.TorSettingsUpdateRequest request)
        {
            if (request.Enabled.HasValue)
                settings.Enabled = request.Enabled.Value;

            // The bind address is re-derived together with the mode so the two stay consistent in
            // the cache.
            if (request.GatewayModeEnabled.HasValue)
            {
                settings.GatewayModeEnabled = request.GatewayModeEnabled.Value;
                settings.SocksBindAddress = settings.GatewayModeEnabled ? "0.0.0.0" : "127.0.0.1";
            }

            if (request.DefaultCircuitCount.HasValue)
                settings.DefaultCircuitCount = request.DefaultCircuitCount.Value;

            if (request.MaxCircuitCount.HasValue)
                settings.MaxCircuitCount = request.MaxCircuitCount.Value;

            if (request.EnableDnsOverTor.HasValue)
                settings.EnableDnsOverTor = request.EnableDnsOverTor.Value;

            if (request.AutoRestartOnFailure.HasValue)
                settings.AutoRestartOnFailure = request.AutoRestartOnFailure.Value;

            if (request.VerboseLogging.HasValue)
                settings.VerboseLogging = request.VerboseLogging.Value;
        }
        else
        {
            // Fallback: use reflection to copy properties from the update object
            var updateProperties = updateRequest.GetType().GetProperties();
            foreach (var prop in updateProperties)
            {
                var value = prop.GetValue(updateRequest);
                if (value == null)
                    continue;

                var settingsProp = typeof(Models.TorSettings).GetProperty(prop.Name);
                if (settingsProp != null && settingsProp.CanWrite)
                {
                    // Convert.ChangeType throws when a value cannot become the target type, for
                    // example a non-numeric string for MaxFailures; that exception leaves this
                    // method and nothing is saved, although fields set earlier in the loop are
                    // already in the cache.
                    settingsProp.SetValue(settings, Convert.ChangeType(value, settingsProp.PropertyType));
                }
            }
        }

        // Save the updated settings
        await UpdateSettingsAsync(settings);
    }

    /// <summary>
    /// Throwing form of RequestNewCircuitAsync: a null result, from the limit or a failed start,
    /// becomes an InvalidOperationException.
    /// </summary>
    public async Task<Models.TorCircuit> CreateNewCircuitAsync()
    {
        var circuit = await RequestNewCircuitAsync();
        if (circuit == null)
        {
            throw new InvalidOperationException(
                "Failed to create new circuit. Maximum circuit count may have been reached.");
        }

        return circuit;
    }

    /// <summary>
    /// Throwing form of RemoveCircuitAsync, including the case where only one circuit is active.
    /// </summary>
    public async Task CloseCircuitAsync(string circuitId)
    {
        var success = await RemoveCircuitAsync(circuitId);
        if (!success)
        {
            throw new InvalidOperationException($"Failed to close circuit {circuitId}");
        }
    }

    /// <summary>
    /// Returns the onion address for a proxy host. It reuses the address stored in that host's
    /// directory when one exists, otherwise creates one and stores it. Example: host 7 with the
    /// default data directory reads /var/lib/solmerex/tor/hidden_services/host_7/hostname.
    /// </summary>
    public async Task<string> EnableHiddenServiceAsync(int proxyHostId, string serviceName, int port = 80)
    {
        var settings = await GetSettingsWithDatabaseOverridesAsync();
        var hiddenServicePath = Path.Combine(settings.DataDirectory, "hidden_services", $"host_{proxyHostId}");
        Directory.CreateDirectory(hiddenServicePath);

        var hostnameFile = Path.Combine(hiddenServicePath, "hostname");
        // An existing hostname file wins, so repeated calls return the same address and do not
        // contact TorBond; only DisableHiddenServiceAsync, which deletes the directory, makes room
        // for a new one.
        if (File.Exists(hostnameFile))
        {
            var onionAddress = await File.ReadAllTextAsync(hostnameFile);
            _hiddenServices[proxyHostId] = onionAddress.Trim();
            return onionAddress.Trim();
        }

        // TorBond's tor makes the real address; without TorBond a placeholder is generated. Either is saved.
        var newOnionAddress = _torBond != null
            ? await SetTorBondHiddenServiceAsync(serviceName, enabled: true, settings.BootstrapTimeoutSeconds, port)
            : GeneratePlaceholderOnionAddress();
        // Writes without a trailing newline; the Trim on the read path also covers files written
        // with one.
        await File.WriteAllTextAsync(hostnameFile, newOnionAddress);

        _hiddenServices[proxyHostId] = newOnionAddress;
        _logger.LogInformation("Enabled hidden service for proxy host {ProxyHostId}: {OnionAddress}", proxyHostId, newOnionAddress);

        return newOnionAddress;
    }

    /// <summary>
    /// Deletes the host's directory first, so the next EnableHiddenServiceAsync cannot reuse the
    /// stored hostname; with TorBond it then waits until TorBond reports no address left.
    /// </summary>
    public async Task DisableHiddenServiceAsync(int proxyHostId, string serviceName)
    {
        var settings = await GetSettingsWithDatabaseOverridesAsync();
        var hiddenServicePath = Path.Combine(settings.DataDirectory, "hidden_services", $"host_{proxyHostId}");
        
        if (Directory.Exists(hiddenServicePath))
        {
            Directory.Delete(hiddenServicePath, recursive: true);
        }

        if (_torBond != null)
        {
            await SetTorBondHiddenServiceAsync(serviceName, enabled: false, settings.BootstrapTimeoutSeconds);
        }

        _hiddenServices.Remove(proxyHostId);
        _logger.LogInformation("Disabled hidden service for proxy host {ProxyHostId}", proxyHostId);
    }

    /// <summary>
    /// Disable then enable; because the directory was deleted, enabling always produces a new
    /// address instead of reading the old file.
    /// </summary>
    public async Task<string> RegenerateOnionAddressAsync(int proxyHostId, string serviceName, int port = 80)
    {
        await DisableHiddenServiceAsync(proxyHostId, serviceName);
        await Task.Delay(500);
        return await EnableHiddenServiceAsync(proxyHostId, serviceName, port);
    }

    /// <summary>
    /// Adds (enabled) or removes the hidden service serviceName (port to nginx) in TorBond's config,
    /// then waits until TorBond's tor has written its hostname file, or has removed it, so a regenerate
    /// gets fresh keys. Returns the first address; throws when none appeared in time.
    /// </summary>
    private async Task<string> SetTorBondHiddenServiceAsync(string serviceName, bool enabled, int timeoutSeconds, int port = 80)
    {
        // The same port is passed for both ports of the TorBond entry.
        await (enabled ? _torBond!.AddHiddenServiceAsync(serviceName, port, port) : _torBond!.RemoveHiddenServiceAsync(serviceName));
        // Polls every 500 ms until the deadline; a 60 s timeout allows about 120 polls.
        for (var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds); DateTime.UtcNow < deadline; await Task.Delay(500))
        {
            var addresses = await _torBond.GetOnionAddressesAsync(serviceName);
            // Reads as (Count > 0) == enabled: when enabling, it waits for at least one address;
            // when disabling, it waits for an empty list, and the result is then an empty string.
            if (addresses.Count > 0 == enabled)
            {
                return addresses.FirstOrDefault() ?? string.Empty;
            }
        }

        // Only enabling fails on timeout; a removal that never finishes returns an empty string
        // quietly.
        return enabled
            ? throw new InvalidOperationException($"TorBond wrote no onion address for {serviceName} within {timeoutSeconds}s; is TorBond running?")
            : string.Empty;
    }

    /// <summary>
    /// Sends the current status to the clients of /hubs/tor (ReceiveServiceStatusChanged).
    /// </summary>
    private async Task BroadcastStatusAsync()
    {
        if (_eventBroadcaster == null)
        {
            return;
        }

        // Goes through GetStatusAsync, so a broadcast can itself mark the service stopped when
        // every circuit is inactive.
        var status = await GetStatusAsync();
        await _eventBroadcaster.BroadcastServiceStatusAsync(status.Enabled, status.IsRunning, status.ActiveCircuits,
            status.HealthyCircuits, status.HiddenServices, status.AverageLatencyMs, status.Uptime);
    }

    private static string GeneratePlaceholderOnionAddress()
    {
        // 32 random bytes encode to 44 Base64 characters with one '=' pad. Removing it leaves 43,
        // '+' and '/' become letters, and 'd' padding brings the length to 56 before ".onion" is
        // added.
        var bytes = new byte[32];
        Random.Shared.NextBytes(bytes);
        // Tor v3 addresses are 56 chars + ".onion"; this is a base64-derived approximation
        var encoded = Convert.ToBase64String(bytes)
            .Replace("+", "a")
            .Replace("/", "b")
            .Replace("=", "")
            .ToLowerInvariant()
            .PadRight(56, 'd')[..56];
        return encoded + ".onion";
    }
}
