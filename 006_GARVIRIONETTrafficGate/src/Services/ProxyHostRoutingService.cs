using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Infrastructure.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GARVIRIO.NET.TrafficGate.Services;

/// <summary>
/// Fast in-memory lookup entry for a single proxy host.
/// Stored in the routing table keyed by each configured domain name
/// so per-request hostname resolution is O(1) — no DB hit per request.
/// </summary>
public record ProxyHostRouteConfig(
    int ProxyHostId,
    string ForwardScheme,
    string ForwardHost,
    int ForwardPort,
    bool MaintenanceMode,
    string? MaintenanceMessage,
    DateTime? MaintenanceEstimatedEnd,
    int? CustomRateLimitRpm
);

/// <summary>
/// Background service that loads enabled proxy host configurations from the
/// shared SQLite database and keeps an in-memory routing table fresh.
///
/// Matching strategy: each ProxyHost entity can have multiple DomainNames
/// (e.g. "app.example.com" and "www.app.example.com").  Every domain becomes
/// its own key in the dictionary pointing to the same shared ProxyHostRouteConfig,
/// so a single lookup is enough to resolve any configured hostname.
///
/// The service refreshes every <see cref="RefreshInterval"/> seconds so
/// configuration changes saved in the web UI take effect within seconds
/// without restarting the Traffic Gate container.
///
/// Exposed as <see cref="IProxyHostRoutingService"/> so the middleware can
/// depend on the abstraction rather than the hosted service directly.
/// </summary>
public sealed class ProxyHostRoutingService(
    IServiceScopeFactory scopeFactory,
    ILogger<ProxyHostRoutingService> logger) : IProxyHostRoutingService, IHostedService, IDisposable
{
    /// <summary>
    /// Changes saved in the database reach requests after at most about one interval plus the query
    /// time.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);

    private CancellationTokenSource? cts;
    private Task? backgroundTask;

    // Keys use a case-insensitive comparer so
    // "App.Example.Com" and "app.example.com" resolve identically.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ProxyHostRouteConfig> routes
        = new(StringComparer.OrdinalIgnoreCase);

    // === IProxyHostRoutingService ===

    public ProxyHostRouteConfig? GetRoute(string hostname) =>
        routes.TryGetValue(hostname, out var route) ? route : null;

    // === Internal refresh ===

    /// <summary>
    /// Queries enabled proxy hosts and updates the in-memory routing table in place.
    /// Routes for domains that are no longer configured are removed after the
    /// current hosts have been written.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // A new scope is opened on each refresh because the singleton cannot hold the scoped
        // DbContext. Disposing the scope disposes the context every time.
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Hosts that are disabled or have the gate turned off are absent here, so the cleanup
        // below drops their domains.
        var hosts = await db.ProxyHosts
            .Where(h => h.Enabled && h.TrafficGateEnabled)
            .ToListAsync(ct);

        var configuredDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var host in hosts)
        {
            // All of this host's domains share one immutable config. Readers always see either the
            // whole old entry or the whole new one.
            var config = new ProxyHostRouteConfig(
                ProxyHostId: host.Id,
                ForwardScheme: host.ForwardScheme,
                ForwardHost: host.ForwardHost,
                ForwardPort: host.ForwardPort,
                MaintenanceMode: host.MaintenanceMode,
                MaintenanceMessage: host.MaintenanceMessage,
                MaintenanceEstimatedEnd: host.MaintenanceEstimatedEnd,
                CustomRateLimitRpm: host.UseCustomRateLimit ? host.CustomRequestsPerMinute : null
            );

            // Each configured domain gets its own dictionary key so lookups
            // work for any hostname that points to this proxy host entry.
            foreach (var domain in host.DomainNames)
            {
                // Trimming is what matters here, since the comparer already ignores case. Blank or
                // whitespace-only domains are skipped.
                var key = domain.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(key)) continue;

                // If two hosts list the same domain, the one processed last in this pass wins.
                routes[key] = config;
                configuredDomains.Add(key);
            }
        }

        // Remove domains that are no longer configured. ConcurrentDictionary is safe
        // for concurrent reads while entries are updated here.
        foreach (var key in routes.Keys.Except(configuredDomains, StringComparer.OrdinalIgnoreCase).ToList())
            routes.TryRemove(key, out _);

        logger.LogInformation(
            "Traffic Gate routing table refreshed: {Count} domain(s) across {HostCount} proxy host(s)",
            routes.Count, hosts.Count);
    }

    // === IHostedService ===

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The source is linked to the startup token, so the loop also ends if startup is aborted.
        // Otherwise StopAsync cancels it.
        cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Load immediately so the first requests don't encounter an empty table
        try
        {
            // A failed first load does not block startup. The table stays empty and every lookup
            // returns null until the first timer tick, about one interval later.
            await RefreshAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Traffic Gate failed initial routing table load — will retry on background timer");
        }

        backgroundTask = Task.Run(() => RunRefreshLoopAsync(cts.Token), CancellationToken.None);
    }

    /// <summary>
    /// The wait is bounded by the shutdown token. If that token fires first, the cancellation is
    /// swallowed and shutdown continues without the loop finishing.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (cts != null)
            await cts.CancelAsync();

        if (backgroundTask != null)
        {
            try { await backgroundTask.WaitAsync(cancellationToken); }
            catch (OperationCanceledException) { }
        }
    }

    // Cancels rather than disposes, as BackgroundService does: when the host is stopped from outside while
    // Main's RunAsync stops and disposes it too (as under a test host), StopAsync can follow Dispose.
    public void Dispose() => cts?.Cancel();

    // === Background refresh loop ===

    private async Task RunRefreshLoopAsync(CancellationToken ct)
    {
        // The first tick comes one full interval after start, since StartAsync has already loaded
        // once. Ticks missed during a slow refresh are not queued; at most one returns straight
        // away.
        var timer = new PeriodicTimer(RefreshInterval);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await timer.WaitForNextTickAsync(ct);
                    await RefreshAsync(ct);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // Any other error keeps the loop running and leaves the previous route table
                    // in place.
                    logger.LogError(ex,
                        "Traffic Gate routing table refresh failed — will retry in {Interval}s",
                        RefreshInterval.TotalSeconds);
                }
            }
        }
        finally
        {
            timer.Dispose();
        }
    }
}
