/*
 * Serves the cluster REST API under api/cluster. It offers read views of node status,
 * configuration versions, the change journal, sync operations, log files and cluster settings,
 * plus admin actions that trigger syncs, rebuild nginx configuration, choose a primary node and
 * run leader election. Data comes either straight from the Entity Framework context or through the
 * sync, sync-progress, conflict-resolution and leader-election services, and is mostly reshaped
 * into anonymous objects before it is returned. Every action wraps its work in a try/catch that
 * logs the exception and answers 500. The instance id resolved in the constructor is the one
 * shared value; it marks which node answered and scopes per-node queries.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Infrastructure.Services;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// The class-level Authorize requires an authenticated user for every action. GetHealth opts out
/// with AllowAnonymous. The actions that change the primary node, the cluster settings or the
/// leader state also demand the admin role.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class ClusterController : ControllerBase
{
    /// <summary>
    /// Used directly for instance, version, journal and settings reads, for loading entities before
    /// regeneration, and for the settings upsert; other work goes through the injected services.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly IConfigurationSyncService _syncService;
    private readonly INginxConfigService _nginxConfig;
    /// <summary>
    /// Source of the user-initiated sync operation records shown by the history, detail and
    /// in-progress endpoints.
    /// </summary>
    private readonly ISyncProgressService _syncProgress;
    private readonly ILogger<ClusterController> _logger;
    /// <summary>
    /// Optional. When null, GetDiagnosticInfo reports SignalR as disabled, not connected and with
    /// zero peer connections, instead of failing.
    /// </summary>
    private readonly SignalRPeerManager? _peerManager;
    private readonly IConflictResolutionService _conflictResolution;
    /// <summary>
    /// Optional. When null, GetLeader answers 200 with Enabled false, while TriggerElection and
    /// ClearLeaderOverride answer 503.
    /// </summary>
    private readonly ILeaderElectionService? _leaderElection;
    /// <summary>
    /// Identity of the node serving the request. It is compared with ClusterInstances.InstanceId
    /// and passed to the sync-progress service, so it has to match the id under which this node is
    /// stored.
    /// </summary>
    private readonly string _instanceId;

    /// <summary>
    /// The peer manager and leader-election service have null defaults, so the controller can still
    /// be built when they are not supplied; the other six dependencies are required.
    /// </summary>
    public ClusterController(
        ApplicationDbContext context,
        IConfigurationSyncService syncService,
        INginxConfigService nginxConfig,
        ISyncProgressService syncProgress,
        ILogger<ClusterController> logger,
        IConflictResolutionService conflictResolution,
        SignalRPeerManager? peerManager = null,
        ILeaderElectionService? leaderElection = null)
    {
        _context = context;
        _syncService = syncService;
        _nginxConfig = nginxConfig;
        _syncProgress = syncProgress;
        _logger = logger;
        _peerManager = peerManager;
        _conflictResolution = conflictResolution;
        _leaderElection = leaderElection;
        // INSTANCE_ID takes precedence when set, otherwise the machine name is used. The result is
        // fixed for the lifetime of this controller object.
        _instanceId = Environment.GetEnvironmentVariable("INSTANCE_ID")
            ?? Environment.MachineName
            ?? Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Get current cluster status and instances
    /// </summary>
    [HttpGet("status")]
    public async Task<ActionResult> GetClusterStatus()
    {
        try
        {
            // The serial returned by the sync service is the reference every instance is measured
            // against below. LatestConfigVersion is read separately, as the ConfigVersions row
            // with the highest serial, or null when the table is empty.
            var instances = await _syncService.GetClusterStatusAsync();
            var currentSerial = await _syncService.GetCurrentSerialNumberAsync();
            var latestVersion = await _context.ConfigVersions
                .OrderByDescending(cv => cv.SerialNumber)
                .FirstOrDefaultAsync();

            // IsSynchronized and ConfigLag both compare each instance's ConfigSerial with
            // currentSerial. For example, with currentSerial 120, an instance at 117 shows a lag
            // of 3 and counts as out of sync, while one at 120 is synchronized. An instance ahead
            // of this node gets a negative lag and still counts as synchronized. The Summary uses
            // the same >= and < tests, so Synchronized plus OutOfSync equals TotalInstances, as
            // Healthy plus Unhealthy does.
            return Ok(new
            {
                CurrentInstanceId = _instanceId,
                CurrentSerialNumber = currentSerial,
                Instances = instances.Select(i => new
                {
                    i.InstanceId,
                    i.InstanceName,
                    i.IpAddress,
                    i.Port,
                    i.LastHeartbeat,
                    TimeSinceHeartbeat = DateTime.UtcNow - i.LastHeartbeat,
                    i.ConfigSerial,
                    IsSynchronized = i.ConfigSerial >= currentSerial,
                    ConfigLag = currentSerial - i.ConfigSerial,
                    i.IsHealthy,
                    i.Version
                }),
                LatestConfigVersion = latestVersion != null ? new
                {
                    latestVersion.SerialNumber,
                    latestVersion.MasterInstance,
                    latestVersion.LastModified,
                    latestVersion.ProxyHostCount,
                    latestVersion.StreamCount,
                    latestVersion.RedirectionCount,
                    latestVersion.DeadHostCount,
                    latestVersion.RefreshSeconds,
                    latestVersion.RetrySeconds,
                    latestVersion.ExpireSeconds,
                    latestVersion.MinimumTTL
                } : null,
                Summary = new
                {
                    TotalInstances = instances.Count(),
                    HealthyInstances = instances.Count(i => i.IsHealthy),
                    UnhealthyInstances = instances.Count(i => !i.IsHealthy),
                    SynchronizedInstances = instances.Count(i => i.ConfigSerial >= currentSerial),
                    OutOfSyncInstances = instances.Count(i => i.ConfigSerial < currentSerial)
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get cluster status");
            // Details passes the exception message to the caller; every action in this controller
            // ends with the same log-then-500 pattern.
            return StatusCode(500, new { Error = "Failed to get cluster status", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get all cluster instances
    /// </summary>
    [HttpGet("instances")]
    public async Task<ActionResult> GetInstances()
    {
        try
        {
            // Returns the stored ClusterInstance entities sorted by name, without the reshaping
            // and lag figures that GetClusterStatus adds.
            var instances = await _context.ClusterInstances
                .OrderBy(i => i.InstanceName)
                .ToListAsync();

            return Ok(instances);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get cluster instances");
            return StatusCode(500, new { Error = "Failed to get cluster instances", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get details for a specific instance
    /// </summary>
    [HttpGet("instances/{instanceId}")]
    public async Task<ActionResult> GetInstance(string instanceId)
    {
        try
        {
            // Matching is on the exact InstanceId. An unknown id yields 404 with the id echoed in
            // the error, not an empty 200.
            var instance = await _context.ClusterInstances
                .FirstOrDefaultAsync(i => i.InstanceId == instanceId);

            if (instance == null)
            {
                return NotFound(new { Error = $"Instance '{instanceId}' not found" });
            }

            return Ok(instance);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get instance details");
            return StatusCode(500, new { Error = "Failed to get instance details", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get current instance details (the instance this API is running on)
    /// </summary>
    [HttpGet("current")]
    public async Task<ActionResult> GetCurrentInstance()
    {
        try
        {
            var instance = await _context.ClusterInstances
                .FirstOrDefaultAsync(i => i.InstanceId == _instanceId);

            if (instance == null)
            {
                // A node with no ClusterInstances row still gets 200. The reply holds only its id
                // and the INSTANCE_NAME variable, or the id again when that variable is unset.
                return Ok(new
                {
                    InstanceId = _instanceId,
                    InstanceName = Environment.GetEnvironmentVariable("INSTANCE_NAME") ?? _instanceId,
                    Note = "Instance not yet registered (will register on next heartbeat)"
                });
            }

            return Ok(instance);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get current instance details");
            return StatusCode(500, new { Error = "Failed to get current instance details", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get configuration version history
    /// </summary>
    [HttpGet("config-versions")]
    public async Task<ActionResult> GetConfigVersions([FromQuery] int limit = 50)
    {
        try
        {
            // Newest versions first, cut to limit rows. The limit defaults to 50 when the query
            // string omits it.
            var versions = await _context.ConfigVersions
                .OrderByDescending(cv => cv.SerialNumber)
                .Take(limit)
                .ToListAsync();

            return Ok(versions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get config versions");
            return StatusCode(500, new { Error = "Failed to get config versions", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get recent configuration changes from the journal
    /// </summary>
    [HttpGet("change-journal")]
    public async Task<ActionResult> GetChangeJournal(
        [FromQuery] int limit = 100,
        [FromQuery] long? fromSerial = null)
    {
        try
        {
            var query = _context.ConfigChangeJournals
                .OrderByDescending(j => j.SerialNumber)
                .AsQueryable();

            // fromSerial is exclusive: only entries with a strictly higher serial are kept.
            if (fromSerial.HasValue)
            {
                query = query.Where(j => j.SerialNumber > fromSerial.Value);
            }

            // Take applies after the descending sort, so the newest entries are the ones kept. For
            // example, with fromSerial 10, a latest serial of 200 and limit 100, the result is
            // serials 200 down to 101, not 11 up to 110.
            var changes = await query.Take(limit).ToListAsync();

            return Ok(changes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get change journal");
            return StatusCode(500, new { Error = "Failed to get change journal", Details = ex.Message });
        }
    }

    /// <summary>
    /// Request a full configuration sync on the current instance
    /// </summary>
    [HttpPost("sync/full")]
    public async Task<ActionResult> RequestFullSync()
    {
        try
        {
            _logger.LogInformation("Full sync requested by user on instance {Instance}", _instanceId);

            // The sync service does the sending; this action only maps its boolean result to 200
            // or 500. A false result gives 500 without Details, since no exception was raised.
            var success = await _syncService.RequestFullSyncAsync();

            if (success)
            {
                return Ok(new
                {
                    Message = "Full sync request sent to all cluster instances",
                    Instance = _instanceId,
                    Timestamp = DateTime.UtcNow
                });
            }

            return StatusCode(500, new { Error = "Failed to send full sync request" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to request full sync");
            return StatusCode(500, new { Error = "Failed to request full sync", Details = ex.Message });
        }
    }

    /// <summary>
    /// Request incremental sync from a specific serial number
    /// </summary>
    [HttpPost("sync/incremental")]
    public async Task<ActionResult> RequestIncrementalSync([FromQuery] long fromSerial)
    {
        try
        {
            _logger.LogInformation(
                "Incremental sync requested from serial {Serial} on instance {Instance}",
                fromSerial, _instanceId);

            // Only six summary fields of each returned change are echoed back. The message and
            // ChangeCount both count the same sequence.
            var changes = await _syncService.RequestIncrementalSyncAsync(fromSerial);

            return Ok(new
            {
                Message = $"Retrieved {changes.Count()} changes since serial {fromSerial}",
                FromSerial = fromSerial,
                ChangeCount = changes.Count(),
                Changes = changes.Select(c => new
                {
                    c.SerialNumber,
                    c.Timestamp,
                    c.SourceInstance,
                    c.EntityType,
                    c.EntityId,
                    c.Operation
                })
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to request incremental sync");
            return StatusCode(500, new { Error = "Failed to request incremental sync", Details = ex.Message });
        }
    }

    /// <summary>
    /// Force regeneration of all nginx configurations
    /// </summary>
    [HttpPost("sync/regenerate")]
    public async Task<ActionResult> RegenerateConfigs()
    {
        try
        {
            // Everything is regenerated from the database in one pass: access lists, then proxy
            // hosts, streams, redirection hosts and dead hosts, then the rate-limit zones, and
            // finally an nginx test and reload.
            _logger.LogInformation(
                "Configuration regeneration requested on instance {Instance}", _instanceId);

            // Retrieve all data needed for regeneration
            var proxyHosts = await _context.ProxyHosts
                .Include(p => p.Certificate)
                .Include(p => p.AccessList)
                .Include(p => p.Locations)
                .Include(p => p.ClientCaCertificate)
                .ToListAsync();

            // Streams are loaded without related entities, unlike the three host types, which
            // carry their certificates.
            var streams = await _context.Streams.ToListAsync();

            var redirectionHosts = await _context.RedirectionHosts
                .Include(r => r.Certificate)
                .ToListAsync();

            var deadHosts = await _context.DeadHosts
                .Include(d => d.Certificate)
                .ToListAsync();

            // These counts come from the lists loaded above and are echoed in the reply. Access
            // lists are regenerated but not counted.
            var counts = new
            {
                ProxyHosts = proxyHosts.Count,
                Streams = streams.Count,
                Redirections = redirectionHosts.Count,
                DeadHosts = deadHosts.Count
            };

            // Regenerate all configurations
            foreach (var accessList in await _context.AccessLists.Include(a => a.Authorizations).Include(a => a.Clients).ToListAsync())
            {
                // Access lists are loaded with their authorizations and clients, and their files
                // are all generated before any host file.
                await _nginxConfig.GenerateAccessListConfigAsync(accessList);
            }

            // Each generator call is awaited in turn. An exception stops the sequence and jumps to
            // the catch, leaving any files already written in place and nginx not reloaded.
            foreach (var proxyHost in proxyHosts)
            {
                await _nginxConfig.GenerateProxyHostConfigAsync(proxyHost);
            }

            foreach (var stream in streams)
            {
                await _nginxConfig.GenerateStreamConfigAsync(stream);
            }

            foreach (var redirectionHost in redirectionHosts)
            {
                await _nginxConfig.GenerateRedirectionHostConfigAsync(redirectionHost);
            }

            foreach (var deadHost in deadHosts)
            {
                await _nginxConfig.GenerateDeadHostConfigAsync(deadHost);
            }

            // Also regenerate shared rate limit zones config
            await _nginxConfig.GenerateRateLimitZonesConfigAsync(proxyHosts);

            // Test and reload NGINX
            await _nginxConfig.TestNginxConfigAsync();
            // Reached only after TestNginxConfigAsync returns without throwing. An exception from
            // the test skips the reload and gives 500.
            await _nginxConfig.ReloadNginxAsync();

            return Ok(new
            {
                Message = "Successfully regenerated all configurations",
                Instance = _instanceId,
                Timestamp = DateTime.UtcNow,
                RegeneratedConfigs = counts
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to regenerate configurations");
            return StatusCode(500, new { Error = "Failed to regenerate configurations", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get recent sync operations (user-initiated)
    /// </summary>
    [HttpGet("sync/history")]
    public async Task<ActionResult> GetSyncHistory([FromQuery] int limit = 50)
    {
        try
        {
            // This node's id and the limit are handed to the sync-progress service. Status is
            // turned into its name string here, and UserEmail is null when the operation has no
            // loaded user.
            var operations = await _syncProgress.GetRecentSyncOperationsAsync(_instanceId, limit);

            return Ok(new
            {
                Instance = _instanceId,
                OperationCount = operations.Count(),
                Operations = operations.Select(op => new
                {
                    OperationId = op.OperationId,
                    op.NodeId,
                    op.PeerNodeId,
                    op.SyncType,
                    op.StartedAt,
                    op.CompletedAt,
                    op.DurationSeconds,
                    Status = op.Status.ToString(),
                    op.TotalEntities,
                    op.SyncedEntities,
                    op.SkippedEntities,
                    op.ConflictedEntities,
                    op.FailedEntities,
                    op.ProgressMessage,
                    op.UserId,
                    UserEmail = op.User?.Email
                })
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get sync history");
            return StatusCode(500, new { Error = "Failed to get sync history", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get details of a specific sync operation
    /// </summary>
    [HttpGet("sync/{operationId:guid}")]
    public async Task<ActionResult> GetSyncOperation(Guid operationId)
    {
        try
        {
            // The guid route constraint keeps paths such as sync/history and sync/current from
            // binding here. A valid GUID with no stored operation gives 404.
            var operation = await _syncProgress.GetSyncOperationAsync(operationId);

            if (operation == null)
            {
                return NotFound(new { Error = $"Sync operation '{operationId}' not found" });
            }

            // Unlike the history list, this passes Status through unconverted and adds
            // SyncDetails, ErrorMessages and the starting and ending serials.
            return Ok(new
            {
                operation.OperationId,
                operation.NodeId,
                operation.PeerNodeId,
                operation.SyncType,
                operation.StartedAt,
                operation.CompletedAt,
                operation.DurationSeconds,
                operation.Status,
                operation.TotalEntities,
                operation.SyncedEntities,
                operation.SkippedEntities,
                operation.ConflictedEntities,
                operation.FailedEntities,
                operation.ProgressMessage,
                operation.SyncDetails,
                operation.ErrorMessages,
                operation.UserId,
                UserEmail = operation.User?.Email,
                operation.StartingSerial,
                operation.EndingSerial
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get sync operation details");
            return StatusCode(500, new { Error = "Failed to get sync operation details", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get current in-progress sync operations
    /// </summary>
    [HttpGet("sync/current")]
    public async Task<ActionResult> GetCurrentSyncOperations()
    {
        try
        {
            // In-progress operations are picked only from what the service returns for a limit of
            // 100. An operation outside that set is not listed.
            var operations = await _syncProgress.GetRecentSyncOperationsAsync(_instanceId, 100);
            var inProgress = operations.Where(op => 
                op.Status == Core.Entities.SyncStatus.InProgress);

            // ProcessedEntities adds the synced, skipped, conflicted and failed counts.
            // ProgressPercentage divides that sum by TotalEntities and rounds to one decimal. For
            // example, 50 synced, 10 skipped, 5 conflicted and 5 failed out of 200 gives 70
            // processed and 35.0 percent. A total of 0 gives 0 instead of a division by zero.
            return Ok(new
            {
                Instance = _instanceId,
                OperationCount = inProgress.Count(),
                Operations = inProgress.Select(op => new
                {
                    OperationId = op.OperationId,
                    op.NodeId,
                    op.PeerNodeId,
                    op.SyncType,
                    op.StartedAt,
                    ElapsedSeconds = (DateTime.UtcNow - op.StartedAt).TotalSeconds,
                    op.TotalEntities,
                    op.SyncedEntities,
                    op.SkippedEntities,
                    op.ConflictedEntities,
                    op.FailedEntities,
                    ProcessedEntities = op.SyncedEntities + op.SkippedEntities + op.ConflictedEntities + op.FailedEntities,
                    ProgressPercentage = op.TotalEntities > 0 
                        ? Math.Round((double)(op.SyncedEntities + op.SkippedEntities + op.ConflictedEntities + op.FailedEntities) / op.TotalEntities * 100, 1)
                        : 0,
                    op.ProgressMessage,
                    op.UserId,
                    UserEmail = op.User?.Email
                })
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get current sync operations");
            return StatusCode(500, new { Error = "Failed to get current sync operations", Details = ex.Message });
        }
    }

    /// <summary>
    /// Health check for cluster endpoint (allows anonymous access for monitoring)
    /// </summary>
    [AllowAnonymous]
    [HttpGet("health")]
    public async Task<ActionResult> GetHealth()
    {
        try
        {
            // Status is "healthy" whenever both sync-service calls return, even if
            // ConfigurationCurrent is false. The response becomes unhealthy with 500 only when one
            // of the calls throws.
            var serial = await _syncService.GetCurrentSerialNumberAsync();
            var isUpToDate = await _syncService.IsConfigurationCurrentAsync();

            return Ok(new
            {
                Status = "healthy",
                InstanceId = _instanceId,
                InstanceName = Environment.GetEnvironmentVariable("INSTANCE_NAME") ?? _instanceId,
                Timestamp = DateTime.UtcNow,
                ConfigSerial = serial,
                ConfigurationCurrent = isUpToDate
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Health check failed");
            // The failure body still names the instance, so a monitor can tell which node failed.
            return StatusCode(500, new { Status = "unhealthy", InstanceId = _instanceId, Error = ex.Message });
        }
    }

    /// <summary>
    /// Get recent application logs
    /// </summary>
    [HttpGet("logs")]
    public async Task<ActionResult> GetLogs([FromQuery] int lines = 100, [FromQuery] string? filter = null)
    {
        try
        {
            // The log directory is fixed. If it does not exist, Directory.GetFiles throws and the
            // catch answers 500. An existing directory with no matching files gets the 200 "No log
            // files found" reply.
            var logPath = "/var/log/garvirio-net";
            // Only the three api-*.log files with the latest write times are considered, ordered
            // newest first.
            var logFiles = Directory.GetFiles(logPath, "api-*.log", SearchOption.TopDirectoryOnly)
                .OrderByDescending(f => System.IO.File.GetLastWriteTimeUtc(f))
                .Take(3)
                .ToList();

            if (!logFiles.Any())
            {
                return Ok(new
                {
                    Instance = _instanceId,
                    LogPath = logPath,
                    Message = "No log files found",
                    Lines = Array.Empty<string>()
                });
            }

            var allLines = new List<string>();
            foreach (var logFile in logFiles)
            {
                var content = await System.IO.File.ReadAllLinesAsync(logFile);
                allLines.AddRange(content.Reverse());
                
                if (allLines.Count >= lines)
                    break;
            }

            var resultLines = allLines.Take(lines);
            
            // The filter runs after the cut to lines, so it searches only those newest lines. It
            // can return fewer lines than requested, never older ones. Matching ignores case.
            if (!string.IsNullOrWhiteSpace(filter))
            {
                resultLines = resultLines.Where(line => 
                    line.Contains(filter, StringComparison.OrdinalIgnoreCase));
            }

            return Ok(new
            {
                Instance = _instanceId,
                LogPath = logPath,
                LogFiles = logFiles.Select(f => Path.GetFileName(f)),
                LineCount = resultLines.Count(),
                Lines = resultLines.ToList()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get logs");
            return StatusCode(500, new { Error = "Failed to get logs", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get diagnostic information about cluster state from this instance's perspective
    /// </summary>
    [HttpGet("diagnostic")]
    public async Task<ActionResult> GetDiagnosticInfo()
    {
        try
        {
            // All registered instances are loaded once and this node's row is found in memory. If
            // the row is missing, InstanceName shows "Unknown".
            var instances = await _context.ClusterInstances
                .OrderBy(i => i.InstanceName)
                .ToListAsync();

            var currentInstance = instances.FirstOrDefault(i => i.InstanceId == _instanceId);

            // The SignalR block reflects only this node's peer manager. The per-instance SignalR
            // fields come from the stored rows, and TimeSinceSignalRHeartbeat is null for an
            // instance that never recorded one.
            return Ok(new
            {
                Timestamp = DateTime.UtcNow,
                ThisInstance = new
                {
                    InstanceId = _instanceId,
                    InstanceName = currentInstance?.InstanceName ?? "Unknown",
                    SignalR = new
                    {
                        IsEnabled = _peerManager != null,
                        IsConnected = _peerManager?.IsConnected ?? false,
                        PeerConnections = _peerManager?.ConnectedPeerCount ?? 0
                    }
                },
                AllInstances = instances.Select(i => new
                {
                    i.InstanceId,
                    i.InstanceName,
                    i.IpAddress,
                    i.ApiPort,
                    i.LastHeartbeat,
                    TimeSinceHeartbeat = DateTime.UtcNow - i.LastHeartbeat,
                    TimeSinceHeartbeatSeconds = (DateTime.UtcNow - i.LastHeartbeat).TotalSeconds,
                    i.LastSignalRHeartbeat,
                    TimeSinceSignalRHeartbeat = i.LastSignalRHeartbeat.HasValue 
                        ? DateTime.UtcNow - i.LastSignalRHeartbeat.Value 
                        : (TimeSpan?)null,
                    i.IsSignalRConnected,
                    i.SignalRConnectionId,
                    i.ConfigSerialNumber,
                    i.IsHealthy,
                    i.Version,
                    i.ConfigCount,
                    IsCurrentInstance = i.InstanceId == _instanceId
                }).ToList()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get diagnostic info");
            return StatusCode(500, new { Error = "Failed to get diagnostic info", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get the current primary node for conflict resolution
    /// </summary>
    [HttpGet("primary")]
    public async Task<ActionResult> GetPrimaryNode()
    {
        try
        {
            // A null or empty id from the service means there is no primary. The empty string is
            // also what ClearPrimaryNode writes, so a cleared primary reads as none here.
            var primaryNodeId = await _conflictResolution.GetPrimaryNodeIdAsync();
            
            if (string.IsNullOrEmpty(primaryNodeId))
            {
                return Ok(new 
                { 
                    HasPrimary = false,
                    NodeId = (string?)null,
                    Message = "No primary node configured. Using timestamp-based conflict resolution."
                });
            }

            // The stored id may name an instance with no ClusterInstances row. In that case
            // HasPrimary is still true and NodeInfo is null.
            var primaryNode = await _context.ClusterInstances
                .FirstOrDefaultAsync(i => i.InstanceId == primaryNodeId);

            return Ok(new
            {
                HasPrimary = true,
                NodeId = primaryNodeId,
                NodeInfo = primaryNode == null ? null : new
                {
                    primaryNode.InstanceId,
                    primaryNode.InstanceName,
                    primaryNode.IpAddress,
                    primaryNode.ApiPort,
                    primaryNode.IsHealthy,
                    primaryNode.LastHeartbeat
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get primary node");
            return StatusCode(500, new { Error = "Failed to get primary node", Details = ex.Message });
        }
    }

    /// <summary>
    /// Set a specific cluster node as the primary for conflict resolution
    /// </summary>
    [HttpPost("primary")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult> SetPrimaryNode([FromBody] SetPrimaryNodeRequest request)
    {
        try
        {
            // An empty, whitespace-only or omitted NodeId is rejected with 400. The DTO defaults
            // NodeId to an empty string, so an omitted field lands here.
            if (string.IsNullOrWhiteSpace(request.NodeId))
            {
                return BadRequest(new { Error = "NodeId is required" });
            }

            // Verify the node exists in cluster
            var node = await _context.ClusterInstances
                .FirstOrDefaultAsync(i => i.InstanceId == request.NodeId);

            // Only an id already present in ClusterInstances can become primary. An unknown id
            // gives 404 and nothing is written.
            if (node == null)
            {
                return NotFound(new { Error = $"Node '{request.NodeId}' not found in cluster" });
            }

            // The authenticated name is passed on as the author of the change; "system" is used
            // when the identity carries no name.
            var userName = User.Identity?.Name ?? "system";
            await _conflictResolution.SetPrimaryNodeIdAsync(request.NodeId, userName);

            _logger.LogInformation("Primary node set to {NodeId} by user {User}", request.NodeId, userName);

            return Ok(new
            {
                Message = $"Primary node set to {request.NodeId}",
                NodeId = request.NodeId,
                InstanceName = node.InstanceName,
                SetBy = userName,
                SetAt = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set primary node");
            return StatusCode(500, new { Error = "Failed to set primary node", Details = ex.Message });
        }
    }

    /// <summary>
    /// Clear the primary node configuration (revert to timestamp-based resolution)
    /// </summary>
    [HttpDelete("primary")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult> ClearPrimaryNode()
    {
        try
        {
            // The primary node is cleared through the conflict-resolution service, as it is set,
            // so its cache reads the empty id at once. No primary gives 200 with nothing changed.
            var setting = await _context.ClusterConfigurations
                .FirstOrDefaultAsync(c => c.Key == "PrimaryNodeId");

            // The check reads the PrimaryNodeId row of ClusterConfigurations directly, while the
            // write below goes through the service. A missing row and a null or empty value all
            // count as no primary.
            if (string.IsNullOrEmpty(setting?.Value))
            {
                return Ok(new { Message = "No primary node was configured", HadPrimary = false });
            }

            var userName = User.Identity?.Name ?? "system";
            // An empty string, not null, is written, and GetPrimaryNode's IsNullOrEmpty check
            // reads it as no primary.
            await _conflictResolution.SetPrimaryNodeIdAsync(string.Empty, userName);
            _logger.LogInformation("Primary node configuration cleared by user {User}", userName);

            return Ok(new
            {
                Message = "Primary node configuration cleared. Cluster will now use timestamp-based conflict resolution.",
                HadPrimary = true,
                ClearedBy = userName,
                ClearedAt = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear primary node");
            return StatusCode(500, new { Error = "Failed to clear primary node", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get cluster settings/configuration
    /// </summary>
    [HttpGet("configuration")]
    public async Task<ActionResult> GetClusterConfiguration()
    {
        try
        {
            // Every Settings row whose key starts with "Cluster." is loaded into one dictionary
            // keyed by the full key.
            var settings = await _context.Settings
                .Where(s => s.Key.StartsWith("Cluster."))
                .ToDictionaryAsync(s => s.Key, s => s.Value);

            // A key that is absent falls back to the same default ClusterConfigurationRequest
            // uses. A present value goes through int.Parse or bool.Parse, so a stored value those
            // cannot read throws, and the request returns 500 rather than the default.
            // ConflictStrategy is returned as stored.
            return Ok(new
            {
                AuditLogRetentionDays = settings.ContainsKey("Cluster.AuditLogRetentionDays") 
                    ? int.Parse(settings["Cluster.AuditLogRetentionDays"]) : 90,
                HeartbeatInterval = settings.ContainsKey("Cluster.HeartbeatInterval") 
                    ? int.Parse(settings["Cluster.HeartbeatInterval"]) : 30,
                SyncCheckInterval = settings.ContainsKey("Cluster.SyncCheckInterval") 
                    ? int.Parse(settings["Cluster.SyncCheckInterval"]) : 60,
                AutoSyncEnabled = settings.ContainsKey("Cluster.AutoSyncEnabled") 
                    ? bool.Parse(settings["Cluster.AutoSyncEnabled"]) : true,
                ConflictStrategy = settings.ContainsKey("Cluster.ConflictStrategy") 
                    ? settings["Cluster.ConflictStrategy"] : "primary_then_timestamp",
                MaxSyncRetries = settings.ContainsKey("Cluster.MaxSyncRetries") 
                    ? int.Parse(settings["Cluster.MaxSyncRetries"]) : 3
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get cluster configuration");
            return StatusCode(500, new { Error = "Failed to get cluster configuration", Details = ex.Message });
        }
    }

    /// <summary>
    /// Save cluster configuration settings
    /// </summary>
    [HttpPost("configuration")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult> SaveClusterConfiguration([FromBody] ClusterConfigurationRequest request)
    {
        try
        {
            // All six keys are written on every save, so a body that omits a field stores the DTO
            // default for it. bool.ToString writes "True" or "False", which bool.Parse in
            // GetClusterConfiguration reads back.
            var settingsToUpdate = new Dictionary<string, string>
            {
                ["Cluster.AuditLogRetentionDays"] = request.AuditLogRetentionDays.ToString(),
                ["Cluster.HeartbeatInterval"] = request.HeartbeatInterval.ToString(),
                ["Cluster.SyncCheckInterval"] = request.SyncCheckInterval.ToString(),
                ["Cluster.AutoSyncEnabled"] = request.AutoSyncEnabled.ToString(),
                ["Cluster.ConflictStrategy"] = request.ConflictStrategy,
                ["Cluster.MaxSyncRetries"] = request.MaxSyncRetries.ToString()
            };

            foreach (var kvp in settingsToUpdate)
            {
                // Each key is looked up on its own. An existing row gets a new Value and
                // ModifiedAt; a missing row is added with both timestamps set.
                var setting = await _context.Settings
                    .FirstOrDefaultAsync(s => s.Key == kvp.Key);

                if (setting != null)
                {
                    setting.Value = kvp.Value;
                    setting.ModifiedAt = DateTime.UtcNow;
                }
                else
                {
                    _context.Settings.Add(new GARVIRIO.NET.Core.Entities.Setting
                    {
                        Key = kvp.Key,
                        Value = kvp.Value,
                        CreatedAt = DateTime.UtcNow,
                        ModifiedAt = DateTime.UtcNow
                    });
                }
            }

            // Updates and inserts for all six keys are saved in a single SaveChangesAsync call, so
            // an exception before this line leaves none of them saved.
            await _context.SaveChangesAsync();

            var userName = User.Identity?.Name ?? "system";
            _logger.LogInformation("Cluster configuration updated by user {User}", userName);

            return Ok(new
            {
                Message = "Cluster configuration saved successfully",
                SavedBy = userName,
                SavedAt = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save cluster configuration");
            return StatusCode(500, new { Error = "Failed to save cluster configuration", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get current leader information
    /// </summary>
    [HttpGet("leader")]
    public async Task<ActionResult> GetLeader()
    {
        try
        {
            // A missing leader-election service is reported as 200 with Enabled false rather than
            // as an error, unlike the two admin leader actions below.
            if (_leaderElection == null)
            {
                return Ok(new
                {
                    Enabled = false,
                    Message = "Leader election service is not available"
                });
            }

            // Every field of the returned leader object is passed through; HasLeader tells whether
            // the node fields carry a leader.
            var leader = await _leaderElection.GetCurrentLeaderAsync();

            return Ok(new
            {
                Enabled = true,
                leader.HasLeader,
                leader.LeaderNodeId,
                leader.LeaderNodeName,
                leader.LeaderIpAddress,
                leader.IsManualOverride,
                leader.IsHealthy,
                leader.ElectedAt,
                leader.ElectedBy
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get leader info");
            return StatusCode(500, new { Error = "Failed to get leader info", Details = ex.Message });
        }
    }

    /// <summary>
    /// Trigger a manual leader election
    /// </summary>
    [HttpPost("leader/elect")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult> TriggerElection()
    {
        try
        {
            if (_leaderElection == null)
            {
                return StatusCode(503, new { Error = "Leader election service is not available" });
            }

            var userName = User.Identity?.Name ?? "system";

            // Clear any override so election runs freely
            await _leaderElection.ClearManualOverrideAsync(userName);

            // A null winner is answered with 200 and an explanatory message, not an error, and no
            // leader fields are returned.
            var winnerId = await _leaderElection.EvaluateAndElectLeaderAsync();

            if (winnerId == null)
            {
                return Ok(new
                {
                    Message = "Election was suppressed (cooldown active or no healthy candidates)",
                    TriggeredBy = userName,
                    TriggeredAt = DateTime.UtcNow
                });
            }

            // The leader is read again after the election so the reply can carry the winner's
            // name, which EvaluateAndElectLeaderAsync does not return.
            var leader = await _leaderElection.GetCurrentLeaderAsync();

            _logger.LogInformation("Manual election triggered by {User}: {WinnerId} elected", userName, winnerId);

            return Ok(new
            {
                Message = $"Election completed. {winnerId} elected as leader.",
                LeaderNodeId = winnerId,
                LeaderNodeName = leader.LeaderNodeName,
                TriggeredBy = userName,
                TriggeredAt = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to trigger election");
            return StatusCode(500, new { Error = "Failed to trigger election", Details = ex.Message });
        }
    }

    /// <summary>
    /// Clear manual leader override (resume auto-election)
    /// </summary>
    [HttpDelete("leader/override")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult> ClearLeaderOverride()
    {
        try
        {
            if (_leaderElection == null)
            {
                return StatusCode(503, new { Error = "Leader election service is not available" });
            }

            var userName = User.Identity?.Name ?? "system";
            // Only the override is removed; unlike TriggerElection, no election is run by this
            // action.
            await _leaderElection.ClearManualOverrideAsync(userName);

            _logger.LogInformation("Leader override cleared by {User}. Auto-election re-enabled.", userName);

            return Ok(new
            {
                Message = "Manual override cleared. Auto-election will run on next heartbeat.",
                ClearedBy = userName,
                ClearedAt = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear leader override");
            return StatusCode(500, new { Error = "Failed to clear leader override", Details = ex.Message });
        }
    }

    /// <summary>
    /// Request DTO for saving cluster configuration
    /// </summary>
    public class ClusterConfigurationRequest
    {
        /// <summary>
        /// Each default matches the fallback in GetClusterConfiguration. A field missing from the
        /// request body is therefore saved as the same value a reader would see for a missing key.
        /// </summary>
        public int AuditLogRetentionDays { get; set; } = 90;
        public int HeartbeatInterval { get; set; } = 30;
        public int SyncCheckInterval { get; set; } = 60;
        public bool AutoSyncEnabled { get; set; } = true;
        public string ConflictStrategy { get; set; } = "primary_then_timestamp";
        public int MaxSyncRetries { get; set; } = 3;
    }

    /// <summary>
    /// Request DTO for setting primary node
    /// </summary>
    public class SetPrimaryNodeRequest
    {
        /// <summary>
        /// Starts empty, so an omitted NodeId fails SetPrimaryNode's whitespace check with 400
        /// instead of arriving as null.
        /// </summary>
        public string NodeId { get; set; } = string.Empty;
    }
}
