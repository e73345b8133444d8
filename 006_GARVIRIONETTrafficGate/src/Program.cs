using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.TrafficGate.Middleware;
using GARVIRIO.NET.TrafficGate.Services;

namespace GARVIRIO.NET.TrafficGate;

/// <summary>
/// GARVIRIO.NET Traffic Gate
///
/// Standalone microservice that sits in front of the main web UI and enforces:
///   - Rate limiting (per-IP and per-session) with 429 responses
///   - Maintenance mode with 503 responses
///
/// When traffic passes these checks it is forwarded transparently to the
/// upstream web UI.  Both services share the same SQLite database so
/// configuration changes take effect without restarting either service.
/// </summary>
class Program
{
    static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // HttpClient for upstream forwarding
        builder.Services.AddHttpClient("upstream", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(300); // Long timeout for media streaming
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false  // Don't let HttpClient touch cookies
        });

        // Shared SQLite database — same DB file as the main web UI
        var connectionString = builder.Configuration.GetConnectionString("DefaultConnection")
            ?? "Data Source=/data/garvirio.db";

        // The context is scoped, so singletons such as the routing service cannot take it directly
        // and must open their own scope to get one.
        builder.Services.AddDbContext<ApplicationDbContext>(options =>
            options.UseSqlite(connectionString), contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

        // In-memory cache for rate-limit state
        builder.Services.AddMemoryCache();

        // Routing service — registered as singleton for lifetime management, then the
        // same instance is re-exposed as IProxyHostRoutingService so both the background
        // refresh loop and the middleware share the same in-memory route table.
        builder.Services.AddSingleton<ProxyHostRoutingService>();
        // Both registrations resolve the one ProxyHostRoutingService singleton. A separate
        // instance would keep its own route table, so the middleware would read an empty table
        // while another instance filled its own.
        builder.Services.AddSingleton<IProxyHostRoutingService>(sp => sp.GetRequiredService<ProxyHostRoutingService>());
        // Registering the hosted service through the factory keeps the refresh loop on that same
        // instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ProxyHostRoutingService>());

        // Singleton — rate-limit state lives in the memory cache above
        builder.Services.AddSingleton<ITrafficGateService, TrafficGateService>();

        var app = builder.Build();

        // Health probe answered for the API's diagnostics (GET /api/diagnostics/traffic-gate-health)
        app.MapGet("/health", () => Results.Ok(new { status = "healthy" }));

        // WebSocket support — must be before the Traffic Gate middleware so the middleware
        // can detect WebSocket upgrade requests via IHttpWebSocketFeature
        app.UseWebSockets();

        // Single middleware handles everything: maintenance, rate limiting + proxying
        app.UseMiddleware<TrafficGateMiddleware>();

        await app.RunAsync();
    }
}
