/*
 * Runs a hosted loop that waits one minute after startup and then deletes audit log records older
 * than a retention period, once every 24 hours. Each run opens a fresh DI scope to read the
 * retention days from the Settings table. It passes that number to the injected audit log service,
 * which does the deletion and returns how many rows it removed. Cancelling the stopping token ends
 * the loop through the TaskCanceledException that Task.Delay throws.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.BackgroundServices;

/// <summary>
/// Background service that cleans up old audit logs based on retention settings
/// </summary>
public class AuditLogCleanupService : BackgroundService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<AuditLogCleanupService> logger;
    private readonly IAuditLogService auditLogService;

    public AuditLogCleanupService(
        IServiceScopeFactory scopeFactory,
        ILogger<AuditLogCleanupService> logger,
        IAuditLogService auditLogService)
    {
        this.scopeFactory = scopeFactory;
        this.logger = logger;
        this.auditLogService = auditLogService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Audit log cleanup service starting");



        // Wait a bit for the app to fully start
        await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // PerformCleanupAsync catches and logs its own exceptions, so a failed run still
                // leads to the 24-hour wait rather than the one-hour retry below.
                await PerformCleanupAsync();
                
                // Wait 24 hours before next cleanup
                await Task.Delay(TimeSpan.FromHours(24), stoppingToken);
            }
            catch (TaskCanceledException)
            {
                // Normal shutdown
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error during audit log cleanup");
                
                // Wait 1 hour before retrying on error
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
            }
        }

        logger.LogInformation("Audit log cleanup service stopping");
    }

    private async Task PerformCleanupAsync()
    {
        try
        {
            // ApplicationDbContext is resolved from a new scope because this hosted service
            // outlives any request; the scope and context are disposed when this method returns.
            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Get retention setting (default: 90 days), as the cluster configuration page saves it
            var retentionSetting = await dbContext.Settings
                .FirstOrDefaultAsync(c => c.Key == "Cluster.AuditLogRetentionDays");

            int retentionDays = 90;
            // A missing setting or a non-numeric value keeps the default of 90, while "30" yields
            // 30; zero and negative numbers also parse and pass through unchanged.
            if (retentionSetting != null && int.TryParse(retentionSetting.Value, out var days))
            {
                retentionDays = days;
            }

            logger.LogInformation("Starting audit log cleanup (retention: {Days} days)", retentionDays);

            var deletedCount = await auditLogService.CleanupOldLogsAsync(retentionDays);

            if (deletedCount > 0)
            {
                logger.LogInformation("Audit log cleanup completed: {Count} records deleted", deletedCount);
            }
            else
            {
                logger.LogDebug("Audit log cleanup completed: no old records found");
            }
        }
        catch (Exception ex)
        {
            // Swallowing the exception here keeps one failed run from stopping the background
            // loop.
            logger.LogError(ex, "Failed to perform audit log cleanup");
        }
    }
}
