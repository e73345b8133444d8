using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Infrastructure.Services;

namespace GARVIRIO.NET.Infrastructure.BackgroundServices;

/// <summary>
/// With clustering on, sends this node's heartbeat every Cluster.HeartbeatInterval seconds
/// (setting, default 30): recorded in the local ClusterInstances, sent to the peers, then the
/// leader is elected anew when the current one is missing or unhealthy.
/// </summary>
public class ClusterHeartbeatService : BackgroundService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly IConfiguration configuration;
    private readonly IConfigurationSyncService syncService;
    private readonly SignalRPeerManager peerManager;
    private readonly ILeaderElectionService leaderElection;
    private readonly IServer server;
    private readonly IHostApplicationLifetime lifetime;
    private readonly ILogger<ClusterHeartbeatService> logger;
    private readonly string instanceId = Environment.GetEnvironmentVariable("INSTANCE_ID") ?? Environment.MachineName;

    /// <summary>
    /// When this node started; every node stores it as this node's JoinedAt, the uptime its leader score counts.
    /// </summary>
    private readonly DateTime startedAt = DateTime.UtcNow;

    public ClusterHeartbeatService(
        IServiceScopeFactory scopeFactory,
        IConfiguration configuration,
        IConfigurationSyncService syncService,
        SignalRPeerManager peerManager,
        ILeaderElectionService leaderElection,
        IServer server,
        IHostApplicationLifetime lifetime,
        ILogger<ClusterHeartbeatService> logger)
    {
        this.scopeFactory = scopeFactory;
        this.configuration = configuration;
        this.syncService = syncService;
        this.peerManager = peerManager;
        this.leaderElection = leaderElection;
        this.server = server;
        this.lifetime = lifetime;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Clustering is off unless Clustering:Enabled is set, and returning ends this service
        // before it touches the database or any peers.
        if (!configuration.GetValue<bool>("Clustering:Enabled", false))
        {
            return;
        }

        // The listening address is known once the server has started.
        var started = new TaskCompletionSource();
        // WaitAsync lets shutdown cancel the wait even if the server never starts, and disposing
        // the registration afterwards drops the callback.
        using (lifetime.ApplicationStarted.Register(started.SetResult))
        {
            await started.Task.WaitAsync(stoppingToken);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // This is reset on each pass, so a missing, non-numeric, zero or negative setting, or
            // a failed read, falls back to 30 seconds.
            var intervalSeconds = 30;
            try
            {
                using var scope = scopeFactory.CreateScope();
                var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                var setting = await dbContext.Settings.FirstOrDefaultAsync(s => s.Key == "Cluster.HeartbeatInterval", stoppingToken);
                if (int.TryParse(setting?.Value, out var seconds) && seconds > 0)
                {
                    intervalSeconds = seconds;
                }

                var address = new Uri(server.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "http://localhost:5000");
                var serial = await syncService.GetCurrentSerialNumberAsync();
                // ConfigCount adds proxy hosts, streams, redirection hosts and dead hosts. For
                // example, 4 + 1 + 2 + 0 = 7.
                var nodeInfo = JsonSerializer.Serialize(new
                {
                    InstanceName = Environment.GetEnvironmentVariable("INSTANCE_NAME") ?? instanceId,
                    IpAddress = address.Host,
                    ApiPort = address.Port,
                    LastHeartbeat = DateTime.UtcNow,
                    JoinedAt = startedAt,
                    IsHealthy = true,
                    Version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown",
                    ConfigCount = await dbContext.ProxyHosts.CountAsync(stoppingToken) + await dbContext.Streams.CountAsync(stoppingToken)
                        + await dbContext.RedirectionHosts.CountAsync(stoppingToken) + await dbContext.DeadHosts.CountAsync(stoppingToken)
                });

                // This node's record is updated locally before the heartbeat goes to the peers,
                // and the leader check runs after both.
                await peerManager.HandleHeartbeat(instanceId, serial, nodeInfo);
                await peerManager.SendHeartbeatAsync(serial, nodeInfo);
                if (!await leaderElection.IsLeaderHealthyAsync())
                {
                    await leaderElection.EvaluateAndElectLeaderAsync();
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(ex, "Cluster heartbeat failed");
            }

            // On shutdown this throws OperationCanceledException, which ends ExecuteAsync.
            await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), stoppingToken);
        }
    }
}
