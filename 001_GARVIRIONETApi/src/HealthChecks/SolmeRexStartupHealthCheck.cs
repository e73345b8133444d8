using Microsoft.Extensions.Diagnostics.HealthChecks;
using GARVIRIO.NET.Infrastructure.Services;

namespace GARVIRIO.NET.Api.HealthChecks;

/// <summary>
/// Read-only health check based on the durable startup status.
///
/// <para>Unknown status (no status file) reports healthy, a wedged proxy plane
/// reports unhealthy, a plane that is still booting reports degraded, and an
/// active production config reports healthy.</para>
/// </summary>
public sealed class SolmeRexStartupHealthCheck : IHealthCheck
{
    private readonly SolmeRexStartupStatus status;

    public SolmeRexStartupHealthCheck(SolmeRexStartupStatus status)
    {
        this.status = status;
    }

    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // The snapshot is read once and checked in order. Unknown comes before wedged, and wedged
        // before booting, so a wedged plane is never reported as merely degraded.
        var snapshot = status.Read();

        if (!snapshot.IsKnown)
        {
            // A missing status file is treated as healthy so the probe does not fail when no
            // status has ever been written.
            return Task.FromResult(HealthCheckResult.Healthy("startup status unknown (no status file)"));
        }

        if (snapshot.IsWedged)
        {
            return Task.FromResult(HealthCheckResult.Unhealthy(
                $"proxy plane wedged: phase={snapshot.Phase}, nginx={snapshot.NginxStatus}, " +
                $"error={snapshot.Error ?? "none"} — nginx has reported a failed config test; " +
                "config writes will not take effect until an operator intervenes (#8)"));
        }

        if (snapshot.IsBooting)
        {
            return Task.FromResult(HealthCheckResult.Degraded(
                $"booting: phase={snapshot.Phase}, nginx={snapshot.NginxStatus}"));
        }

        return Task.FromResult(HealthCheckResult.Healthy("production config active"));
    }
}
