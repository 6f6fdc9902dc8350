using Medallion.Threading;

namespace Elladex.MultiDb.Migrations;

/// <summary>
/// Serializes migrations of one placement for one service through the host's
/// IDistributedLockProvider.
/// </summary>
internal sealed class ValkeyPlacementMigrationLock : IPlacementMigrationLock
{
    private readonly IDistributedLockProvider _lockProvider;

    public ValkeyPlacementMigrationLock(IDistributedLockProvider lockProvider)
    {
        _lockProvider = lockProvider;
    }

    /// <summary>
    /// Waits until the lock is free; the handle releases it on dispose.
    /// </summary>
    public async Task<IAsyncDisposable> TryAcquireAsync(string serviceName, string placementId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(placementId);
        return await _lockProvider
            .AcquireLockAsync($"elladex:multidb:migration:{serviceName}:{placementId}", cancellationToken: ct)
            .ConfigureAwait(false);
    }
}
