/*
 * Declares a per-placement migration step run against that placement's Npgsql data source, with
 * cancellation.
 */
using Npgsql;

namespace Elladex.MultiDb.Migrations;

public interface IPlacementMigrationHandler
{
    Task MigrateAsync(string placementId, NpgsqlDataSource dataSource, CancellationToken ct = default);
}
