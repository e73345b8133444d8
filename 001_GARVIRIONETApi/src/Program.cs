using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using GARVIRIO.NET.Api.Filters;
using GARVIRIO.NET.Api.HealthChecks;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Core.Services;
using GARVIRIO.NET.Infrastructure.BackgroundServices;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Infrastructure.Hubs;
using GARVIRIO.NET.Infrastructure.Services;
using GARVIRIO.NET.Infrastructure.Services.DnsProviders;
using GARVIRIO.NET.Tor.Interfaces;
using GARVIRIO.NET.Tor.Models;
using GARVIRIO.NET.Tor.Services;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
var services = builder.Services;

// The API's own log, one file a day, which GET /api/cluster/logs (the web UI's logs page) reads.
builder.Logging.AddFile("/var/log/garvirio-net/api-{Date}.log");

// Every controller action runs with this filter.
services.AddControllers(options => options.Filters.Add<NginxConfigValidationExceptionFilter>());
services.AddSignalR();
services.AddHttpClient();
services.AddHealthChecks().AddCheck<SolmeRexStartupHealthCheck>("solmerex-startup");
services.AddMcpServer().WithHttpTransport().WithToolsFromAssembly();

// JWT bearer tokens as AuthService signs them: the same key, issuer, audience and defaults.
services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = configuration["Jwt:Issuer"] ?? "GARVIRIO.NET",
        ValidAudience = configuration["Jwt:Audience"] ?? "GARVIRIO.NET",
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"] ?? throw new InvalidOperationException("Jwt:Key is not configured.")))
    });
// The Jwt:Key check above sits in the bearer options delegate, which runs when those options are
// first built, not when the builder starts.
services.AddAuthorization();

// Without a connection string the database is garvirio.db, relative to the working directory.
services.AddDbContext<ApplicationDbContext>(options =>
    options.UseSqlite(configuration.GetConnectionString("DefaultConnection") ?? "Data Source=garvirio.db"));
services.AddScoped<DatabaseSchemaUpdater>();
services.AddSingleton<ApplicationHealthState>();
services.AddSingleton<SolmeRexStartupStatus>();

// Cluster and configuration sync. SignalRPeerManager takes the concrete sync service.
services.AddSingleton<SignalRConfigurationSyncService>();
// Both registrations resolve to one instance, so the interface and the concrete type share the
// same sync state.
services.AddSingleton<IConfigurationSyncService>(sp => sp.GetRequiredService<SignalRConfigurationSyncService>());
services.AddSingleton<ISyncProgressService, SyncProgressService>();
services.AddSingleton<IConflictResolutionService, ConflictResolutionService>();
services.AddSingleton<ILeaderElectionService, LeaderElectionService>();
services.AddSingleton<SignalRPeerManager>();
services.AddSingleton<IDistributedLockService, DistributedLockService>();
services.AddSingleton<IAuditLogService, AuditLogService>();
services.AddSingleton<IEncryptionService, EncryptionService>();

services.AddScoped<IAuthService, AuthService>();
services.AddScoped<INginxConfigService, NginxConfigService>();
services.AddScoped<INginxSettingsService, NginxSettingsService>();
services.AddScoped<IRateLimitService, RateLimitService>();
services.AddScoped<IRateLimitMetricsService, RateLimitMetricsService>();
services.AddScoped<ICertificateService, CertificateService>();
services.AddScoped<CertificateProviderFactory>();
services.AddScoped<ICertificateProvider, LetsEncryptCertificateProvider>();
services.AddScoped<ICertificateProvider, ValraVikCertificateProvider>();
services.AddScoped<IClusterHttpClientService, ClusterHttpClientService>();
services.AddScoped<IClientCaCertificateService, ClientCaCertificateService>();
services.AddScoped<ICustomPageService, CustomPageService>();
services.AddScoped<IHaProxySettingsService, HaProxySettingsService>();
services.AddScoped<IHaProxyConfigService, HaProxyConfigService>();
services.AddSingleton<TechnitiumDnsProvider>();
services.AddSingleton<IDnsIntegrationService, DnsIntegrationService>();
services.AddSingleton<MattermostNotificationService>();

// Tor: TorBond is driven through files; TorService runs its own tor processes (settings "Tor").
services.AddSingleton<ITorBondService, TorBondService>();
services.AddSingleton<ITorEventBroadcaster, TorEventBroadcaster>();
services.Configure<TorSettings>(configuration.GetSection("Tor"));
services.AddSingleton<ITorCircuitManager, TorCircuitManager>();
services.AddSingleton<ITorLoadBalancer, TorLoadBalancer>();
services.AddSingleton<ITorStateRepository, TorStateRepository>();
services.AddSingleton<ITorService, TorService>();
services.AddHostedService<TorAutoStartService>();

services.AddHostedService<AuditLogCleanupService>();
services.AddHostedService<ConfigSyncBackgroundService>();
services.AddHostedService<ClusterHeartbeatService>();
services.AddHostedService<CertificateRenewalBackgroundService>();
services.AddHostedService<MetricsAggregationBackgroundService>();

var app = builder.Build();

// A scope for start-up work, so scoped services such as the DbContext and the nginx service can be
// resolved; it is disposed before the app runs.
using (var scope = app.Services.CreateScope())
{
    var provider = scope.ServiceProvider;
    var healthState = provider.GetRequiredService<ApplicationHealthState>();
    try
    {
        // Runs before anything reads the database. A failure is logged and recorded in the health
        // state, and start-up goes on.
        await provider.GetRequiredService<DatabaseSchemaUpdater>().UpdateSchemaAsync();
        healthState.SetDatabaseConnected();
        healthState.SetMigrationsApplied();
    }
    catch (Exception ex)
    {
        app.Logger.LogError(ex, "Database schema update failed");
        healthState.SetDatabaseConnectionFailed(ex.Message);
    }

    // Prune vhost files left without a row, write the catch-all server and the error pages, and let nginx take it.
    // A config nginx rejects is rolled back; the API starts either way.
    try
    {
        var nginxConfig = provider.GetRequiredService<INginxConfigService>();
        // Any exception in this block, this query included, skips the rest of the nginx step.
        await nginxConfig.RemoveOrphanProxyHostConfigsAsync(await provider.GetRequiredService<ApplicationDbContext>().ProxyHosts.Select(p => p.Id).ToListAsync());
        // Orphans are removed before the test, so files of deleted hosts are not part of the
        // config nginx checks.
        await nginxConfig.GenerateDefaultServerConfigAsync();
        await provider.GetRequiredService<ICustomPageService>().RegenerateAllPagesAsync();
        await nginxConfig.TestNginxConfigAsync();
        await nginxConfig.ReloadNginxAsync();
    }
    catch (Exception ex)
    {
        app.Logger.LogError(ex, "nginx start-up configuration failed");
    }

    // Outside any try: an exception here ends start-up.
    await provider.GetRequiredService<SignalRPeerManager>().ConnectToPeersAsync();
}

// Authentication runs first so authorization sees the user.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHub<ConfigurationSyncHub>("/hubs/config");
app.MapHub<TorHub>("/hubs/tor");
app.MapMcp("/mcp");
app.MapHealthChecks("/health");

app.Run();

/// <summary>
/// Lets tests start the real program through WebApplicationFactory.
/// </summary>
public partial class Program
{
}
