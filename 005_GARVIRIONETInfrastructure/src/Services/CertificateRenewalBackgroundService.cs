/*
 * Periodically triggers certificate renewal in a hosted background loop. After a 30-second startup
 * wait, each cycle creates a fresh DI scope and tries to take the "certificate-renewal"
 * distributed lock. Only the holder runs CheckAndRenewCertificatesAsync, so only one instance
 * renews per cycle. Errors are logged and do not stop the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using GARVIRIO.NET.Core.Interfaces;

namespace GARVIRIO.NET.Infrastructure.Services;

public class CertificateRenewalBackgroundService : BackgroundService
{
    private readonly IServiceProvider serviceProvider;
    private readonly ILogger<CertificateRenewalBackgroundService> logger;
    /// <summary>
    /// The wait starts after each cycle finishes, so checks run every 12 hours plus the time the
    /// check itself takes.
    /// </summary>
    private readonly TimeSpan checkInterval = TimeSpan.FromHours(12);

    public CertificateRenewalBackgroundService(
        IServiceProvider serviceProvider,
        ILogger<CertificateRenewalBackgroundService> logger)
    {
        this.serviceProvider = serviceProvider;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Certificate Renewal Background Service starting, waiting for database initialization...");
        
        // Cancelling during this delay or the one at the end of the loop throws out of
        // ExecuteAsync, so the final "stopped" log runs only if cancellation is seen at the while
        // check.
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        
        logger.LogInformation("Certificate Renewal Background Service started");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope per cycle lets scoped services, such as database-backed ones, be
                // resolved from this singleton and disposed after each run.
                using var scope = serviceProvider.CreateScope();
                var certificateService = scope.ServiceProvider.GetRequiredService<ICertificateService>();
                var lockService = scope.ServiceProvider.GetRequiredService<IDistributedLockService>();
                
                // The handle is disposed when the try block ends, which is before the long delay.
                // A null handle is treated like a lock held by another instance.
                await using var lockHandle = await lockService.TryAcquireLockAsync("certificate-renewal", stoppingToken);
                if (lockHandle?.IsAcquired == true)
                {
                    logger.LogInformation("Acquired certificate renewal lock, checking for certificates that need renewal");
                    await certificateService.CheckAndRenewCertificatesAsync();
                    logger.LogInformation("Certificate renewal check completed");
                }
                else
                {
                    logger.LogInformation("Another instance is handling certificate renewal, skipping this cycle");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failure to acquire the lock, only skips this cycle. The
                // next attempt comes after the full interval.
                logger.LogError(ex, "Error occurred while checking certificate renewals");
            }

            await Task.Delay(checkInterval, stoppingToken);
        }

        logger.LogInformation("Certificate Renewal Background Service stopped");
    }
}
