namespace Elladex.MultiDb.Migrations;

/// <summary>
/// Used when no IDistributedLockProvider is registered: migrations of one placement are not
/// serialized across instances.
/// </summary>
internal sealed class NoopPlacementMigrationLock : IPlacementMigrationLock
{
    public static readonly NoopPlacementMigrationLock Instance = new();

    public Task<IAsyncDisposable> TryAcquireAsync(string serviceName, string placementId, CancellationToken ct = default)
        => Task.FromResult<IAsyncDisposable>(NoopHandle.Instance);

    private sealed class NoopHandle : IAsyncDisposable
    {
        public static readonly NoopHandle Instance = new();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
