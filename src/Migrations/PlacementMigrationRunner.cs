using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using Elladex.MultiDb.Pools;

namespace Elladex.MultiDb.Migrations;

internal sealed class PlacementMigrationRunner : IPlacementMigrationRunner
{
    private static readonly Func<string, NpgsqlDataSource, CancellationToken, Task> NoMigration =
        (_, _, _) => Task.CompletedTask;

    private readonly ITenantDataSourceRegistry _registry;
    private readonly IPlacementMigrationLock _migrationLock;
    private readonly MultiDbOptions _options;
    private readonly ILogger<PlacementMigrationRunner> _logger;

    public PlacementMigrationRunner(
        ITenantDataSourceRegistry registry,
        IPlacementMigrationLock migrationLock,
        IOptions<MultiDbOptions> options,
        ILogger<PlacementMigrationRunner> logger)
    {
        _registry = registry;
        _migrationLock = migrationLock;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Placements run one after another, in registry order; a failed one does not stop the rest.
    /// </summary>
    public async Task<IReadOnlyList<PlacementMigrationResult>> MigrateAllAsync(
        Func<string, NpgsqlDataSource, CancellationToken, Task> migrateAction,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(migrateAction);
        var results = new List<PlacementMigrationResult>();
        foreach (var placementId in _registry.GetRegisteredPlacementIds())
        {
            results.Add(await MigratePlacementAsync(placementId, migrateAction, ct).ConfigureAwait(false));
        }

        return results;
    }

    public Task<IReadOnlyList<PlacementMigrationResult>> MigrateAllAsync(CancellationToken ct = default)
        => MigrateAllAsync(NoMigration, ct);

    /// <summary>
    /// Holds the lock for (ServiceName, placementId) while the action runs on the migration data
    /// source. Success sets Ready; an error sets Failed and comes back in the result. Either mark is
    /// dropped when a newer connection was installed meanwhile. Cancellation is thrown on.
    /// </summary>
    public async Task<PlacementMigrationResult> MigratePlacementAsync(
        string placementId,
        Func<string, NpgsqlDataSource, CancellationToken, Task> migrateAction,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(placementId);
        ArgumentNullException.ThrowIfNull(migrateAction);

        // Read before the pool, so a newer entry installed during the run is not marked by it.
        _registry.TryGetConnectionVersion(placementId, out var connectionVersion);
        try
        {
            await using (await _migrationLock.TryAcquireAsync(_options.ServiceName, placementId, ct).ConfigureAwait(false))
            {
                await migrateAction(placementId, _registry.GetDataSourceForMigration(placementId), ct).ConfigureAwait(false);
                _registry.SetReadiness(placementId, PlacementSchemaReadiness.Ready, connectionVersion: connectionVersion);
            }

            _logger.LogInformation("Миграция размещения {PlacementId} выполнена", placementId);
            return new PlacementMigrationResult(placementId, Succeeded: true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Миграция размещения {PlacementId} завершилась ошибкой", placementId);
            // A placement that is not registered has no readiness to mark.
            if (_registry.TryGetConnectionVersion(placementId, out _))
            {
                _registry.SetReadiness(placementId, PlacementSchemaReadiness.Failed, exception, connectionVersion);
            }

            return new PlacementMigrationResult(placementId, Succeeded: false, exception);
        }
    }

    public Task<PlacementMigrationResult> MigratePlacementAsync(string placementId, CancellationToken ct = default)
        => MigratePlacementAsync(placementId, NoMigration, ct);
}
