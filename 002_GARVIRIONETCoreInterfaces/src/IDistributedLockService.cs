namespace GARVIRIO.NET.Core.Interfaces;

/// <summary>
/// Represents a distributed lock that can be released
/// </summary>
public interface IDistributedLock : IAsyncDisposable
{
    /// <summary>
    /// The name of the resource this lock protects
    /// </summary>
    string ResourceName { get; }
    
    /// <summary>
    /// Whether the lock was successfully acquired
    /// </summary>
    bool IsAcquired { get; }
}

/// <summary>
/// Service for acquiring distributed locks across cluster nodes
/// </summary>
public interface IDistributedLockService
{
    /// <summary>
    /// Attempt to acquire a named lock, waiting up to the specified timeout
    /// </summary>
    /// <param name="resourceName">Name of the resource to lock</param>
    /// <param name="timeout">Maximum time to wait for the lock (null = no timeout)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A lock handle if successful, null otherwise</returns>
    Task<IDistributedLock> AcquireLockAsync(
        string resourceName,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Try to acquire a lock without waiting
    /// </summary>
    /// <param name="resourceName">Name of the resource to lock</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A lock handle (check IsAcquired) or null on error</returns>
    Task<IDistributedLock?> TryAcquireLockAsync(
        string resourceName,
        CancellationToken cancellationToken = default);
}
