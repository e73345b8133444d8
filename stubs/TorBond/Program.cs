// Stand-in for the TorBond process that 005 TorBondService drives through files.
// It reads {config-dir}/torbond-config.json and runs one Debian tor per instance (connectionCount of them:
// SocksPort startingSocksPort+i, ControlPort startingControlPort+i, DataDirectory {dataDirectoryBase}/tor_{port}),
// with a HiddenServiceDir {DataDirectory}/hs_{name} for each listed hidden service, so tor writes the
// hs_{name}/hostname files the service reads. When {config-dir}/.reload appears it is deleted, the torrc files
// are rewritten, running tors get SIGHUP (one that dies of it is started again), instances no longer listed are
// stopped, new ones started, and hs_ folders no longer listed are removed.
// Without internet tor never bootstraps, but it listens on its SocksPort and makes the onion keys.
// Start: dotnet run --project stubs/TorBond -- --config-dir /var/lib/solmerex/torbond
//        [--data-dir /var/lib/solmerex/tor-data --socks-port 9060 --control-port 9150 --count 3 --tor /usr/bin/tor]
// (the bracketed values are used only while torbond-config.json does not exist yet).
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string Opt(string name, string fallback) => options.GetValueOrDefault(name, fallback);

var configDir = Opt("config-dir", "/var/lib/solmerex/torbond");
var configPath = Path.Combine(configDir, "torbond-config.json");
var triggerPath = Path.Combine(configDir, ".reload");
var torPath = Opt("tor", File.Exists("/usr/bin/tor") ? "/usr/bin/tor" : "tor");
var defaults = new TorBondConfig
{
    DataDirectoryBase = Opt("data-dir", "/var/lib/solmerex/tor-data"),
    StartingSocksPort = int.Parse(Opt("socks-port", "9060")),
    StartingControlPort = int.Parse(Opt("control-port", "9150")),
    ConnectionCount = int.Parse(Opt("count", "3")),
};
var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };
var running = new Dictionary<int, Process>();
var current = defaults;
var privateDir = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });

Directory.CreateDirectory(configDir);
Apply();
while (!stop.IsCancellationRequested)
{
    try { await Task.Delay(1000, stop.Token); } catch (OperationCanceledException) { break; }
    if (File.Exists(triggerPath))
    {
        File.Delete(triggerPath);
        Log("Reload triggered");
        Apply();
    }
}
foreach (var process in running.Values) Kill(process);
Log("Stopped");

// Brings the tor processes in line with the config file.
void Apply()
{
    try
    {
        if (File.Exists(configPath)) current = JsonSerializer.Deserialize<TorBondConfig>(File.ReadAllText(configPath), jsonOptions) ?? defaults;
    }
    catch (Exception ex)
    {
        Log($"Cannot read {configPath}: {ex.Message}; keeping the previous config");
    }
    var config = current;

    var wanted = Enumerable.Range(0, Math.Max(config.ConnectionCount, 1)).Select(i => config.StartingSocksPort + i).ToList();
    foreach (var port in running.Keys.Except(wanted).ToList())
    {
        Kill(running[port]);
        running.Remove(port);
    }

    for (var i = 0; i < wanted.Count; i++)
    {
        var port = wanted[i];
        var dataDir = Path.Combine(config.DataDirectoryBase, $"tor_{port}");
        Directory.CreateDirectory(dataDir, privateDir);
        var torrc = new List<string>
        {
            $"SocksPort 127.0.0.1:{port}",
            $"ControlPort 127.0.0.1:{config.StartingControlPort + i}",
            "CookieAuthentication 1",
            $"DataDirectory {dataDir}",
            $"Log notice file {Path.Combine(dataDir, "tor.log")}",
            $"__OwningControllerProcess {Environment.ProcessId}",
        };
        foreach (var hs in config.EnableHiddenServices ? config.HiddenServices : [])
        {
            if (i > 0 && !hs.EnableMultipleOnions)
            {
                continue;
            }
            torrc.Add($"HiddenServiceDir {Path.Combine(dataDir, "hs_" + hs.Name)}");
            torrc.Add($"HiddenServicePort {hs.VirtualPort} {hs.TargetHost}:{hs.TargetPort}");
        }
        var torrcPath = Path.Combine(dataDir, "torrc");
        File.WriteAllLines(torrcPath, torrc);

        if (running.TryGetValue(port, out var process) && !process.HasExited)
        {
            Log($"tor_{port}: reloading (SIGHUP to {process.Id})");
            kill(process.Id, 1);
        }
        // A tor that has not set up its signal handlers yet is ended by SIGHUP; it is started again on the new torrc.
        if (process is null || process.WaitForExit(500))
        {
            process = Process.Start(new ProcessStartInfo(torPath, ["-f", torrcPath]))!;
            running[port] = process;
            Log($"tor_{port}: started tor {process.Id} with {torrc.Count(l => l.StartsWith("HiddenServiceDir"))} hidden service(s)");
        }

        // Hidden service folders no longer listed go away, so their onion addresses are no longer found.
        foreach (var stale in Directory.GetDirectories(dataDir, "hs_*").Where(d => !torrc.Contains($"HiddenServiceDir {d}")))
        {
            Directory.Delete(stale, true);
            Log($"tor_{port}: removed {Path.GetFileName(stale)}");
        }
    }
}

void Kill(Process process)
{
    if (!process.HasExited)
    {
        process.Kill();
        process.WaitForExit(5000);
    }
}

static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} torbond: {message}");

[DllImport("libc", SetLastError = true)]
static extern int kill(int pid, int signal);

/// <summary>torbond-config.json as 005 TorBondService writes it.</summary>
class TorBondConfig
{
    public int ConnectionCount { get; set; } = 3;
    public int StartingSocksPort { get; set; } = 9060;
    public int StartingControlPort { get; set; } = 9150;
    public string DataDirectoryBase { get; set; } = "/var/lib/solmerex/tor-data";
    public bool EnableHiddenServices { get; set; } = true;
    public List<HiddenService> HiddenServices { get; set; } = new();
}

/// <summary>One entry of hiddenServices.</summary>
class HiddenService
{
    public string Name { get; set; } = "";
    public int VirtualPort { get; set; } = 80;
    public string TargetHost { get; set; } = "127.0.0.1";
    public int TargetPort { get; set; }
    public bool EnableMultipleOnions { get; set; } = true;
}
