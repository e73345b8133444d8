/*
 * Wraps a SemaphoreSlim that the caller has already entered as a held lock on a named resource.
 * Disposing it releases the semaphore at most once and logs the outcome.
 */
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GARVIRIO.NET.Infrastructure.Services;

internal class InMemoryDistributedLock : IDistributedLock, IAsyncDisposable
{
    private readonly SemaphoreSlim semaphore;
    private readonly ILogger logger;
    private bool isDisposed;

    public string ResourceName { get; }
    public bool IsAcquired { get; private set; }

    public InMemoryDistributedLock(string resourceName, SemaphoreSlim semaphore, ILogger logger)
    {
        ResourceName = resourceName;
        this.semaphore = semaphore;
        this.logger = logger;
        // The caller must have entered the semaphore before constructing this object.
        IsAcquired = true;
    }

    public ValueTask DisposeAsync()
    {
        // Repeated disposal returns at once, so the semaphore is never released twice.
        if (isDisposed || !IsAcquired)
            return ValueTask.CompletedTask;

        try
        {
            semaphore.Release();
            logger.LogInformation("Released lock for resource '{ResourceName}'", ResourceName);
            IsAcquired = false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error releasing lock for '{ResourceName}'", ResourceName);
        }
        finally
        {
            // The object counts as disposed even if Release threw, so a later dispose does not
            // retry.
            isDisposed = true;
        }

        return ValueTask.CompletedTask;
    }
}
