/*
 * Exposes Tor management over HTTP: it reports status, circuits and settings, starts, stops and
 * restarts the service, and switches gateway mode. It also lists and toggles hidden services and
 * outbound routing for stored proxy hosts. Each action catches any exception, logs it and answers
 * 500 with the exception message. The hidden-service actions follow one order: load the tracked
 * ProxyHost, call the Tor service, save the changed row, then rebuild that host's nginx config
 * from a fresh read and reload nginx. ServiceName can assign TorServiceName on the tracked row,
 * and the next SaveChangesAsync stores it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Tor.Interfaces;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// Authorization applies to the whole class, so every action needs an authenticated caller. The
/// exceptions are the actions marked AllowAnonymous: status, circuit list, settings and
/// gateway-status. Fetching a single circuit by id still requires authentication.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class TorController : ControllerBase
{
    private readonly ITorService torService;
    /// <summary>
    /// Serves both the read-only listing queries and change tracking for the hidden-service
    /// actions. Entities found through it are saved by the same instance.
    /// </summary>
    private readonly ApplicationDbContext context;
    private readonly ILogger<TorController> logger;
    /// <summary>
    /// Used only through ServiceName, to make a service name when a host has none stored.
    /// </summary>
    private readonly ITorBondService torBond;
    /// <summary>
    /// Used only by WriteNginxConfigAsync, after a hidden-service change has been saved.
    /// </summary>
    private readonly INginxConfigService nginxConfig;

    public TorController(
        ITorService torService,
        ApplicationDbContext context,
        ILogger<TorController> logger,
        ITorBondService torBond,
        INginxConfigService nginxConfig)
    {
        this.torService = torService;
        this.context = context;
        this.logger = logger;
        this.torBond = torBond;
        this.nginxConfig = nginxConfig;
    }

    /// <summary>
    /// Gets the current status of the Tor service.
    /// </summary>
    [HttpGet("status")]
    [AllowAnonymous]
    public async Task<ActionResult<Tor.Models.TorStatus>> GetStatus()
    {
        try
        {
            var status = await torService.GetStatusAsync();
            return Ok(status);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get Tor status");
            // The error body carries ex.Message alongside a fixed label, and the same shape is
            // used by every catch block in this class.
            return StatusCode(500, new { error = "Failed to get Tor status", message = ex.Message });
        }
    }

    /// <summary>
    /// Gets all active Tor circuits.
    /// </summary>
    [HttpGet("circuits")]
    [AllowAnonymous]
    public async Task<ActionResult<IEnumerable<Tor.Models.TorCircuit>>> GetCircuits()
    {
        try
        {
            var circuits = await torService.GetCircuitsAsync();
            return Ok(circuits);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get Tor circuits");
            return StatusCode(500, new { error = "Failed to get circuits", message = ex.Message });
        }
    }

    /// <summary>
    /// Gets a specific circuit by ID.
    /// </summary>
    [HttpGet("circuits/{circuitId}")]
    public async Task<ActionResult<Tor.Models.TorCircuit>> GetCircuit(string circuitId)
    {
        try
        {
            var circuits = await torService.GetCircuitsAsync();
            // All circuits are fetched and filtered in memory. The string == comparison is ordinal
            // and case-sensitive, and if ids repeat the first match in list order wins.
            var circuit = circuits.FirstOrDefault(c => c.Id == circuitId);

            // A missing id yields 404 with the requested id echoed back. A service failure is
            // handled separately and yields 500.
            if (circuit is null)
            {
                return NotFound(new { error = "Circuit not found", circuitId });
            }

            return Ok(circuit);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get circuit {Id}", circuitId);
            return StatusCode(500, new { error = "Failed to get circuit", message = ex.Message });
        }
    }

    /// <summary>
    /// Creates a new Tor circuit with a fresh IP address.
    /// </summary>
    [HttpPost("circuits/new")]
    public async Task<ActionResult<Tor.Models.TorCircuit>> CreateCircuit()
    {
        try
        {
            // The returned circuit is passed through as-is; its Id is only used for the log line.
            var circuit = await torService.CreateNewCircuitAsync();
            logger.LogInformation("Created new Tor circuit: {Id}", circuit.Id);
            return Ok(circuit);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to create new circuit");
            return StatusCode(500, new { error = "Failed to create circuit", message = ex.Message });
        }
    }

    /// <summary>
    /// Closes a specific circuit.
    /// </summary>
    [HttpDelete("circuits/{circuitId}")]
    public async Task<ActionResult> CloseCircuit(string circuitId)
    {
        try
        {
            // No existence check is made here. The success response depends only on
            // CloseCircuitAsync completing without throwing, so an unknown id gets 200 unless the
            // service throws.
            await torService.CloseCircuitAsync(circuitId);
            logger.LogInformation("Closed Tor circuit: {Id}", circuitId);
            return Ok(new { message = "Circuit closed successfully", circuitId });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to close circuit {Id}", circuitId);
            return StatusCode(500, new { error = "Failed to close circuit", message = ex.Message });
        }
    }

    /// <summary>
    /// Gets the current Tor settings.
    /// </summary>
    [HttpGet("settings")]
    [AllowAnonymous]
    public ActionResult<Tor.Models.TorSettings> GetSettings()
    {
        try
        {
            var settings = torService.GetSettings();
            return Ok(settings);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get Tor settings");
            return StatusCode(500, new { error = "Failed to get settings", message = ex.Message });
        }
    }

    /// <summary>
    /// Updates Tor settings.
    /// </summary>
    [HttpPut("settings")]
    public async Task<ActionResult<Tor.Models.TorSettings>> UpdateSettings([FromBody] TorSettingsUpdateRequest settings)
    {
        try
        {
            // The response is read back from the service after the update rather than echoing the
            // request body. The client therefore sees the settings as the service holds them.
            await torService.UpdateSettingsAsync(settings);
            logger.LogInformation("Tor settings updated");
            var updated = torService.GetSettings();
            return Ok(updated);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to update Tor settings");
            return StatusCode(500, new { error = "Failed to update settings", message = ex.Message });
        }
    }

    /// <summary>
    /// Starts the Tor service.
    /// </summary>
    [HttpPost("start")]
    public async Task<ActionResult> StartTor()
    {
        try
        {
            await torService.StartAsync();
            logger.LogInformation("Tor service started");

            // Status is read after StartAsync returns, so the response reflects whatever state the
            // service reports at that moment.
            var status = await torService.GetStatusAsync();
            return Ok(new { message = "Tor service started", status });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to start Tor service");
            return StatusCode(500, new { error = "Failed to start Tor", message = ex.Message });
        }
    }

    /// <summary>
    /// Stops the Tor service.
    /// </summary>
    [HttpPost("stop")]
    public async Task<ActionResult> StopTor()
    {
        try
        {
            // Unlike start and restart, no status is fetched afterwards; the response is a fixed
            // message.
            await torService.StopAsync();
            logger.LogInformation("Tor service stopped");
            return Ok(new { message = "Tor service stopped" });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to stop Tor service");
            return StatusCode(500, new { error = "Failed to stop Tor", message = ex.Message });
        }
    }

    /// <summary>
    /// Restarts the Tor service.
    /// </summary>
    [HttpPost("restart")]
    public async Task<ActionResult> RestartTor()
    {
        try
        {
            await torService.RestartAsync();
            logger.LogInformation("Tor service restarted");

            var status = await torService.GetStatusAsync();
            return Ok(new { message = "Tor service restarted", status });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to restart Tor service");
            return StatusCode(500, new { error = "Failed to restart Tor", message = ex.Message });
        }
    }

    /// <summary>
    /// Gets all proxy hosts with hidden service enabled.
    /// </summary>
    [HttpGet("hidden-services")]
    public async Task<ActionResult> GetHiddenServices()
    {
        try
        {
            // EF translates the filter and the anonymous projection into the query, so only the
            // listed columns of hidden-service hosts are read.
            var hosts = await context.ProxyHosts
                .Where(p => p.TorHiddenServiceEnabled)
                .Select(p => new
                {
                    p.Id,
                    p.DomainNames,
                    OnionAddress = p.TorOnionAddress,
                    HiddenServicePort = p.TorHiddenServicePort,
                    p.Enabled,
                    p.CreatedAt
                })
                .ToListAsync();

            return Ok(hosts);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get hidden services");
            return StatusCode(500, new { error = "Failed to get hidden services", message = ex.Message });
        }
    }

    /// <summary>
    /// Enables hidden service for a proxy host and returns the onion address.
    /// </summary>
    [HttpPost("hidden-services/{proxyHostId}/enable")]
    public async Task<ActionResult> EnableHiddenService(int proxyHostId)
    {
        try
        {
            // FindAsync returns a tracked entity, which is why the property changes below are
            // picked up by SaveChangesAsync without an explicit Update call.
            var proxyHost = await context.ProxyHosts.FindAsync(proxyHostId);
            if (proxyHost is null)
            {
                return NotFound(new { error = "Proxy host not found", proxyHostId });
            }

            // A null TorHiddenServicePort falls back to 80 for the Tor call, but the null is not
            // written back to the row. ServiceName may fill TorServiceName here; that value is
            // persisted by the save below. If this call throws, nothing has been saved and nginx
            // is untouched.
            var onionAddress = await torService.EnableHiddenServiceAsync(proxyHostId, ServiceName(proxyHost), proxyHost.TorHiddenServicePort ?? 80);

            proxyHost.TorHiddenServiceEnabled = true;
            proxyHost.TorOnionAddress = onionAddress;
            // The save must come before the nginx step, because WriteNginxConfigAsync reads the
            // host from the database. If it ran first, the config would be built without the new
            // onion address. If the nginx step then throws, the database change stays and the
            // caller gets 500.
            await context.SaveChangesAsync();
            await WriteNginxConfigAsync(proxyHostId);

            logger.LogInformation("Enabled hidden service for proxy host {ProxyHostId}: {OnionAddress}", proxyHostId, onionAddress);
            return Ok(new { message = "Hidden service enabled", proxyHostId, onionAddress });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to enable hidden service for proxy host {ProxyHostId}", proxyHostId);
            return StatusCode(500, new { error = "Failed to enable hidden service", message = ex.Message });
        }
    }

    /// <summary>
    /// Disables hidden service for a proxy host.
    /// </summary>
    [HttpPost("hidden-services/{proxyHostId}/disable")]
    public async Task<ActionResult> DisableHiddenService(int proxyHostId)
    {
        try
        {
            var proxyHost = await context.ProxyHosts.FindAsync(proxyHostId);
            if (proxyHost is null)
            {
                return NotFound(new { error = "Proxy host not found", proxyHostId });
            }

            // ServiceName is resolved the same way as on enable, so the Tor service is asked to
            // remove the name that was created for this host.
            await torService.DisableHiddenServiceAsync(proxyHostId, ServiceName(proxyHost));

            proxyHost.TorHiddenServiceEnabled = false;
            proxyHost.TorOnionAddress = null;
            // The port is cleared along with the address, so a later enable uses 80 unless a port
            // is set again. TorServiceName is kept, so re-enabling reuses the same name.
            proxyHost.TorHiddenServicePort = null;
            await context.SaveChangesAsync();
            await WriteNginxConfigAsync(proxyHostId);

            logger.LogInformation("Disabled hidden service for proxy host {ProxyHostId}", proxyHostId);
            return Ok(new { message = "Hidden service disabled", proxyHostId });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to disable hidden service for proxy host {ProxyHostId}", proxyHostId);
            return StatusCode(500, new { error = "Failed to disable hidden service", message = ex.Message });
        }
    }

    /// <summary>
    /// Regenerates the onion address for a hidden service.
    /// </summary>
    [HttpPost("hidden-services/{proxyHostId}/regenerate")]
    public async Task<ActionResult> RegenerateOnionAddress(int proxyHostId)
    {
        try
        {
            var proxyHost = await context.ProxyHosts.FindAsync(proxyHostId);
            if (proxyHost is null)
            {
                return NotFound(new { error = "Proxy host not found", proxyHostId });
            }

            // Regeneration is refused with 400 for a host whose hidden service is off. That case
            // never reaches the Tor service or nginx.
            if (!proxyHost.TorHiddenServiceEnabled)
            {
                return BadRequest(new { error = "Hidden service not enabled for this proxy host" });
            }

            // Uses the same name and port fallback as enable. Only the onion address changes on
            // the row; the enabled flag and port are left as they are.
            var newOnionAddress = await torService.RegenerateOnionAddressAsync(proxyHostId, ServiceName(proxyHost), proxyHost.TorHiddenServicePort ?? 80);

            proxyHost.TorOnionAddress = newOnionAddress;
            await context.SaveChangesAsync();
            await WriteNginxConfigAsync(proxyHostId);

            logger.LogInformation("Regenerated onion address for proxy host {ProxyHostId}: {OnionAddress}", proxyHostId, newOnionAddress);
            return Ok(new { message = "Onion address regenerated", proxyHostId, onionAddress = newOnionAddress });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to regenerate onion address for proxy host {ProxyHostId}", proxyHostId);
            return StatusCode(500, new { error = "Failed to regenerate onion address", message = ex.Message });
        }
    }

    /// <summary>
    /// Gets the gateway status showing if Tor gateway mode is active.
    /// </summary>
    [HttpGet("gateway-status")]
    [AllowAnonymous]
    public async Task<ActionResult> GetGatewayStatus()
    {
        try
        {
            // Settings, circuits and status are fetched separately. The circuit list is enumerated
            // several times below for the ports, counts and primary port.
            var settings = torService.GetSettings();
            var circuits = await torService.GetCircuitsAsync();

            // Get actual status from Tor service (not gateway status)
            var torStatus = await torService.GetStatusAsync();

            // The value is whatever HOSTNAME holds, not necessarily an IP address. When HOSTNAME
            // is unset, "garvirio-net" goes into connectionString.
            var hostName = Environment.GetEnvironmentVariable("HOSTNAME") ?? "garvirio-net";
            var defaultSocksPort = circuits.FirstOrDefault(c => c.IsActive)?.SocksPort ?? settings.StartingSocksPort;

            // The names are those of the web UI's TorGatewayStatusDto.
            return Ok(new
            {
                gatewayEnabled = settings.GatewayModeEnabled,
                bindAddress = settings.GatewayModeEnabled ? "0.0.0.0" : settings.SocksBindAddress,
                hostname = hostName,
                ports = circuits.Where(c => c.IsActive).Select(c => c.SocksPort).ToList(),
                primaryPort = defaultSocksPort,
                connectionString = settings.GatewayModeEnabled
                    ? $"socks5://{hostName}:{defaultSocksPort}"
                    : $"socks5://127.0.0.1:{defaultSocksPort}",
                // Report actual Tor service status
                isRunning = torStatus?.IsRunning ?? false,
                activeCircuits = circuits.Count(c => c.IsActive),
                busyCircuits = circuits.Count(c => c.Status == Tor.Models.TorCircuitStatus.Busy)
            });
        }
        catch (Exception ex)
        {
            // Any failure among the three service calls or the response build lands here.
            logger.LogError(ex, "Failed to get gateway status");
            return StatusCode(500, new { error = "Failed to get gateway status", message = ex.Message });
        }
    }

    /// <summary>
    /// Sets the gateway mode (binds Tor SOCKS proxy to 0.0.0.0).
    /// </summary>
    [HttpPost("gateway-mode")]
    public async Task<ActionResult> SetGatewayMode([FromBody] GatewayModeRequest request)
    {
        try
        {
            var settings = torService.GetSettings();
            settings.GatewayModeEnabled = request.Enabled;
            settings.SocksBindAddress = request.Enabled ? "0.0.0.0" : "127.0.0.1";

            await torService.UpdateSettingsAsync(settings);

            // Restart Tor if it's running to apply the new bind address
            var status = await torService.GetStatusAsync();
            // The restart happens only when the service reports running; a null status or a
            // stopped service skips it. The settings update above has already been applied either
            // way.
            if (status?.IsRunning == true)
            {
                logger.LogInformation("Restarting Tor service to apply gateway mode change");
                await torService.RestartAsync();
            }

            logger.LogInformation("Gateway mode {Action}", request.Enabled ? "enabled" : "disabled");
            // The response is the same body as GET gateway-status. That method has its own
            // try/catch, so its failures come back as its 500 response rather than through this
            // catch block.
            return await GetGatewayStatus();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set gateway mode");
            return StatusCode(500, new { error = "Failed to set gateway mode", message = ex.Message });
        }
    }

    /// <summary>
    /// Gets all proxy hosts with outbound Tor routing enabled.
    /// </summary>
    [HttpGet("outbound-routing")]
    public async Task<ActionResult> GetOutboundRoutingHosts()
    {
        try
        {
            // Lists hosts with outbound Tor routing enabled, projecting routing mode and circuit
            // count in the query. Nothing here reads or changes Tor state.
            var hosts = await context.ProxyHosts
                .Where(p => p.TorOutboundEnabled)
                .Select(p => new
                {
                    p.Id,
                    p.DomainNames,
                    RoutingMode = p.TorRoutingMode,
                    CircuitCount = p.TorCircuitCount,
                    p.Enabled
                })
                .ToListAsync();

            return Ok(hosts);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get outbound routing hosts");
            return StatusCode(500, new { error = "Failed to get outbound routing hosts", message = ex.Message });
        }
    }

    /// <summary>
    /// The host's TorBond service name, the one the proxy host endpoints use: the stored
    /// TorServiceName, or one made from its first domain and stored with the row.
    /// </summary>
    private string ServiceName(ProxyHost proxyHost) =>
        proxyHost.TorServiceName ??= torBond.GenerateServiceName(proxyHost.DomainNames.FirstOrDefault() ?? string.Empty);

    /// <summary>
    /// Rewrites the host's nginx config, whose server_name carries its onion address, and reloads nginx.
    /// </summary>
    private async Task WriteNginxConfigAsync(int proxyHostId)
    {
        // Reads the host again without tracking, including the access list and locations the
        // config generator receives. Because it runs after SaveChangesAsync, it sees the values
        // just stored. FirstAsync throws if the row no longer exists, and the caller turns that
        // into 500.
        var proxyHost = await context.ProxyHosts.AsNoTracking()
            .Include(p => p.AccessList)
            .Include(p => p.Locations)
            .FirstAsync(p => p.Id == proxyHostId);
        // Generate, test and reload run in that order. The reload is reached only if generation
        // and the test call both complete without throwing.
        await nginxConfig.GenerateProxyHostConfigAsync(proxyHost);
        await nginxConfig.TestNginxConfigAsync();
        await nginxConfig.ReloadNginxAsync();
    }
}
