/*
 * Declares a lock attempt keyed by service name and placement id that returns an asynchronously
 * disposable handle.
 */
namespace Elladex.MultiDb.Migrations;

public interface IPlacementMigrationLock
{
    Task<IAsyncDisposable> TryAcquireAsync(string serviceName, string placementId, CancellationToken ct = default);
}
