/*
 * Exposes SolmeRex operations as MCP tools, each a static method whose services arrive as
 * parameters and whose result is a JSON string, built by McpToolDefaults.Success on the happy path
 * and most often by McpToolDefaults.Error when something throws. Health and metrics only read
 * state: an injected health snapshot, EF Core counts and the current process. Nginx status probes
 * the host directly through the PID file, kill and pgrep. Testing and reloading go through
 * INginxConfigService, and a reload is written to the audit log only after it succeeds.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol.Server;
using GARVIRIO.NET.Core.Services;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Api.Mcp.Tools;

/// <summary>
/// System operations: health, metrics, nginx config testing, reload, audit logs.
/// Exposes the operational and diagnostic surface of SolmeRex.
/// </summary>
[McpServerToolType]
public static class SystemTools
{
    /// <summary>
    /// Does no asynchronous work and wraps a synchronous projection in Task.FromResult;
    /// overallStatus depends solely on IsDegraded, so a disconnected database only shows as
    /// degraded if the health state has already set that flag.
    /// </summary>
    [McpServerTool(Name = "get_health")]
    [Description("Returns the current health state of SolmeRex: database connectivity, " +
                 "migration status, missing tables, nginx management capability, and an " +
                 "overall status message.")]
    public static Task<string> GetHealth(ApplicationHealthState healthState)
    {
        try
        {
            return Task.FromResult(McpToolDefaults.Success(new
            {
                overallStatus       = healthState.IsDegraded ? "degraded" : "healthy",
                statusMessage       = healthState.GetStatusMessage(),
                databaseConnected   = healthState.DatabaseConnected,
                migrationsApplied   = healthState.MigrationsApplied,
                canManageNginx      = healthState.CanManageNginx,
                rateLimitingEnabled = healthState.RateLimitingAvailable,
                isDegraded          = healthState.IsDegraded,
                missingTables       = healthState.MissingTables,
                pendingMigrations   = healthState.PendingMigrations,
                lastError           = healthState.LastError,
                lastChecked         = healthState.LastChecked,
                timestamp           = DateTime.UtcNow
            }));
        }
        catch (Exception ex) { return Task.FromResult(McpToolDefaults.Error("get_health", ex)); }
    }

    /// <summary>
    /// Combines two independent liveness signals, the PID file checked with kill -0 and a pgrep
    /// search, so nginx counts as running if either one finds it.
    /// </summary>
    [McpServerTool(Name = "get_nginx_status")]
    [Description("Checks whether the Nginx process is currently running. " +
                 "Returns PID info, process state, and a diagnostic message.")]
    public static async Task<string> GetNginxStatus()
    {
        try
        {
            // Container detection is only reported in the result and does not change which probes
            // run.
            var isDocker = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true"
                        || File.Exists("/.dockerenv");

            // Check PID file
            var pidFileExists = File.Exists("/run/nginx.pid");
            int? pid = null;
            if (pidFileExists)
            {
                var pidText = await File.ReadAllTextAsync("/run/nginx.pid");
                // A PID file that is empty or not an integer leaves pid null, which skips the kill
                // probe while pidFileExists stays true for the diagnostic message.
                if (int.TryParse(pidText.Trim(), out var parsedPid)) pid = parsedPid;
            }

            // Check if process is alive via kill -0
            var processRunning = false;
            if (pid.HasValue)
            {
                try
                {
                    using var proc = new Process();
                    // kill -0 sends no signal and only tests whether the PID can be signalled;
                    // exit code 0 sets processRunning, and any failure to start kill is swallowed
                    // and leaves it false.
                    proc.StartInfo = new ProcessStartInfo
                    {
                        FileName = "kill", Arguments = $"-0 {pid.Value}",
                        RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true
                    };
                    proc.Start();
                    await proc.WaitForExitAsync();
                    processRunning = proc.ExitCode == 0;
                }
                catch { /* best effort */ }
            }

            // Also check via pgrep as a fallback
            int? pgrepPid = null;
            try
            {
                using var proc = new Process();
                // pgrep -o prints only the oldest matching PID and exits 0 on a match, so a single
                // integer is expected on stdout.
                proc.StartInfo = new ProcessStartInfo
                {
                    FileName = "pgrep", Arguments = "-o nginx",
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true
                };
                proc.Start();
                // Standard output is read to the end before waiting for exit, so a full pipe
                // buffer cannot block the child while this method waits on it.
                var pgOut = await proc.StandardOutput.ReadToEndAsync();
                await proc.WaitForExitAsync();
                if (proc.ExitCode == 0 && int.TryParse(pgOut.Trim(), out var parsed)) pgrepPid = parsed;
            }
            catch { /* best effort */ }

            // For example, a stale PID file holding 123 that kill rejects, plus pgrep finding 456,
            // still gives isRunning true, and the message reports 456.
            var isRunning = processRunning || pgrepPid.HasValue;

            return McpToolDefaults.Success(new
            {
                isDocker,
                isRunning,
                pidFile          = "/run/nginx.pid",
                pidFileExists,
                pidFileContent   = pid,
                processRunning,
                runningProcessId = pgrepPid,
                message          = GetNginxDiagnosticMessage(isRunning, pidFileExists, pgrepPid, pid)
            });
        }
        catch (Exception ex) { return McpToolDefaults.Error("get_nginx_status", ex); }
    }

    [McpServerTool(Name = "test_nginx_config")]
    [Description("Runs 'nginx -t' to validate the current Nginx configuration without reloading. " +
                 "Returns success or the validation error output.")]
    public static async Task<string> TestNginxConfig(INginxConfigService nginxConfig)
    {
        try
        {
            await nginxConfig.TestNginxConfigAsync();
            return McpToolDefaults.Success(new { success = true, message = "Nginx configuration test passed" });
        }
        catch (Exception ex)
        {
            // This failure path serializes its own object with success false and double quotes
            // swapped for single quotes, instead of going through McpToolDefaults.Error like the
            // other tools.
            return JsonSerializer.Serialize(new { success = false, error = ex.Message.Replace("\"", "'") });
        }
    }

    [McpServerTool(Name = "reload_nginx")]
    [Description("Tests the current Nginx configuration then sends a reload signal (nginx -s reload). " +
                 "Fails safely if the config test fails.")]
    public static async Task<string> ReloadNginx(
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        CancellationToken cancellationToken)
    {
        try
        {
            // The config test runs first; if it throws, the reload and the audit entry are skipped
            // and the caller gets the error result.
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();

            // Runs only after a successful reload; entityId 0 and the fixed ipAddress "mcp-client"
            // record a system-level action that no user or connection triggered.
            await auditLog.LogEntityActionAsync(
                eventType: "NginxReloaded",
                entityType: "System", entityId: 0, entityName: "Nginx",
                action: "Reloaded", userId: null, ipAddress: "mcp-client");

            return McpToolDefaults.Success(new { success = true, message = "Nginx reloaded successfully" });
        }
        catch (Exception ex) { return McpToolDefaults.Error("reload_nginx", ex); }
    }

    [McpServerTool(Name = "get_audit_logs")]
    [Description(
        "Retrieves recent audit log entries from SolmeRex. " +
        "entityType: filter by entity type (e.g. 'ProxyHost', 'Certificate', 'AccessList'). " +
        "eventType: filter by event type (e.g. 'ProxyHostAdded', 'CertificateRenewed'). " +
        "limit: maximum number of records to return (default 50, max 500).")]
    public static async Task<string> GetAuditLogs(
        IAuditLogService auditLog,
        [Description("Filter by entity type, e.g. 'ProxyHost'")] string? entityType = null,
        [Description("Filter by event type, e.g. 'ProxyHostAdded'")] string? eventType = null,
        [Description("Maximum records to return (default 50)")] int limit = 50,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Keeps the limit within 1 to 500 before querying, so 0 becomes 1, 1000 becomes 500
            // and the default 50 passes unchanged.
            limit = Math.Clamp(limit, 1, 500);
            var logs = await auditLog.GetAuditLogsAsync(eventType: eventType, entityType: entityType, limit: limit);

            // The projection renames UserId to performedBy; every other field keeps its entity
            // name in camel case.
            return McpToolDefaults.Success(logs.Select(l => new
            {
                id         = l.Id,
                eventType  = l.EventType,
                entityType = l.EntityType,
                entityId   = l.EntityId,
                entityName = l.EntityName,
                action     = l.Action,
                performedBy = l.UserId,
                ipAddress  = l.IpAddress,
                createdAt  = l.CreatedAt
            }));
        }
        catch (Exception ex) { return McpToolDefaults.Error("get_audit_logs", ex); }
    }

    [McpServerTool(Name = "get_system_metrics")]
    [Description(
        "Returns a snapshot of SolmeRex system metrics: proxy host counts, certificate counts, " +
        "uptime, memory usage, and thread count.")]
    public static async Task<string> GetSystemMetrics(
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            // Each count is a separate database query, and the disabled figure below is derived by
            // subtraction rather than counted.
            var proxyHostCount  = await db.ProxyHosts.CountAsync(cancellationToken);
            var enabledProxyHostCount = await db.ProxyHosts.CountAsync(p => p.Enabled, cancellationToken);
            var certCount       = await db.Certificates.CountAsync(cancellationToken);
            // Only certificates with a non-null ExpiresAt earlier than now count as expired, so
            // one without an expiry date counts as valid; for example, 10 certificates with 3 past
            // expiry and 2 undated give valid = 7.
            var expiredCertCount = await db.Certificates.CountAsync(
                c => c.ExpiresAt != null && c.ExpiresAt < DateTime.UtcNow, cancellationToken);
            var redirectCount   = await db.RedirectionHosts.CountAsync(cancellationToken);
            var accessListCount = await db.AccessLists.CountAsync(cancellationToken);

            // WorkingSet64 is in bytes and is divided twice by 1024 and rounded to one decimal, so
            // 157286400 bytes reports 150.0; uptime is measured from the process start time
            // converted to UTC.
            var app = Process.GetCurrentProcess();

            return McpToolDefaults.Success(new
            {
                proxyHosts = new
                {
                    total    = proxyHostCount,
                    enabled  = enabledProxyHostCount,
                    disabled = proxyHostCount - enabledProxyHostCount
                },
                certificates = new
                {
                    total    = certCount,
                    expired  = expiredCertCount,
                    valid    = certCount - expiredCertCount
                },
                redirectHosts  = redirectCount,
                accessLists    = accessListCount,
                process = new
                {
                    id       = app.Id,
                    memoryMb = Math.Round(app.WorkingSet64 / 1024.0 / 1024.0, 1),
                    threads  = app.Threads.Count,
                    startTime = app.StartTime.ToUniversalTime(),
                    uptimeSeconds = (DateTime.UtcNow - app.StartTime.ToUniversalTime()).TotalSeconds
                },
                timestamp = DateTime.UtcNow
            });
        }
        catch (Exception ex) { return McpToolDefaults.Error("get_system_metrics", ex); }
    }

    // ── private helpers ──────────────────────────────────────────────────────

    private static string GetNginxDiagnosticMessage(bool isRunning, bool pidFileExists, int? pgrepPid, int? pid)
    {
        // The pgrep PID is preferred, and the PID-file value is shown only when kill -0 alone
        // confirmed the process; a PID file without a live process is reported as possibly stale
        // before the plain not-running message.
        if (isRunning) return $"Nginx is running (PID: {pgrepPid ?? pid})";
        if (pidFileExists) return "PID file exists but process not running (stale PID file?)";
        return "Nginx does not appear to be running";
    }
}
