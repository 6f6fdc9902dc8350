/*
 * Declares migrating either every placement or a single one. Each target has two overloads: one
 * takes a caller-supplied delegate that receives the placement id, its data source and the token,
 * and the other takes none. Bulk calls return a list of results, and single-placement calls return
 * one.
 */
using Npgsql;

namespace Elladex.MultiDb.Migrations;

public interface IPlacementMigrationRunner
{
    Task<IReadOnlyList<PlacementMigrationResult>> MigrateAllAsync(
        Func<string, NpgsqlDataSource, CancellationToken, Task> migrateAction,
        CancellationToken ct = default);

    /// <summary>
    /// This overload takes no migration action from the caller.
    /// </summary>
    Task<IReadOnlyList<PlacementMigrationResult>> MigrateAllAsync(
        CancellationToken ct = default);

    Task<PlacementMigrationResult> MigratePlacementAsync(
        string placementId,
        Func<string, NpgsqlDataSource, CancellationToken, Task> migrateAction,
        CancellationToken ct = default);

    Task<PlacementMigrationResult> MigratePlacementAsync(
        string placementId,
        CancellationToken ct = default);
}
