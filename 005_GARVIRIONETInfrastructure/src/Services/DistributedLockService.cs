/*
 * Gives callers exclusive per-name locks inside one process by keeping a single-slot SemaphoreSlim
 * for each resource name. AcquireLockAsync waits up to a timeout for the slot, while
 * TryAcquireLockAsync takes it only if it is free at once. On success, both hand the semaphore to
 * an InMemoryDistributedLock. A timeout, a busy lock, cancellation or any error comes back as
 * null.
 */
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Interfaces;
using System.Collections.Concurrent;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// In-memory implementation of distributed lock using SemaphoreSlim.
/// </summary>
public class DistributedLockService : IDistributedLockService
{
    private readonly ILogger<DistributedLockService> _logger;
    /// <summary>
    /// Static, so every instance of the service in the process shares the same semaphores, one per
    /// name, each with one slot.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    public DistributedLockService(ILogger<DistributedLockService> logger)
    {
        _logger = logger;
    }

    public async Task<IDistributedLock?> AcquireLockAsync(
        string resourceName,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // A null timeout means 30 seconds.
        timeout ??= TimeSpan.FromSeconds(30);

        try
        {
            // Under a race, GetOrAdd may run the factory twice, but only one semaphore is stored
            // and returned to both callers.
            var semaphore = Locks.GetOrAdd(resourceName, _ => new SemaphoreSlim(1, 1));

            // WaitAsync returns false on timeout. A cancelled token throws instead and lands in
            // the catch below, so callers see null in both cases.
            if (await semaphore.WaitAsync(timeout.Value, cancellationToken))
            {
                _logger.LogInformation("Acquired lock for resource '{ResourceName}'", resourceName);
                return new InMemoryDistributedLock(resourceName, semaphore, _logger);
            }
            else
            {
                _logger.LogWarning("Failed to acquire lock for '{ResourceName}' within timeout", resourceName);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error acquiring lock for '{ResourceName}'", resourceName);
            return null;
        }
    }

    public async Task<IDistributedLock?> TryAcquireLockAsync(
        string resourceName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var semaphore = Locks.GetOrAdd(resourceName, _ => new SemaphoreSlim(1, 1));

            // A zero timeout tests the slot and returns at once without waiting.
            if (await semaphore.WaitAsync(0, cancellationToken))
            {
                _logger.LogInformation("Acquired lock for resource '{ResourceName}'", resourceName);
                return new InMemoryDistributedLock(resourceName, semaphore, _logger);
            }
            else
            {
                // A busy lock is logged only at debug level here, while the waiting variant logs a
                // timeout as a warning.
                _logger.LogDebug("Failed to acquire lock for '{ResourceName}' (already held)", resourceName);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error acquiring lock for '{ResourceName}'", resourceName);
            return null;
        }
    }
}
