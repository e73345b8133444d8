using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Infrastructure.Services;

namespace GARVIRIO.NET.Infrastructure.Hubs;

/// <summary>
/// Events a cluster peer's <see cref="SignalRPeerManager"/> listens for on /hubs/config.
/// </summary>
public interface IConfigurationSyncClient
{
    Task ReceiveConfigChange(ConfigurationChangeEvent changeEvent);
    Task ReceiveFullSyncRequest(string nodeId, long serialNumber);
    Task ReceiveFullSyncData(string sourceNodeId, byte[] syncData);
    Task ReceiveHeartbeat(string nodeId, long serialNumber, string nodeInfo);
    Task ReceiveCertificateSync(int certificateId, byte[] certificateData);
    Task ReceiveAcmeChallenge(string token, string keyAuthorization);
    Task ReceiveAcmeChallengeRemoval(string token);
    Task OnNodeJoined(string nodeId, string connectionId);
    Task OnNodeLeft(string nodeId, string connectionId);
    Task ReceiveSyncProgress(object progress);
}

/// <summary>
/// The cluster hub (/hubs/config). Peers connect with ?nodeId={their INSTANCE_ID} and invoke the
/// methods below on the node they mean to reach. Each call is applied on this node and relayed to
/// the other connected peers under the client event names they listen for.
/// </summary>
public class ConfigurationSyncHub : Hub<IConfigurationSyncClient>
{
    private readonly ApplicationDbContext dbContext;
    private readonly SignalRConfigurationSyncService syncService;
    private readonly SignalRPeerManager peerManager;
    private readonly ILogger<ConfigurationSyncHub> logger;
    private readonly string instanceId = Environment.GetEnvironmentVariable("INSTANCE_ID") ?? Environment.MachineName;

    public ConfigurationSyncHub(
        ApplicationDbContext dbContext,
        SignalRConfigurationSyncService syncService,
        SignalRPeerManager peerManager,
        ILogger<ConfigurationSyncHub> logger)
    {
        this.dbContext = dbContext;
        this.syncService = syncService;
        this.peerManager = peerManager;
        this.logger = logger;
    }

    /// <summary>
    /// The node id the caller gave in its connection URL (its connection id when none).
    /// </summary>
    private string CallerNodeId =>
        this.Context.GetHttpContext()?.Request.Query["nodeId"].FirstOrDefault() ?? this.Context.ConnectionId;

    /// <summary>
    /// Joins the caller to a group named by its node id and tells the other peers.
    /// </summary>
    public override async Task OnConnectedAsync()
    {
        var nodeId = this.CallerNodeId;
        this.logger.LogInformation("Peer {NodeId} connected ({ConnectionId})", nodeId, this.Context.ConnectionId);
        await this.Groups.AddToGroupAsync(this.Context.ConnectionId, nodeId);
        await this.SetConnectionAsync(nodeId, this.Context.ConnectionId);
        await this.Clients.Others.OnNodeJoined(nodeId, this.Context.ConnectionId);
        await base.OnConnectedAsync();
    }

    /// <summary>
    /// Marks the peer disconnected and tells the other peers.
    /// </summary>
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var nodeId = this.CallerNodeId;
        this.logger.LogWarning(exception, "Peer {NodeId} disconnected ({ConnectionId})", nodeId, this.Context.ConnectionId);
        await this.SetConnectionAsync(nodeId, null);
        await this.Clients.Others.OnNodeLeft(nodeId, this.Context.ConnectionId);
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Applies a peer's configuration change here and relays it.
    /// </summary>
    public async Task BroadcastConfigChange(ConfigurationChangeEvent changeEvent)
    {
        await this.syncService.HandleIncomingConfigChangeAsync(changeEvent);
        await this.Clients.Others.ReceiveConfigChange(changeEvent);
    }

    /// <summary>
    /// Writes an HTTP-01 challenge file here and relays it, so any node can answer the validation.
    /// </summary>
    public async Task BroadcastAcmeChallenge(string token, string keyAuthorization)
    {
        await this.peerManager.HandleAcmeChallenge(token, keyAuthorization);
        await this.Clients.Others.ReceiveAcmeChallenge(token, keyAuthorization);
    }

    /// <summary>
    /// Removes a challenge file here and relays the removal.
    /// </summary>
    public async Task BroadcastAcmeChallengeRemoval(string token)
    {
        await this.peerManager.HandleAcmeChallengeRemoval(token);
        await this.Clients.Others.ReceiveAcmeChallengeRemoval(token);
    }

    /// <summary>
    /// Stores a renewed certificate here (and reloads nginx) and relays it.
    /// </summary>
    public async Task BroadcastCertificateSync(int certificateId, byte[] certificateData)
    {
        await this.peerManager.HandleCertificateSync(certificateId, certificateData);
        await this.Clients.Others.ReceiveCertificateSync(certificateId, certificateData);
    }

    /// <summary>
    /// This node answers with its own data when its serial is higher; the other peers are asked
    /// too.
    /// </summary>
    public async Task RequestFullSync(string nodeId, long serialNumber)
    {
        await this.peerManager.HandleFullSyncRequest(nodeId, serialNumber);
        await this.Clients.Others.ReceiveFullSyncRequest(nodeId, serialNumber);
    }

    /// <summary>
    /// Records the peer's heartbeat in ClusterInstances here and relays it.
    /// </summary>
    public async Task SendHeartbeat(string nodeId, long serialNumber, string nodeInfo)
    {
        await this.peerManager.HandleHeartbeat(nodeId, serialNumber, nodeInfo);
        await this.Clients.Others.ReceiveHeartbeat(nodeId, serialNumber, nodeInfo);
    }

    /// <summary>
    /// Full sync data for this node is imported here; data for another node goes to that node's
    /// connection.
    /// </summary>
    public async Task SendFullSyncData(string requestingNodeId, byte[] syncData)
    {
        if (requestingNodeId == this.instanceId)
        {
            await this.peerManager.ProcessReceivedFullSyncData(this.CallerNodeId, syncData);
            return;
        }

        await this.Clients.Group(requestingNodeId).ReceiveFullSyncData(this.CallerNodeId, syncData);
    }

    /// <summary>
    /// Stores the acknowledgment that <see cref="SignalRConfigurationSyncService.WaitForClusterSyncAsync"/>
    /// polls for.
    /// </summary>
    public async Task SendSyncAcknowledgment(
        Guid syncOperationId,
        string nodeId,
        string entityType,
        int entityId,
        long serialNumber,
        bool success,
        string? errorMessage)
    {
        this.logger.LogInformation(
            "Sync acknowledgment from {NodeId} for {EntityType}#{EntityId} (serial {Serial}): {Success}",
            nodeId, entityType, entityId, serialNumber, success);
        this.dbContext.SyncAcknowledgments.Add(new SyncAcknowledgment
        {
            SyncOperationId = syncOperationId,
            NodeId = nodeId,
            Success = success,
            AcknowledgedAt = DateTime.UtcNow,
            ErrorMessage = errorMessage
        });
        await this.dbContext.SaveChangesAsync();
    }

    private async Task SetConnectionAsync(string nodeId, string? connectionId)
    {
        var instance = await this.dbContext.ClusterInstances.FirstOrDefaultAsync(i => i.InstanceId == nodeId);
        if (instance != null)
        {
            instance.IsSignalRConnected = connectionId != null;
            instance.SignalRConnectionId = connectionId;
            await this.dbContext.SaveChangesAsync();
        }
    }
}
