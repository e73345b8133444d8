using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Tor.Interfaces;
using GARVIRIO.NET.Tor.Models;

namespace GARVIRIO.NET.Tor.Services;

/// <summary>
/// Runs one tor process per circuit, each with its own torrc in the circuit's DataDirectory, and
/// follows it through tor's log on stdout: the SOCKS listener opening makes the circuit active,
/// "Bootstrapped N%" lines give its progress, and an unexpected exit marks it failed. Every
/// HealthCheckIntervalSeconds the latency of each active circuit is tested.
/// </summary>
public class TorCircuitManager : ITorCircuitManager, IDisposable
{
    /// <summary>
    /// Destination reached through a circuit to measure its latency.
    /// </summary>
    private const string LatencyTestHost = "check.torproject.org";

    private static readonly Regex BootstrapPattern = new(@"Bootstrapped (\d+)%", RegexOptions.Compiled);

    private readonly ILogger<TorCircuitManager> _logger;
    private readonly IOptionsMonitor<TorSettings> _settingsMonitor;
    private readonly ITorEventBroadcaster? _eventBroadcaster;
    private readonly ConcurrentDictionary<string, TorCircuit> _circuits = new();
    private readonly IHostApplicationLifetime? _lifetime;
    private readonly Timer _healthCheckTimer;

    public TorCircuitManager(
        ILogger<TorCircuitManager> logger,
        IOptionsMonitor<TorSettings> settingsMonitor,
        ITorEventBroadcaster? eventBroadcaster = null,
        IHostApplicationLifetime? lifetime = null)
    {
        _logger = logger;
        _settingsMonitor = settingsMonitor;
        _eventBroadcaster = eventBroadcaster;
        _lifetime = lifetime;
        var interval = TimeSpan.FromSeconds(settingsMonitor.CurrentValue.HealthCheckIntervalSeconds);
        _healthCheckTimer = new Timer(_ => _ = TestActiveCircuitsAsync(), null, interval, interval);
    }

    /// <summary>
    /// Writes the circuit's torrc, starts tor and waits (up to BootstrapTimeoutSeconds) until its
    /// SOCKS listener is open. Bootstrapping goes on afterwards. A circuit that fails to start stays
    /// listed as Failed; a failed circuit left on the same SOCKS port is replaced.
    /// </summary>
    public async Task<bool> StartCircuitAsync(TorCircuit circuit)
    {
        var settings = _settingsMonitor.CurrentValue;
        foreach (var stale in _circuits.Values.Where(c => c.SocksPort == circuit.SocksPort && !c.IsActive && c.Id != circuit.Id))
        {
            _circuits.TryRemove(stale.Id, out _);
        }

        circuit.IsActive = false;
        circuit.Status = TorCircuitStatus.Starting;
        circuit.BootstrapProgress = 0;
        _circuits[circuit.Id] = circuit;

        try
        {
            Directory.CreateDirectory(circuit.DataDirectory);
            // The password itself is not kept: nothing here speaks the control protocol.
            circuit.HashedControlPassword ??= await HashControlPasswordAsync(settings.TorExecutablePath);

            var torrcPath = Path.Combine(circuit.DataDirectory, "torrc");
            await File.WriteAllTextAsync(torrcPath, string.Join('\n',
                $"SocksPort {circuit.BindAddress}:{circuit.SocksPort}",
                $"ControlPort 127.0.0.1:{circuit.ControlPort}",
                $"HashedControlPassword {circuit.HashedControlPassword}",
                $"DataDirectory {circuit.DataDirectory}",
                $"Log {(settings.VerboseLogging ? "info" : "notice")} stdout",
                // tor exits by itself if this process dies without stopping it.
                $"__OwningControllerProcess {Environment.ProcessId}",
                ""));

            var startInfo = new ProcessStartInfo(settings.TorExecutablePath)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("-f");
            startInfo.ArgumentList.Add(torrcPath);

            var listening = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, e) => OnTorOutput(circuit, e.Data, listening);
            process.Exited += (_, _) =>
            {
                listening.TrySetResult(false);
                OnTorExited(circuit, process);
            };

            process.Start();
            circuit.TorProcess = process;
            process.BeginOutputReadLine();

            var timeout = Task.Delay(TimeSpan.FromSeconds(settings.BootstrapTimeoutSeconds));
            if (await Task.WhenAny(listening.Task, timeout) == listening.Task && listening.Task.Result)
            {
                circuit.IsActive = true;
                circuit.StartedAt = DateTime.UtcNow;
                _logger.LogInformation("Tor circuit {CircuitId} listening on SOCKS port {SocksPort} (pid {Pid})",
                    circuit.Id, circuit.SocksPort, process.Id);

                if (_eventBroadcaster != null)
                {
                    await _eventBroadcaster.BroadcastCircuitCreatedAsync(circuit.Id, circuit.SocksPort,
                        circuit.ControlPort, circuit.Status.ToString(), circuit.IsActive, circuit.StartedAt);
                }

                return true;
            }

            _logger.LogError("Tor circuit on SOCKS port {SocksPort} did not open its listener (exit code {ExitCode})",
                circuit.SocksPort, process.HasExited ? process.ExitCode : null);
            await StopProcessAsync(circuit);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start Tor circuit on SOCKS port {SocksPort}", circuit.SocksPort);
            await StopProcessAsync(circuit);
        }

        circuit.Status = TorCircuitStatus.Failed;
        return false;
    }

    /// <summary>
    /// Stops the circuit's tor process and removes the circuit from the list.
    /// </summary>
    public async Task<bool> StopCircuitAsync(string circuitId)
    {
        if (!_circuits.TryRemove(circuitId, out var circuit))
        {
            return false;
        }

        await StopProcessAsync(circuit);
        _logger.LogInformation("Stopped Tor circuit {CircuitId} on SOCKS port {SocksPort}", circuitId, circuit.SocksPort);

        if (_eventBroadcaster != null)
        {
            await _eventBroadcaster.BroadcastCircuitRemovedAsync(circuitId);
        }

        return true;
    }

    public Task<List<TorCircuit>> GetAllCircuitsAsync()
    {
        return Task.FromResult(_circuits.Values.OrderBy(c => c.SocksPort).ToList());
    }

    public Task<List<TorCircuit>> GetActiveCircuitsAsync()
    {
        return Task.FromResult(_circuits.Values.Where(c => c.IsActive).OrderBy(c => c.SocksPort).ToList());
    }

    public Task<TorCircuit?> GetCircuitAsync(string circuitId)
    {
        return Task.FromResult(_circuits.GetValueOrDefault(circuitId));
    }

    /// <summary>
    /// Opens a SOCKS5 connection through the circuit to LatencyTestHost:443 within MaxLatencyMs.
    /// Success records the latency and clears the failure count; failure counts one more and marks
    /// the circuit Degraded.
    /// </summary>
    public async Task<bool> TestCircuitLatencyAsync(string circuitId)
    {
        if (!_circuits.TryGetValue(circuitId, out var circuit) || !circuit.IsActive)
        {
            return false;
        }

        var stopwatch = Stopwatch.StartNew();
        var success = false;
        try
        {
            using var cts = new CancellationTokenSource(_settingsMonitor.CurrentValue.MaxLatencyMs);
            using var client = new TcpClient();
            await client.ConnectAsync(circuit.Host, circuit.SocksPort, cts.Token);
            var stream = client.GetStream();
            var reply = new byte[4];

            // Greeting offering "no authentication", then CONNECT to a domain name.
            await stream.WriteAsync(new byte[] { 5, 1, 0 }, cts.Token);
            await stream.ReadExactlyAsync(reply.AsMemory(0, 2), cts.Token);
            var host = Encoding.ASCII.GetBytes(LatencyTestHost);
            byte[] request = [5, 1, 0, 3, (byte)host.Length, .. host, 443 >> 8, 443 & 0xFF];
            await stream.WriteAsync(request, cts.Token);
            await stream.ReadExactlyAsync(reply, cts.Token);
            success = reply[1] == 0;
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
            _logger.LogDebug(ex, "Latency test through Tor circuit {CircuitId} failed", circuitId);
        }

        circuit.LastHealthCheck = DateTime.UtcNow;
        if (success)
        {
            circuit.LastLatency = stopwatch.Elapsed;
            circuit.FailureCount = 0;
            circuit.Status = TorCircuitStatus.Active;
        }
        else
        {
            circuit.FailureCount++;
            circuit.Status = TorCircuitStatus.Degraded;
        }

        if (_eventBroadcaster != null)
        {
            await _eventBroadcaster.BroadcastCircuitHealthUpdateAsync(circuitId, circuit.LastLatency.TotalMilliseconds, circuit.FailureCount);
        }

        return success;
    }

    /// <summary>
    /// Stops the circuit's tor process and starts it again with the same ports and directory.
    /// </summary>
    public async Task<bool> RestartCircuitAsync(string circuitId)
    {
        if (!_circuits.TryGetValue(circuitId, out var circuit))
        {
            return false;
        }

        await StopProcessAsync(circuit);
        return await StartCircuitAsync(circuit);
    }

    public async Task ShutdownAllAsync()
    {
        await Task.WhenAll(_circuits.Keys.Select(StopCircuitAsync));
    }

    /// <summary>
    /// Reads the hostname file of every hidden service directory under the circuit's
    /// DataDirectory, keyed by the directory name.
    /// </summary>
    public async Task<Dictionary<string, string>> GetOnionAddressesAsync(string circuitId)
    {
        var addresses = new Dictionary<string, string>();
        if (!_circuits.TryGetValue(circuitId, out var circuit) || !Directory.Exists(circuit.DataDirectory))
        {
            return addresses;
        }

        foreach (var directory in Directory.GetDirectories(circuit.DataDirectory))
        {
            var hostnameFile = Path.Combine(directory, "hostname");
            if (File.Exists(hostnameFile))
            {
                addresses[Path.GetFileName(directory)] = (await File.ReadAllTextAsync(hostnameFile)).Trim();
            }
        }

        return addresses;
    }

    /// <summary>
    /// Kills every tor process when the host shuts down.
    /// </summary>
    public void Dispose()
    {
        _healthCheckTimer.Dispose();
        foreach (var circuit in _circuits.Values)
        {
            circuit.IsActive = false;
            circuit.TorProcess?.Kill();
            circuit.TorProcess?.WaitForExit();
        }
    }

    private void OnTorOutput(TorCircuit circuit, string? line, TaskCompletionSource<bool> listening)
    {
        if (line == null)
        {
            return;
        }

        _logger.LogDebug("tor[{SocksPort}] {Line}", circuit.SocksPort, line);
        if (line.Contains("Opened Socks listener"))
        {
            listening.TrySetResult(true);
            return;
        }

        var match = BootstrapPattern.Match(line);
        if (!match.Success)
        {
            return;
        }

        circuit.BootstrapProgress = int.Parse(match.Groups[1].Value);
        if (circuit.BootstrapProgress == 100)
        {
            circuit.Status = TorCircuitStatus.Active;
        }

        _ = _eventBroadcaster?.BroadcastCircuitStatusAsync(circuit.Id, circuit.Status.ToString(), circuit.BootstrapProgress,
            circuit.LastLatency.TotalMilliseconds, circuit.FailureCount, circuit.TotalRequests,
            circuit.TotalBytesTransferred, circuit.LastHealthCheck);
    }

    /// <summary>
    /// Handles a tor process that exits while its circuit is active (a stop clears IsActive first),
    /// restarting it when AutoRestartOnFailure is set and MaxFailures is not yet reached, unless
    /// the host is stopping or the circuit is being stopped (no longer listed).
    /// </summary>
    private void OnTorExited(TorCircuit circuit, Process process)
    {
        if (circuit.TorProcess != process || !circuit.IsActive)
        {
            return;
        }

        var settings = _settingsMonitor.CurrentValue;
        circuit.IsActive = false;
        circuit.Status = TorCircuitStatus.Failed;
        circuit.FailureCount++;
        _logger.LogWarning("Tor process for circuit {CircuitId} exited with code {ExitCode}", circuit.Id, process.ExitCode);

        _ = _eventBroadcaster?.BroadcastCircuitStatusAsync(circuit.Id, circuit.Status.ToString(), circuit.BootstrapProgress,
            circuit.LastLatency.TotalMilliseconds, circuit.FailureCount, circuit.TotalRequests,
            circuit.TotalBytesTransferred, circuit.LastHealthCheck);

        if (settings.AutoRestartOnFailure && circuit.FailureCount < settings.MaxFailures
            && _lifetime?.ApplicationStopping.IsCancellationRequested != true && _circuits.ContainsKey(circuit.Id))
        {
            _ = StartCircuitAsync(circuit);
        }
    }

    /// <summary>
    /// The health check: tests the latency of every active circuit at once.
    /// </summary>
    private async Task TestActiveCircuitsAsync()
    {
        await Task.WhenAll((await GetActiveCircuitsAsync()).Select(c => TestCircuitLatencyAsync(c.Id)));
    }

    private static async Task StopProcessAsync(TorCircuit circuit)
    {
        circuit.IsActive = false;
        circuit.Status = TorCircuitStatus.Stopped;
        circuit.StartedAt = null;
        var process = circuit.TorProcess;
        circuit.TorProcess = null;
        if (process == null)
        {
            return;
        }

        process.Kill();
        await process.WaitForExitAsync();
        process.Dispose();
    }

    private static async Task<string> HashControlPasswordAsync(string torExecutablePath)
    {
        var startInfo = new ProcessStartInfo(torExecutablePath)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add("--hash-password");
        startInfo.ArgumentList.Add(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        startInfo.ArgumentList.Add("--quiet");

        using var process = Process.Start(startInfo)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return output.Trim().Split('\n')[^1].Trim();
    }
}
