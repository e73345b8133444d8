/*
 * Keeps this node connected as a SignalR client to each peer URL listed under Clustering:PeerNodes
 * and carries cluster traffic in both directions. Outgoing calls (config changes, ACME challenges,
 * certificates, heartbeats, full-sync requests, acknowledgments) go to every connection in
 * Connected state at the time of the call. Incoming hub messages are routed to handlers that open
 * a fresh DI scope to update the database, regenerate or reload nginx, write ACME challenge files
 * or trigger leader election. A full sync pairs a request carrying the requester's serial with a
 * reply holding the whole configuration, which the receiver merges entity by entity.
 * ConnectToPeersAsync must run first, and Dispose stops everything.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Manages SignalR client connections to peer cluster instances
/// </summary>
public class SignalRPeerManager : IDisposable
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<SignalRPeerManager> _logger;
    /// <summary>
    /// One HubConnection per configured peer URL, added before its first start attempt. It
    /// therefore also holds connections that are still disconnected or retrying in the background.
    /// Every broadcast and every count filters this list by State == Connected at the moment of the
    /// call.
    /// </summary>
    private readonly List<HubConnection> _peerConnections = new();
    /// <summary>
    /// Used for three things: incoming single-entity config changes, reading this node's current
    /// serial, and raising that serial after a full sync.
    /// </summary>
    private readonly GARVIRIO.NET.Infrastructure.Services.SignalRConfigurationSyncService _syncService;
    /// <summary>
    /// Handlers run outside any request, so each one that needs the DbContext or other scoped
    /// services creates its own scope and disposes it when it returns.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly GARVIRIO.NET.Core.Interfaces.ISyncProgressService _syncProgress;
    private readonly GARVIRIO.NET.Core.Interfaces.IConflictResolutionService _conflictResolution;
    /// <summary>
    /// Optional. When it is null, node join and leave messages are only logged and no election
    /// runs.
    /// </summary>
    private readonly GARVIRIO.NET.Core.Interfaces.ILeaderElectionService? _leaderElection;
    /// <summary>
    /// Identity sent to peers as the nodeId query value and as the node argument of heartbeats and
    /// full-sync requests. It is also the key used to find this node's own ClusterInstances row
    /// after a full sync.
    /// </summary>
    private readonly string _instanceId;
    /// <summary>
    /// Set only after ConnectToPeersAsync has walked the whole peer list, and cleared by Dispose.
    /// On its own it means connections were set up, not that any of them is up; IsConnected adds
    /// the live-connection check.
    /// </summary>
    private bool _isConnected;

    public SignalRPeerManager(
        IConfiguration configuration,
        ILogger<SignalRPeerManager> logger,
        GARVIRIO.NET.Infrastructure.Services.SignalRConfigurationSyncService syncService,
        IServiceScopeFactory scopeFactory,
        GARVIRIO.NET.Core.Interfaces.ISyncProgressService syncProgress,
        GARVIRIO.NET.Core.Interfaces.IConflictResolutionService conflictResolution,
        GARVIRIO.NET.Core.Interfaces.ILeaderElectionService? leaderElection = null)
    {
        // Only assigns fields; no connection is opened here, because ConnectToPeersAsync does
        // that. The instance id falls back from the INSTANCE_ID environment variable to the
        // machine name and then to a new random GUID. In that last case the node gets a different
        // identity on every start.
        _configuration = configuration;
        _logger = logger;
        _syncService = syncService;
        _scopeFactory = scopeFactory;
        _syncProgress = syncProgress;
        _conflictResolution = conflictResolution;
        _leaderElection = leaderElection;
        // Use InstanceId from environment variable
        _instanceId = Environment.GetEnvironmentVariable("INSTANCE_ID") ??
            Environment.MachineName ??
            Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Connect to all peer nodes
    /// </summary>
    public async Task ConnectToPeersAsync(CancellationToken cancellationToken = default)
    {
        // GetValue with a default of false means a missing key keeps the node standalone. In that
        // case no connections exist, the broadcast methods send nothing, and IsConnected stays
        // false.
        var clusteringEnabled = _configuration.GetValue<bool>("Clustering:Enabled", false);
        if (!clusteringEnabled)
        {
            _logger.LogInformation("Clustering is disabled. Running in standalone mode.");
            return;
        }

        // Binds the configuration array to strings, each used as a base URL to which
        // ConnectToPeerAsync appends the hub path. A missing section (null) and an empty array are
        // treated the same way.
        var peerNodes = _configuration.GetSection("Clustering:PeerNodes").Get<string[]>();
        if (peerNodes == null || peerNodes.Length == 0)
        {
            _logger.LogWarning("No peer nodes configured. Running in standalone mode.");
            return;
        }

        _logger.LogInformation("Connecting to {Count} peer nodes...", peerNodes.Length);

        // Peers are connected one after another, not in parallel. A peer whose first start fails
        // does not stop the loop, because ConnectToPeerAsync catches that failure and hands the
        // peer to a background retry task.
        foreach (var peerUrl in peerNodes)
        {
            await ConnectToPeerAsync(peerUrl, cancellationToken);
        }

        // Set even if every peer failed to connect. The log below reports total versus currently
        // connected connections, so that case is visible.
        _isConnected = true;
        _logger.LogInformation(
            "Peer connection initialization complete. Total connections: {Total}, Currently connected: {Connected}",
            _peerConnections.Count,
            _peerConnections.Count(c => c.State == HubConnectionState.Connected));
    }

    /// <summary>
    /// Builds, wires and starts one hub connection. All handlers are registered before StartAsync,
    /// so they are in place from the first message. The connection is stored before starting, so a
    /// peer that is down still sits in the list and is included by broadcasts once a retry
    /// succeeds.
    /// </summary>
    private async Task ConnectToPeerAsync(string peerUrl, CancellationToken cancellationToken)
    {
        // The configured peer URL is used as a base: the hub path, and this node's id as the
        // nodeId query value, are appended to it verbatim.
        var hubUrl = $"{peerUrl}/hubs/config?nodeId={_instanceId}";

        _logger.LogInformation("[DIAGNOSTIC] ConnectToPeerAsync START: Attempting to connect to peer hub at {HubUrl} from instance {InstanceId}",
            hubUrl, _instanceId);

        // The built-in reconnect tries immediately, then after 2, 5 and 10 seconds. Once those
        // four attempts are used up, SignalR closes the connection and raises Closed, where the
        // manual loop below takes over with longer delays.
        var connection = new HubConnectionBuilder()
            .WithUrl(hubUrl)
            .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10) })
            .Build();

        _logger.LogInformation("[DIAGNOSTIC] HubConnection created for {HubUrl}, state: {State}",
            hubUrl, connection.State);

        // Register event handlers
        connection.On<Core.Interfaces.ConfigurationChangeEvent>("ReceiveConfigChange", async (changeEvent) =>
        {
            // Single-entity config changes go straight to the sync service; the full-sync handlers
            // below cover whole-configuration transfers.
            await _syncService.HandleIncomingConfigChangeAsync(changeEvent);
        });

        // Handle incoming full sync requests from peers
        connection.On<string, long>("ReceiveFullSyncRequest", async (requestingNodeId, currentSerial) =>
        {
            // The request carries the requester's id and serial. HandleFullSyncRequest compares
            // serials to decide whether to answer at all.
            await HandleFullSyncRequest(requestingNodeId, currentSerial);
        });

        // Handle incoming full sync data from peers
        connection.On<string, byte[]>("ReceiveFullSyncData", async (sourceNodeId, syncData) =>
        {
            // The payload is the UTF-8 JSON that HandleFullSyncRequest produces on the sending
            // node.
            await ProcessReceivedFullSyncData(sourceNodeId, syncData);
        });

        // Handle incoming heartbeats from peers
        connection.On<string, long, string>("ReceiveHeartbeat", async (nodeId, serialNumber, nodeInfo) =>
        {
            // nodeInfo is a JSON object in string form. HandleHeartbeat upserts the sender's
            // ClusterInstances row from it.
            await HandleHeartbeat(nodeId, serialNumber, nodeInfo);
        });

        // Handle certificate sync from peers
        connection.On<int, byte[]>("ReceiveCertificateSync", async (certificateId, certificateData) =>
        {
            // certificateData carries the certificate serialized as UTF-8 JSON. The id argument is
            // used only for logging.
            await HandleCertificateSync(certificateId, certificateData);
        });

        // Handle lock requests from peers
        connection.On<string, string>("ReceiveLockRequest", (lockKey, nodeId) =>
        {
            // Lock messages are only logged. These handlers return completed tasks without taking
            // or tracking any lock.
            return HandleLockRequest(lockKey, nodeId);
        });

        // Handle lock release from peers
        connection.On<string, string>("ReceiveLockRelease", (lockKey, nodeId) =>
        {
            return HandleLockRelease(lockKey, nodeId);
        });

        // Handle ACME challenge synchronization
        connection.On<string, string>("ReceiveAcmeChallenge", async (token, keyAuthorization) =>
        {
            // Challenge create and remove messages are mirrored as files in a fixed web directory
            // on this node.
            await HandleAcmeChallenge(token, keyAuthorization);
        });

        connection.On<string>("ReceiveAcmeChallengeRemoval", async (token) =>
        {
            await HandleAcmeChallengeRemoval(token);
        });

        // Handle node join/leave notifications
        connection.On<string, string>("OnNodeJoined", (nodeId, connectionId) =>
        {
            // Join and leave notifications have an effect only when a leader election service was
            // supplied.
            return HandleNodeJoined(nodeId, connectionId);
        });

        connection.On<string, string>("OnNodeLeft", (nodeId, connectionId) =>
        {
            return HandleNodeLeft(nodeId, connectionId);
        });

        connection.Reconnecting += error =>
        {
            // Reconnecting and Reconnected only log. The reconnection itself is driven by
            // SignalR's automatic reconnect.
            _logger.LogWarning(error, "Connection to {HubUrl} lost. Reconnecting...", hubUrl);
            return Task.CompletedTask;
        };

        connection.Reconnected += connectionId =>
        {
            _logger.LogInformation("Reconnected to {HubUrl} (Connection: {ConnectionId})", hubUrl, connectionId);
            return Task.CompletedTask;
        };

        connection.Closed += async (error) =>
        {
            // Closed fires when the connection ends and automatic reconnect does not revive it,
            // for example after its delays run out. This handler then retries with growing delays
            // until StartAsync succeeds or the state leaves Disconnected.
            _logger.LogError(error, "Connection to {HubUrl} closed. Will attempt manual reconnection...", hubUrl);

            // Manual reconnection with retries since automatic reconnect gave up
            var reconnectAttempt = 0;
            var reconnectDelays = new[] { 2, 5, 10, 30, 60 }; // seconds

            // The condition is re-read on each pass, so the loop also exits if another path has
            // already restarted the connection. No cancellation token is used, so nothing else
            // ends the loop.
            while (connection.State == HubConnectionState.Disconnected)
            {
                try
                {
                    reconnectAttempt++;
                    // The delay index is the attempt number minus one, capped at the last entry.
                    // Attempts 1 to 5 wait 2, 5, 10, 30 and 60 seconds. Attempt 6 gives
                    // Math.Min(5, 4) = 4, so it and every later attempt wait 60 seconds.
                    var delay = reconnectDelays[Math.Min(reconnectAttempt - 1, reconnectDelays.Length - 1)];

                    _logger.LogInformation(
                        "Manual reconnection attempt #{Attempt} to {HubUrl} in {Delay}s...",
                        reconnectAttempt, hubUrl, delay);

                    await Task.Delay(TimeSpan.FromSeconds(delay));
                    // StartAsync throws on failure, which lands in the catch and continues the
                    // loop. It returns only once the connection is established, after which the
                    // break ends the retries.
                    await connection.StartAsync();
                    _logger.LogInformation(
                        "Manual reconnection successful to {HubUrl} after {Attempts} attempts",
                        hubUrl, reconnectAttempt);
                    break;
                }
                catch (Exception reconnectEx)
                {
                    _logger.LogWarning(reconnectEx,
                        "Manual reconnection attempt #{Attempt} failed for {HubUrl}",
                        reconnectAttempt, hubUrl);
                }
            }
        };

        // Added before StartAsync, so the connection is kept and counted even when the first start
        // fails.
        _peerConnections.Add(connection);

        _logger.LogInformation("[DIAGNOSTIC] Calling connection.StartAsync() for {HubUrl}...", hubUrl);
        try
        {
            // The caller's token applies only to this first attempt. If it is cancelled,
            // StartAsync throws and, like any other failure, falls into the catch and starts
            // background retries.
            await connection.StartAsync(cancellationToken);
            _logger.LogInformation("[DIAGNOSTIC] connection.StartAsync() completed! State: {State}, ConnectionId: {ConnectionId}",
                connection.State, connection.ConnectionId);
            _logger.LogInformation(
                "[DIAGNOSTIC] Successfully connected to peer: {HubUrl} - Total peer connections: {Count}, Connected: {ConnectedCount}",
                hubUrl,
                _peerConnections.Count,
                _peerConnections.Count(c => c.State == HubConnectionState.Connected));
        }
        catch (Exception ex)
        {
            // The failure is not rethrown, so ConnectToPeersAsync carries on with the next peer.
            _logger.LogWarning(ex, "Initial connection attempt to {HubUrl} failed. Starting background reconnection task.", hubUrl);

            // Start background task to keep trying to connect
            _ = Task.Run(async () =>
            {
                var reconnectAttempt = 0;
                var reconnectDelays = new[] { 2, 5, 10, 30, 60 }; // seconds

                while (connection.State == HubConnectionState.Disconnected)
                {
                    try
                    {
                        reconnectAttempt++;
                        var delay = reconnectDelays[Math.Min(reconnectAttempt - 1, reconnectDelays.Length - 1)];

                        _logger.LogInformation(
                            "Background reconnection attempt #{Attempt} to {HubUrl} in {Delay}s...",
                            reconnectAttempt, hubUrl, delay);

                        await Task.Delay(TimeSpan.FromSeconds(delay));
                        await connection.StartAsync();
                        _logger.LogInformation(
                            "Background reconnection successful to {HubUrl} after {Attempts} attempts",
                            hubUrl, reconnectAttempt);
                        break;
                    }
                    catch (Exception reconnectEx)
                    {
                        _logger.LogWarning(reconnectEx,
                            "Background reconnection attempt #{Attempt} failed for {HubUrl}",
                            reconnectAttempt, hubUrl);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Broadcast a configuration change to all connected peers
    /// </summary>
    public async Task BroadcastConfigChangeAsync(Core.Interfaces.ConfigurationChangeEvent changeEvent)
    {
        // The LINQ query is lazy, and Task.WhenAll enumerates it, so the Connected filter is
        // applied and each InvokeAsync starts at that point. With no connected peers, WhenAll
        // completes at once and nothing is sent. If any peer's invocation fails, the awaited task
        // throws to the caller; WhenAll still waits for the other sends to finish.
        var tasks = _peerConnections
            .Where(c => c.State == HubConnectionState.Connected)
            .Select(connection => connection.InvokeAsync("BroadcastConfigChange", changeEvent));

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Broadcast ACME challenge to all connected peers for certificate renewal
    /// </summary>
    public async Task BroadcastAcmeChallengeAsync(string token, string keyAuthorization)
    {
        // Only the token is logged, not keyAuthorization. The connected-only fan-out and exception
        // behaviour are the same as in BroadcastConfigChangeAsync.
        _logger.LogInformation("Broadcasting ACME challenge to peers: token={Token}", token);
        var tasks = _peerConnections
            .Where(c => c.State == HubConnectionState.Connected)
            .Select(connection => connection.InvokeAsync("BroadcastAcmeChallenge", token, keyAuthorization));

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Broadcast ACME challenge removal to all connected peers after validation
    /// </summary>
    public async Task BroadcastAcmeChallengeRemovalAsync(string token)
    {
        // Only the token is sent, because receivers locate the challenge file from the token
        // alone.
        _logger.LogInformation("Broadcasting ACME challenge removal to peers: token={Token}", token);
        var tasks = _peerConnections
            .Where(c => c.State == HubConnectionState.Connected)
            .Select(connection => connection.InvokeAsync("BroadcastAcmeChallengeRemoval", token));

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Broadcast certificate sync to all connected peers after certificate renewal
    /// </summary>
    public async Task BroadcastCertificateSyncAsync(int certificateId, byte[] certificateData)
    {
        // certificateData.Length is read for the log, so a null array throws here before anything
        // is sent.
        _logger.LogInformation("Broadcasting certificate sync to peers: CertId={CertId} ({Size} bytes)",
            certificateId, certificateData.Length);
        var tasks = _peerConnections
            .Where(c => c.State == HubConnectionState.Connected)
            .Select(connection => connection.InvokeAsync("BroadcastCertificateSync", certificateId, certificateData));

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Request full configuration sync from peers (for rejoin after rollback or initial join)
    /// </summary>
    public async Task RequestFullSyncAsync(long currentSerial)
    {
        // Goes to every connected peer. Each node running HandleFullSyncRequest answers only if
        // its own serial is higher than currentSerial, so more than one peer may reply with full
        // data.
        var tasks = _peerConnections
            .Where(c => c.State == HubConnectionState.Connected)
            .Select(connection => connection.InvokeAsync("RequestFullSync", _instanceId, currentSerial));

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Send heartbeat to all connected peers indicating this node is alive and its current state
    /// </summary>
    public async Task SendHeartbeatAsync(long serialNumber, string nodeInfo)
    {
        _logger.LogInformation(
            "[DIAGNOSTIC] SendHeartbeatAsync START: InstanceId={InstanceId}, Serial={Serial}, Total connections={Total}, Connected={Connected}",
            _instanceId, serialNumber, _peerConnections.Count, _peerConnections.Count(c => c.State == HubConnectionState.Connected));

        // ToList captures the set of connected peers once, so the empty check, the log and the
        // sends all work on the same list.
        var connectedPeers = _peerConnections.Where(c => c.State == HubConnectionState.Connected).ToList();
        // With no connected peers, it logs every connection's state and returns without an error.
        if (connectedPeers.Count == 0)
        {
            _logger.LogWarning(
                "[DIAGNOSTIC] No connected peers to send heartbeat to! Total connections: {Total}, All states: {States}",
                _peerConnections.Count,
                string.Join(", ", _peerConnections.Select(c => c.State)));
            return;
        }

        _logger.LogInformation(
            "[DIAGNOSTIC] Sending heartbeat to {Count} peers: {ConnectionIds}",
            connectedPeers.Count,
            string.Join(", ", connectedPeers.Select(c => $"{c.ConnectionId}({c.State})")));

        // ToList starts every invocation immediately, one per peer, so each per-peer log line is
        // written exactly once.
        var tasks = connectedPeers.Select(c => {
            _logger.LogInformation(
                "[DIAGNOSTIC] Invoking SendHeartbeat on peer connection {ConnectionId} (State: {State})",
                c.ConnectionId, c.State);
            return c.InvokeAsync("SendHeartbeat", _instanceId, serialNumber, nodeInfo);
        }).ToList();

        try
        {
            await Task.WhenAll(tasks);
            _logger.LogInformation(
                "[DIAGNOSTIC] Heartbeat sent successfully to {Count} connected peers",
                connectedPeers.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[DIAGNOSTIC] Error sending heartbeat to one or more peers");
            // Unlike the broadcast methods, a failure here is logged and rethrown, wrapped in
            // InvalidOperationException. Sends to the other peers have already finished by then,
            // because WhenAll waits for all of them.
            throw new InvalidOperationException("Failed to send heartbeat to one or more peers", ex);
        }
    }

    /// <summary>
    /// Check if currently connected to any peers
    /// </summary>
    public bool IsConnected => _isConnected && _peerConnections.Any(c => c.State == HubConnectionState.Connected);

    /// <summary>
    /// Get connected peer count
    /// </summary>
    public int ConnectedPeerCount => _peerConnections.Count(c => c.State == HubConnectionState.Connected);

    /// <summary>
    /// Handle incoming full sync request from peer
    /// </summary>
    internal async Task HandleFullSyncRequest(string requestingNodeId, long currentSerial)
    {
        // Runs when a peer asks for a full sync. It answers only when this node is ahead. It then
        // reads every configuration table into memory, serializes everything as one JSON object
        // and sends the bytes back through a hub call. All failures are logged and swallowed, so
        // the SignalR handler never throws.
        _logger.LogInformation("Received full sync request from {NodeId} (current serial: {Serial})",
            requestingNodeId, currentSerial);

        try
        {
            // A new scope gives this handler its own DbContext, which is disposed when the method
            // returns.
            using var scope = _scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<Infrastructure.Data.ApplicationDbContext>();

            // Check if we should send sync data (only if our serial is higher)
            var mySerial = await _syncService.GetCurrentSerialNumberAsync();
            // Only a strictly higher local serial triggers a reply. Mine 12 against theirs 10
            // sends; 10 against 10, or 9 against 10, sends nothing.
            if (mySerial <= currentSerial)
            {
                _logger.LogInformation("Not sending full sync data to {NodeId} - their serial ({TheirSerial}) is >= my serial ({MySerial})",
                    requestingNodeId, currentSerial, mySerial);
                return;
            }

            _logger.LogInformation("My serial ({MySerial}) > requester's serial ({TheirSerial}), proceeding with full sync to {NodeId}",
                mySerial, currentSerial, requestingNodeId);

            // Get ALL configuration entities (from ALL configuration types)
            var proxyHosts = await dbContext.ProxyHosts
                .Include(p => p.Certificate)
                .Include(p => p.AccessList)
                .Include(p => p.Locations)
                .ToListAsync();

            var streams = await dbContext.Streams
                .ToListAsync();

            var redirectionHosts = await dbContext.RedirectionHosts
                .Include(r => r.Certificate)
                .ToListAsync();

            var deadHosts = await dbContext.DeadHosts
                .Include(d => d.Certificate)
                .ToListAsync();

            var certificates = await dbContext.Certificates
                .ToListAsync();

            // These property names are the JSON names that ProcessReceivedFullSyncData reads with
            // GetProperty, so renaming one breaks the receiver. The serial placed in the payload
            // is fetched again rather than taken from mySerial.
            var syncData = new
            {
                SourceNodeId = _instanceId,
                Timestamp = DateTime.UtcNow,
                SerialNumber = await _syncService.GetCurrentSerialNumberAsync(),
                ProxyHosts = proxyHosts,
                Streams = streams,
                RedirectionHosts = redirectionHosts,
                DeadHosts = deadHosts,
                Certificates = certificates
            };

            // IgnoreCycles drops a back-reference to an object already being written instead of
            // throwing. WhenWritingNull omits null properties, which the receiver's
            // deserialization then leaves at their defaults.
            var syncDataJson = System.Text.Json.JsonSerializer.Serialize(syncData, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = false,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles
            });
            var syncDataBytes = System.Text.Encoding.UTF8.GetBytes(syncDataJson);

            _logger.LogInformation("Sending full sync data to {NodeId}: {ProxyCount} proxies, {StreamCount} streams, {RedirectionCount} redirections, {DeadCount} dead hosts, {CertCount} certificates ({Size} bytes)",
                requestingNodeId, proxyHosts.Count, streams.Count, redirectionHosts.Count, deadHosts.Count, certificates.Count, syncDataBytes.Length);

            // Find the peer connection for the requesting node and send the sync data
            var targetConnection = _peerConnections.FirstOrDefault(c => c.State == HubConnectionState.Connected);
            // The data is sent on the first connected hub connection, with the requester's id as
            // an argument. Delivering it to that node is left to the hub that receives
            // SendFullSyncData. If no connection is up, the data is dropped with a warning.
            if (targetConnection != null)
            {
                await targetConnection.InvokeAsync("SendFullSyncData", requestingNodeId, syncDataBytes);
                _logger.LogInformation("Successfully sent full sync data to {NodeId}", requestingNodeId);
            }
            else
            {
                _logger.LogWarning("No connected peer found to send full sync data to {NodeId}", requestingNodeId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to handle full sync request from {NodeId}", requestingNodeId);
        }
    }

    /// <summary>
    /// Process received full sync data and apply to local database
    /// </summary>
    public async Task ProcessReceivedFullSyncData(string sourceNodeId, byte[] syncData)
    {
        // Applies a peer's full-sync payload. It opens a progress operation and parses the JSON.
        // It then merges entity types in a fixed order (proxy hosts, streams, redirection hosts,
        // dead hosts, certificates), giving each element its own try/catch and save and
        // regenerating its nginx config. Finally it sets the local serial to the source's,
        // rebuilds rate-limit zones, reloads nginx and completes the operation. A bad element is
        // recorded and skipped; a failure outside the element loops marks the whole operation
        // Failed.
        _logger.LogInformation("Received full sync data from {NodeId} ({Size} bytes)",
            sourceNodeId, syncData.Length);

        // Guid.Empty marks that no progress operation has been started yet, so the outer catch
        // completes only an operation that exists.
        Guid operationId = Guid.Empty;
        try
        {
            // Start tracking this sync operation
            operationId = await _syncProgress.StartSyncOperationAsync(
                nodeId: _instanceId,
                peerNodeId: sourceNodeId,
                syncType: "Full");

            var syncDataJson = System.Text.Encoding.UTF8.GetString(syncData);
            // Malformed JSON throws here and ends in the outer catch, which marks the operation
            // Failed.
            using var jsonDoc = System.Text.Json.JsonDocument.Parse(syncDataJson);
            var root = jsonDoc.RootElement;

            // A missing or non-integer SerialNumber throws and fails the whole sync before any
            // entity is touched.
            var sourceSerial = root.GetProperty("SerialNumber").GetInt64();

            _logger.LogInformation("Processing full sync from {NodeId} (serial: {Serial})",
                sourceNodeId, sourceSerial);

            using var scope = _scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<Infrastructure.Data.ApplicationDbContext>();
            var nginxConfig = scope.ServiceProvider.GetRequiredService<Core.Interfaces.INginxConfigService>();

            // Set flag to preserve timestamps from source during sync
            dbContext.SetPreserveTimestamps(true);

            // The preserve-timestamps flag is set on this scope's DbContext before any save. The
            // finally below resets it even when processing throws, and it does so before the outer
            // catch runs.
            try
            {
                // Parse and merge all entity types with conflict resolution
                var proxyHostsJson = root.GetProperty("ProxyHosts");
                // The four host and stream arrays are required: GetProperty throws if one is
                // absent, and the whole sync fails. Only Certificates is looked up with
                // TryGetProperty.
                var streamsJson = root.GetProperty("Streams");
                var redirectionsJson = root.GetProperty("RedirectionHosts");
                var deadHostsJson = root.GetProperty("DeadHosts");

                // Certificates are optional for backwards compatibility
                var hasCertificates = root.TryGetProperty("Certificates", out var certificatesJson);

                // Calculate total entity count for progress tracking
                var totalCount = proxyHostsJson.GetArrayLength() +
                                streamsJson.GetArrayLength() +
                                redirectionsJson.GetArrayLength() +
                                deadHostsJson.GetArrayLength() +
                                (hasCertificates ? certificatesJson.GetArrayLength() : 0);

                // The total is the sum of all array lengths. For example, 3 proxy hosts, 2
                // streams, 0 redirections, 1 dead host and 4 certificates give 10. Certificates
                // count only when the property exists.
                await _syncProgress.UpdateProgressAsync(
                    operationId: operationId,
                    total: totalCount,
                    current: 0,
                    message: $"Starting full sync of {totalCount} entities from {sourceNodeId}...");

                // Incremented in every element's finally block, including elements skipped by
                // continue, elements that deserialize to null and elements that fail. After all
                // loops it therefore equals totalCount.
                var processedCount = 0;

                // Process ProxyHosts
                foreach (var proxyHostElement in proxyHostsJson.EnumerateArray())
                {
                    // Each element is deserialized separately from its raw JSON text, with
                    // case-insensitive names, so one malformed entry is caught here without
                    // aborting the rest.
                    try
                    {
                        var incomingProxyHost = System.Text.Json.JsonSerializer.Deserialize<ProxyHost>(
                            proxyHostElement.GetRawText(),
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                        // A JSON null element deserializes to null and is skipped silently, though
                        // it still counts toward progress.
                        if (incomingProxyHost != null)
                        {
                            // Check if entity exists locally
                            var localProxyHost = await dbContext.ProxyHosts
                                .Include(p => p.Certificate)
                                .Include(p => p.AccessList)
                                .Include(p => p.Locations)
                                .FirstOrDefaultAsync(p => p.Id == incomingProxyHost.Id);

                            // Check for conflicts
                            var resolution = await _conflictResolution.ResolveConflictAsync(
                                localProxyHost, incomingProxyHost, sourceNodeId);

                            // Only a KeepLocal decision skips the element; any other decision
                            // applies the incoming data. When no local row has that Id, a null
                            // local value is passed to the conflict service as is.
                            if (resolution.Decision == Core.Interfaces.ConflictDecision.KeepLocal)
                            {
                                await _syncProgress.RecordConflictAsync(operationId,
                                    "ProxyHost", incomingProxyHost.Id, resolution.Reason);
                                continue; // Skip this entity
                            }

                            // Entities are matched across nodes by primary key Id alone, so an
                            // insert keeps the peer's Id value.
                            var isInsert = localProxyHost == null;

                            // Clear child entity IDs to force their cascade inserts
                            foreach (var location in incomingProxyHost.Locations)
                            {
                                // Zeroing each location's key makes EF Core treat it as a new row
                                // and generate its key, rather than reusing the peer's key values.
                                // This runs for both inserts and updates.
                                location.Id = 0;
                                location.ProxyHostId = 0; // Will be set by EF Core
                            }

                            // Inserted proxy hosts are saved with no certificate and no access
                            // list: both the navigation and the foreign key are cleared, so those
                            // links are not carried over on insert.
                            if (isInsert)
                            {
                                // For INSERT: clear navigation properties and foreign keys to avoid SQLite CASCADE issues
                                incomingProxyHost.Certificate = null;
                                incomingProxyHost.CertificateId = null;
                                incomingProxyHost.AccessList = null;
                                incomingProxyHost.AccessListId = null;

                                // Add new entity
                                dbContext.ProxyHosts.Add(incomingProxyHost);
                            }
                            else
                            {
                                // For UPDATE: manually copy scalar properties to preserve EF Core change tracking
                                // This prevents UNIQUE constraint errors when navigation properties were eagerly loaded
                                dbContext.Entry(localProxyHost!).CurrentValues.SetValues(incomingProxyHost);

                                // Update collections manually
                                localProxyHost!.Locations.Clear();
                                // SetValues copies matching scalar properties, including foreign
                                // key columns such as CertificateId, onto the tracked local row.
                                // It does not copy navigations or collections, which is why the
                                // locations are rebuilt here from the incoming list.
                                foreach (var location in incomingProxyHost.Locations)
                                {
                                    location.Id = 0;
                                    localProxyHost.Locations.Add(location);
                                }
                            }

                            // Saved per entity rather than once at the end, so each successful
                            // element is committed even if a later one fails.
                            await dbContext.SaveChangesAsync();

                            await _syncProgress.RecordEntitySyncedAsync(operationId,
                                "ProxyHost", incomingProxyHost.Id,
                                isInsert ? "Inserted" : "Updated",
                                $"Synced from {sourceNodeId}");

                            // Regenerate nginx config for this proxy host
                            var savedProxyHost = await dbContext.ProxyHosts
                                .Include(p => p.Certificate)
                                .Include(p => p.AccessList)
                                .Include(p => p.Locations)
                                .FirstOrDefaultAsync(p => p.Id == incomingProxyHost.Id);

                            // The row is read back with its navigations loaded, so the nginx
                            // config is generated from what the database now holds rather than
                            // from the deserialized object.
                            if (savedProxyHost != null)
                            {
                                await nginxConfig.GenerateProxyHostConfigAsync(savedProxyHost);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing ProxyHost during full sync");
                        // The entity id is reported as 0 because the failure may happen before the
                        // element is deserialized.
                        await _syncProgress.RecordErrorAsync(operationId,
                            "ProxyHost", 0, $"Processing error: {ex.Message}");
                    }
                    finally
                    {
                        processedCount++;
                        await _syncProgress.UpdateProgressAsync(operationId, processedCount, totalCount,
                            $"Processing entities: {processedCount}/{totalCount}");
                    }
                }

                // Process Streams
                foreach (var streamElement in streamsJson.EnumerateArray())
                {
                    try
                    {
                        // Streams follow the same match, resolve, insert-or-update and save
                        // sequence as proxy hosts, without child collections or link clearing: an
                        // insert keeps all incoming values.
                        var incomingStream = System.Text.Json.JsonSerializer.Deserialize<StreamProxy>(
                            streamElement.GetRawText(),
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                        if (incomingStream != null)
                        {
                            // Check if entity exists locally
                            var localStream = await dbContext.Streams
                                .FirstOrDefaultAsync(s => s.Id == incomingStream.Id);

                            // Check for conflicts
                            var resolution = await _conflictResolution.ResolveConflictAsync(
                                localStream, incomingStream, sourceNodeId);

                            if (resolution.Decision == Core.Interfaces.ConflictDecision.KeepLocal)
                            {
                                await _syncProgress.RecordConflictAsync(operationId,
                                    "Stream", incomingStream.Id, resolution.Reason);
                                continue; // Skip this entity
                            }

                            var isInsert = localStream == null;

                            if (isInsert)
                            {
                                // Add new entity
                                dbContext.Streams.Add(incomingStream);
                            }
                            else
                            {
                                // For UPDATE: manually copy scalar properties to preserve EF Core change tracking
                                dbContext.Entry(localStream!).CurrentValues.SetValues(incomingStream);
                            }

                            await dbContext.SaveChangesAsync();

                            await _syncProgress.RecordEntitySyncedAsync(operationId,
                                "Stream", incomingStream.Id,
                                isInsert ? "Inserted" : "Updated",
                                $"Synced from {sourceNodeId}");

                            // Regenerate nginx config for this stream
                            var savedStream = await dbContext.Streams.FindAsync(incomingStream.Id);
                            // FindAsync returns the instance already tracked by this context when
                            // there is one, without issuing a new query.
                            if (savedStream != null)
                            {
                                await nginxConfig.GenerateStreamConfigAsync(savedStream);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing Stream during full sync");
                        await _syncProgress.RecordErrorAsync(operationId,
                            "Stream", 0, $"Processing error: {ex.Message}");
                    }
                    finally
                    {
                        processedCount++;
                        await _syncProgress.UpdateProgressAsync(operationId, processedCount, totalCount,
                            $"Processing entities: {processedCount}/{totalCount}");
                    }
                }

                // Process RedirectionHosts
                foreach (var redirectionElement in redirectionsJson.EnumerateArray())
                {
                    try
                    {
                        // Redirection hosts are handled the same way as streams. The certificate
                        // is loaded both with the local row and with the re-read row used for
                        // config generation.
                        var incomingRedirection = System.Text.Json.JsonSerializer.Deserialize<RedirectionHost>(
                            redirectionElement.GetRawText(),
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                        if (incomingRedirection != null)
                        {
                            // Check if entity exists locally
                            var localRedirection = await dbContext.RedirectionHosts
                                .Include(r => r.Certificate)
                                .FirstOrDefaultAsync(r => r.Id == incomingRedirection.Id);

                            // Check for conflicts
                            var resolution = await _conflictResolution.ResolveConflictAsync(
                                localRedirection, incomingRedirection, sourceNodeId);

                            if (resolution.Decision == Core.Interfaces.ConflictDecision.KeepLocal)
                            {
                                await _syncProgress.RecordConflictAsync(operationId,
                                    "RedirectionHost", incomingRedirection.Id, resolution.Reason);
                                continue; // Skip this entity
                            }

                            var isInsert = localRedirection == null;

                            // Unlike proxy hosts, inserted redirection hosts keep the incoming
                            // CertificateId and Certificate values.
                            if (isInsert)
                            {
                                // Add new entity
                                dbContext.RedirectionHosts.Add(incomingRedirection);
                            }
                            else
                            {
                                // For UPDATE: manually copy scalar properties to preserve EF Core change tracking
                                dbContext.Entry(localRedirection!).CurrentValues.SetValues(incomingRedirection);
                            }

                            await dbContext.SaveChangesAsync();

                            await _syncProgress.RecordEntitySyncedAsync(operationId,
                                "RedirectionHost", incomingRedirection.Id,
                                isInsert ? "Inserted" : "Updated",
                                $"Synced from {sourceNodeId}");

                            // Regenerate nginx config for this redirection host
                            var savedRedirection = await dbContext.RedirectionHosts
                                .Include(r => r.Certificate)
                                .FirstOrDefaultAsync(r => r.Id == incomingRedirection.Id);

                            if (savedRedirection != null)
                            {
                                await nginxConfig.GenerateRedirectionHostConfigAsync(savedRedirection);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing RedirectionHost during full sync");
                        await _syncProgress.RecordErrorAsync(operationId,
                            "RedirectionHost", 0, $"Processing error: {ex.Message}");
                    }
                    finally
                    {
                        processedCount++;
                        await _syncProgress.UpdateProgressAsync(operationId, processedCount, totalCount,
                            $"Processing entities: {processedCount}/{totalCount}");
                    }
                }

                // Process DeadHosts
                foreach (var deadHostElement in deadHostsJson.EnumerateArray())
                {
                    try
                    {
                        // Dead hosts repeat the redirection-host sequence: Id match, conflict
                        // check, insert or SetValues update, save, then re-read with the
                        // certificate for config generation.
                        var incomingDeadHost = System.Text.Json.JsonSerializer.Deserialize<DeadHost>(
                            deadHostElement.GetRawText(),
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                        if (incomingDeadHost != null)
                        {
                            // Check if entity exists locally
                            var localDeadHost = await dbContext.DeadHosts
                                .Include(d => d.Certificate)
                                .FirstOrDefaultAsync(d => d.Id == incomingDeadHost.Id);

                            // Check for conflicts
                            var resolution = await _conflictResolution.ResolveConflictAsync(
                                localDeadHost, incomingDeadHost, sourceNodeId);

                            if (resolution.Decision == Core.Interfaces.ConflictDecision.KeepLocal)
                            {
                                await _syncProgress.RecordConflictAsync(operationId,
                                    "DeadHost", incomingDeadHost.Id, resolution.Reason);
                                continue; // Skip this entity
                            }

                            var isInsert = localDeadHost == null;

                            if (isInsert)
                            {
                                // Add new entity
                                dbContext.DeadHosts.Add(incomingDeadHost);
                            }
                            else
                            {
                                // For UPDATE: manually copy scalar properties to preserve EF Core change tracking
                                dbContext.Entry(localDeadHost!).CurrentValues.SetValues(incomingDeadHost);
                            }

                            await dbContext.SaveChangesAsync();

                            await _syncProgress.RecordEntitySyncedAsync(operationId,
                                "DeadHost", incomingDeadHost.Id,
                                isInsert ? "Inserted" : "Updated",
                                $"Synced from {sourceNodeId}");

                            // Regenerate nginx config for this dead host
                            var savedDeadHost = await dbContext.DeadHosts
                                .Include(d => d.Certificate)
                                .FirstOrDefaultAsync(d => d.Id == incomingDeadHost.Id);

                            if (savedDeadHost != null)
                            {
                                await nginxConfig.GenerateDeadHostConfigAsync(savedDeadHost);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing DeadHost during full sync");
                        await _syncProgress.RecordErrorAsync(operationId,
                            "DeadHost", 0, $"Processing error: {ex.Message}");
                    }
                    finally
                    {
                        processedCount++;
                        await _syncProgress.UpdateProgressAsync(operationId, processedCount, totalCount,
                            $"Processing entities: {processedCount}/{totalCount}");
                    }
                }

                // Process Certificates
                if (hasCertificates)
                {
                    // Resolved once from the same scope and reused for every certificate in the
                    // payload.
                    var certificateService = scope.ServiceProvider.GetRequiredService<Core.Interfaces.ICertificateService>();

                    foreach (var certificateElement in certificatesJson.EnumerateArray())
                    {
                        try
                        {
                            var incomingCertificate = System.Text.Json.JsonSerializer.Deserialize<Certificate>(
                                certificateElement.GetRawText(),
                                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                            if (incomingCertificate != null)
                            {
                                // Sync certificate using service method (preserves certificate-specific logic)
                                await certificateService.SyncCertificateFromPeerAsync(incomingCertificate);

                                // Certificates skip conflict resolution here and are recorded as
                                // Synced rather than Inserted or Updated. How the row is merged is
                                // up to SyncCertificateFromPeerAsync.
                                await _syncProgress.RecordEntitySyncedAsync(operationId,
                                    "Certificate", incomingCertificate.Id,
                                    "Synced", $"Synced from {sourceNodeId}");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error processing Certificate during full sync");
                            await _syncProgress.RecordErrorAsync(operationId,
                                "Certificate", 0, $"Processing error: {ex.Message}");
                        }
                        finally
                        {
                            processedCount++;
                            await _syncProgress.UpdateProgressAsync(operationId, processedCount, totalCount,
                                $"Processing entities: {processedCount}/{totalCount}");
                        }
                    }
                }

                // The serial is updated even when some entities conflicted or failed. This step is
                // skipped only if an exception escapes to the outer catch.
                await _syncProgress.UpdateProgressAsync(operationId, processedCount, totalCount,
                    "Updating serial number...");

                // Update local serial number to match the peer we synced from
                await _syncService.RaiseSerialNumberAsync(sourceSerial);
                // After the sync service raises its serial, this node's own ClusterInstances row
                // is assigned exactly sourceSerial. This is an assignment, not a maximum, so a
                // stored value above sourceSerial is also replaced.
                var localInstance = await dbContext.ClusterInstances
                    .FirstOrDefaultAsync(i => i.InstanceId == _instanceId);

                if (localInstance != null)
                {
                    var oldSerial = localInstance.ConfigSerialNumber;
                    localInstance.ConfigSerialNumber = sourceSerial;
                    await dbContext.SaveChangesAsync();

                    _logger.LogInformation("Updated local serial number from {OldSerial} to {NewSerial} after sync from {NodeId}",
                        oldSerial, sourceSerial, sourceNodeId);
                }
                else
                {
                    // A missing row is only logged, and the sync still completes.
                    _logger.LogWarning("Could not find local instance {InstanceId} to update serial number", _instanceId);
                }

                // Regenerate rate limit zones from all proxy hosts
                // This must be done after syncing to populate the rate-limit-zones.conf file
                try
                {
                    // Zone generation and the nginx reload share one try block. A failure in
                    // either is logged as a warning, and the operation is still marked Completed.
                    await _syncProgress.UpdateProgressAsync(operationId, processedCount, totalCount,
                        "Regenerating rate limit zones...");

                    // Reload ALL proxy hosts from database to get complete set for zone generation
                    var allProxyHosts = await dbContext.ProxyHosts.ToListAsync();
                    await nginxConfig.GenerateRateLimitZonesConfigAsync(allProxyHosts);

                    await _syncProgress.UpdateProgressAsync(operationId, processedCount, totalCount,
                        "Reloading nginx...");

                    // Reload nginx to apply changes
                    await nginxConfig.ReloadNginxAsync();

                    _logger.LogInformation("Nginx reloaded successfully after sync");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to reload nginx after sync (non-fatal)");
                }

                // Mark sync as completed
                var syncOp = await _syncProgress.GetSyncOperationAsync(operationId);
                // The counts come from the stored operation record. If that record cannot be read,
                // each count shows 0 in the message.
                await _syncProgress.CompleteSyncOperationAsync(
                    operationId,
                    Core.Entities.SyncStatus.Completed,
                    $"Full sync completed from {sourceNodeId}: {syncOp?.SyncedEntities ?? 0} synced, " +
                    $"{syncOp?.ConflictedEntities ?? 0} conflicts, {syncOp?.FailedEntities ?? 0} errors");

                _logger.LogInformation("Successfully processed full sync data from {NodeId}", sourceNodeId);
            }
            finally
            {
                // Clear the flag
                dbContext.SetPreserveTimestamps(false);
            }
        }
        catch (Exception ex)
        {
            // Reached for failures outside the per-element handlers, such as bad JSON, a missing
            // required array, service resolution, progress calls, the serial update or completion.
            // Entities already saved stay saved.
            _logger.LogError(ex, "Failed to handle full sync data from {NodeId}", sourceNodeId);

            if (operationId != Guid.Empty)
            {
                // If StartSyncOperationAsync itself threw, operationId is still Guid.Empty and
                // there is nothing to complete.
                await _syncProgress.CompleteSyncOperationAsync(
                    operationId,
                    Core.Entities.SyncStatus.Failed,
                    $"Full sync failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Handle heartbeat message from a peer node
    /// </summary>
    internal async Task HandleHeartbeat(string nodeId, long serialNumber, string nodeInfo)
    {
        // Upserts the sending node's ClusterInstances row from the heartbeat. On insert a missing
        // key falls back to a default; on update it leaves the stored value unchanged. Two
        // exceptions: IsHealthy becomes false whenever its key is absent, and the serial always
        // takes the heartbeat's value.
        _logger.LogInformation("HandleHeartbeat RECEIVED from {NodeId} (serial: {Serial})", nodeId, serialNumber);
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<Infrastructure.Data.ApplicationDbContext>();

            // Parse node info JSON
            var nodeInfoObj = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(nodeInfo);
            // Deserialize returns null only for a JSON null literal; malformed JSON throws and is
            // logged by the catch. A value of the wrong kind, such as a string for ApiPort, makes
            // GetInt32 or a similar getter throw, and the whole heartbeat is discarded.
            if (nodeInfoObj == null)
            {
                return;
            }

            // Update or create the remote cluster instance record
            var remoteInstance = await dbContext.ClusterInstances
                .FirstOrDefaultAsync(i => i.InstanceId == nodeId);

            // Defaults for a node seen for the first time: the name is nodeId, IP and version are
            // "unknown", the port is 5000 and the config count is 0. When absent, both the
            // heartbeat and join times are the current UTC time.
            if (remoteInstance == null)
            {
                // New instance - register it
                remoteInstance = new ClusterInstance
                {
                    InstanceId = nodeId,
                    InstanceName = nodeInfoObj.ContainsKey("InstanceName")
                        ? nodeInfoObj["InstanceName"].GetString() ?? nodeId
                        : nodeId,
                    IpAddress = nodeInfoObj.ContainsKey("IpAddress")
                        ? nodeInfoObj["IpAddress"].GetString() ?? "unknown"
                        : "unknown",
                    ApiPort = nodeInfoObj.ContainsKey("ApiPort")
                        ? nodeInfoObj["ApiPort"].GetInt32()
                        : 5000,
                    LastHeartbeat = nodeInfoObj.ContainsKey("LastHeartbeat")
                        ? nodeInfoObj["LastHeartbeat"].GetDateTime()
                        : DateTime.UtcNow,
                    ConfigSerialNumber = serialNumber,
                    IsHealthy = nodeInfoObj.ContainsKey("IsHealthy") && nodeInfoObj["IsHealthy"].GetBoolean(),
                    Version = nodeInfoObj.ContainsKey("Version")
                        ? nodeInfoObj["Version"].GetString() ?? "unknown"
                        : "unknown",
                    ConfigCount = nodeInfoObj.ContainsKey("ConfigCount")
                        ? nodeInfoObj["ConfigCount"].GetInt32()
                        : 0,
                    JoinedAt = nodeInfoObj.ContainsKey("JoinedAt")
                        ? nodeInfoObj["JoinedAt"].GetDateTime()
                        : DateTime.UtcNow,
                    IsSignalRConnected = true,
                    LastSignalRHeartbeat = DateTime.UtcNow
                };

                dbContext.ClusterInstances.Add(remoteInstance);
                _logger.LogInformation(
                    "Registered remote cluster instance from heartbeat: {NodeId} ({IP}:{Port})",
                    nodeId, remoteInstance.IpAddress, remoteInstance.ApiPort);
            }
            else
            {
                // Update existing instance
                if (nodeInfoObj.ContainsKey("InstanceName"))
                    remoteInstance.InstanceName = nodeInfoObj["InstanceName"].GetString() ?? nodeId;
                // A null IpAddress value falls back to the stored IP, while a null InstanceName
                // falls back to nodeId rather than to the stored name.
                if (nodeInfoObj.ContainsKey("IpAddress"))
                    remoteInstance.IpAddress = nodeInfoObj["IpAddress"].GetString() ?? remoteInstance.IpAddress;
                if (nodeInfoObj.ContainsKey("ApiPort"))
                    remoteInstance.ApiPort = nodeInfoObj["ApiPort"].GetInt32();
                if (nodeInfoObj.ContainsKey("LastHeartbeat"))
                    remoteInstance.LastHeartbeat = nodeInfoObj["LastHeartbeat"].GetDateTime();
                if (nodeInfoObj.ContainsKey("JoinedAt"))
                    remoteInstance.JoinedAt = nodeInfoObj["JoinedAt"].GetDateTime();

                // The serial comes from the method argument, not from nodeInfo, and is overwritten
                // unconditionally, so it can move down as well as up.
                remoteInstance.ConfigSerialNumber = serialNumber;
                remoteInstance.IsHealthy = nodeInfoObj.ContainsKey("IsHealthy") &&
                    nodeInfoObj["IsHealthy"].GetBoolean();

                if (nodeInfoObj.ContainsKey("Version"))
                    remoteInstance.Version = nodeInfoObj["Version"].GetString() ?? remoteInstance.Version;

                if (nodeInfoObj.ContainsKey("ConfigCount"))
                    remoteInstance.ConfigCount = nodeInfoObj["ConfigCount"].GetInt32();

                // Update SignalR connection status on heartbeat
                remoteInstance.IsSignalRConnected = true;
                remoteInstance.LastSignalRHeartbeat = DateTime.UtcNow;
            }

            // One save covers both insert and update. Any database error is logged and not
            // rethrown.
            await dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process heartbeat from {NodeId}", nodeId);
        }
    }

    /// <summary>
    /// Handle certificate sync from peer
    /// </summary>
    internal async Task HandleCertificateSync(int certificateId, byte[] certificateData)
    {
        // Applies one certificate pushed by a peer: decode the UTF-8 JSON, deserialize it, hand it
        // to the certificate service in a fresh scope, then reload nginx. Errors at any step are
        // logged and swallowed, so nginx is not reloaded if an earlier step fails.
        _logger.LogInformation("Received certificate sync for ID {CertId} ({Size} bytes)",
            certificateId, certificateData.Length);

        try
        {
            // Deserialize certificate data
            var certificateJson = System.Text.Encoding.UTF8.GetString(certificateData);
            // Property names are matched case-insensitively, so the sender's casing does not have
            // to match the entity's.
            var certificate = System.Text.Json.JsonSerializer.Deserialize<GARVIRIO.NET.Core.Entities.Certificate>(
                certificateJson,
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReferenceHandler = ReferenceHandler.IgnoreCycles,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });

            // A JSON null payload yields null and is dropped with a warning; nothing is saved or
            // reloaded.
            if (certificate == null)
            {
                _logger.LogWarning("Failed to deserialize certificate sync data for ID {CertId}", certificateId);
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            var certificateService = scope.ServiceProvider.GetRequiredService<Core.Interfaces.ICertificateService>();

            // Use service method to sync certificate (preserves certificate-specific logic)
            await certificateService.SyncCertificateFromPeerAsync(certificate);

            // Reload nginx to pick up renewed certificate
            var nginxConfigService = scope.ServiceProvider.GetRequiredService<Core.Interfaces.INginxConfigService>();
            // nginx is reloaded after every single certificate sync, using the same scope as the
            // service that saved the certificate.
            await nginxConfigService.ReloadNginxAsync();

            _logger.LogInformation("Successfully synced certificate {CertId} from peer and reloaded nginx", certificateId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process certificate sync for ID {CertId}", certificateId);
        }
    }

    // Event handlers for peer messages
    private Task HandleLockRequest(string lockKey, string nodeId)
    {
        // Only logs at Debug level; lock requests and releases from peers have no effect on this
        // node.
        _logger.LogDebug("Received lock request from {NodeId}: {LockKey}", nodeId, lockKey);
        return Task.CompletedTask;
    }

    private Task HandleLockRelease(string lockKey, string nodeId)
    {
        _logger.LogDebug("Received lock release from {NodeId}: {LockKey}", nodeId, lockKey);
        return Task.CompletedTask;
    }

    internal async Task HandleAcmeChallenge(string token, string keyAuthorization)
    {
        // Writes keyAuthorization as the entire content of a file named after the token. It
        // creates the directory if needed and overwrites any existing file with that name.
        _logger.LogInformation("Received ACME challenge sync: token={Token}", token);

        try
        {
            // A fixed absolute path on this node, not read from configuration.
            var acmeChallengeDir = "/var/www/html/.well-known/acme-challenge";
            var challengeFile = ResolveChallengeFilePath(acmeChallengeDir, token);
            // Tokens that resolve outside the directory, or to the directory itself, are rejected
            // before anything touches the disk.
            if (challengeFile == null)
            {
                _logger.LogWarning("Ignoring ACME challenge with invalid token: {Token}", token);
                return;
            }

            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(acmeChallengeDir);

            await File.WriteAllTextAsync(challengeFile, keyAuthorization);
            _logger.LogInformation("ACME challenge file written: {File}", challengeFile);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write ACME challenge file for token: {Token}", token);
        }
    }

    internal Task HandleAcmeChallengeRemoval(string token)
    {
        // Deletes synchronously and returns a completed task. A token with no matching file is a
        // silent no-op, and errors are logged rather than thrown.
        _logger.LogInformation("Received ACME challenge removal: token={Token}", token);

        try
        {
            var acmeChallengeDir = "/var/www/html/.well-known/acme-challenge";
            var challengeFile = ResolveChallengeFilePath(acmeChallengeDir, token);
            if (challengeFile == null)
            {
                _logger.LogWarning("Ignoring ACME challenge removal with invalid token: {Token}", token);
                return Task.CompletedTask;
            }

            if (File.Exists(challengeFile))
            {
                File.Delete(challengeFile);
                _logger.LogInformation("ACME challenge file removed: {File}", challengeFile);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove ACME challenge file for token: {Token}", token);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the absolute file path for a token only when it lies strictly inside challengeDir;
    /// otherwise returns null. Token abc yields the directory plus /abc and passes. ../x resolves
    /// to x in the parent directory and fails the prefix check. An empty token resolves to the
    /// directory itself and fails the prefix check. A rooted token replaces the base in
    /// Path.Combine and also fails the prefix check.
    /// </summary>
    private static string? ResolveChallengeFilePath(string challengeDir, string token)
    {
        var baseDir = Path.GetFullPath(challengeDir);
        var fullPath = Path.GetFullPath(Path.Combine(baseDir, token));
        // The prefix ends in a separator, so a sibling whose name starts with the directory name,
        // such as acme-challenge2, does not pass as being inside it.
        var prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        // The ordinal comparison is case-sensitive and compares against the exact casing that
        // GetFullPath produced for the base directory.
        return fullPath.StartsWith(prefix, StringComparison.Ordinal) && fullPath.Length > prefix.Length
            ? fullPath
            : null;
    }

    private async Task HandleNodeJoined(string nodeId, string connectionId)
    {
        // Runs the election inline, awaited by the SignalR handler. A null winner is not logged,
        // and failures are logged as warnings.
        _logger.LogInformation("Node {NodeId} joined the cluster (Connection: {ConnectionId})", nodeId, connectionId);

        // Trigger election to include the new node
        if (_leaderElection != null)
        {
            try
            {
                var newLeader = await _leaderElection.EvaluateAndElectLeaderAsync();
                if (newLeader != null)
                {
                    _logger.LogInformation("Leader election after node join: {WinnerId} elected", newLeader);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to trigger election after node {NodeId} joined", nodeId);
            }
        }
    }

    private Task HandleNodeLeft(string nodeId, string connectionId)
    {
        // Returns immediately. The election runs on a background task after a 5-second delay; that
        // task is not awaited, and its failures are only logged.
        _logger.LogWarning("Node {NodeId} left the cluster (Connection: {ConnectionId})", nodeId, connectionId);

        // Trigger election in case the leader left
        if (_leaderElection != null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Wait a bit for the node to fully disconnect
                    await Task.Delay(TimeSpan.FromSeconds(5));

                    var newLeader = await _leaderElection.EvaluateAndElectLeaderAsync();
                    if (newLeader != null)
                    {
                        _logger.LogInformation("Leader election after node {NodeId} left: {WinnerId} elected", nodeId, newLeader);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to trigger election after node {NodeId} left", nodeId);
                }
            });
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Send sync acknowledgment to all connected peers
    /// </summary>
    public async Task SendSyncAcknowledgmentAsync(
        Guid syncOperationId,
        string nodeId,
        string entityType,
        int entityId,
        long serialNumber,
        bool success,
        string? errorMessage)
    {
        // Same pattern as SendHeartbeatAsync: capture the connected list, return quietly if it is
        // empty, send to all, and rethrow any failure wrapped in InvalidOperationException.
        _logger.LogInformation(
            "Sending sync acknowledgment to peers: SyncOp={SyncOpId}, Entity={EntityType}#{EntityId}, Success={Success}",
            syncOperationId, entityType, entityId, success);

        var connectedPeers = _peerConnections
            .Where(c => c.State == HubConnectionState.Connected)
            .ToList();

        if (connectedPeers.Count == 0)
        {
            _logger.LogWarning("No connected peers to send sync acknowledgment to");
            return;
        }

        try
        {
            // The Select is lazy and is enumerated by Task.WhenAll inside the try, so an exception
            // thrown synchronously by InvokeAsync is also caught and wrapped.
            var tasks = connectedPeers.Select(c => c.InvokeAsync(
                "SendSyncAcknowledgment",
                syncOperationId,
                nodeId,
                entityType,
                entityId,
                serialNumber,
                success,
                errorMessage));

            await Task.WhenAll(tasks);

            _logger.LogInformation(
                "Sync acknowledgment sent to {Count} peers",
                connectedPeers.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending sync acknowledgment to peers");
            throw new InvalidOperationException("Failed to send sync acknowledgment to peers", ex);
        }
    }

    public void Dispose()
    {
        // Blocks the calling thread: for each connection it waits up to 5 seconds for StopAsync
        // and up to 5 for DisposeAsync. Wait with a timeout returns false instead of throwing when
        // time runs out, so a slow peer only delays disposal. A faulted task throws and is logged
        // per connection.
        _logger.LogInformation("Disconnecting from {Count} peer nodes...", _peerConnections.Count);
        foreach (var connection in _peerConnections)
        {
            try
            {
                connection.StopAsync().Wait(TimeSpan.FromSeconds(5));
                connection.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disconnecting from peer");
            }
        }

        // After the list is cleared and _isConnected reset, IsConnected reads false and
        // ConnectedPeerCount reads 0.
        _peerConnections.Clear();
        GC.SuppressFinalize(this);
        _isConnected = false;
    }
}
