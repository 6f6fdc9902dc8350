using Elladex.MultiDb.Migrations;
using Npgsql;

namespace Elladex.MultiDb.Example;

/// <summary>
/// Creates the example's table on a placement where it is missing.
/// </summary>
internal sealed class ExampleMigrationHandler : IPlacementMigrationHandler
{
    public async Task MigrateAsync(string placementId, NpgsqlDataSource dataSource, CancellationToken ct = default)
    {
        await using var command = dataSource.CreateCommand(
            "CREATE TABLE IF NOT EXISTS example_rows (id bigserial PRIMARY KEY, company_id uuid NOT NULL, created_at timestamptz NOT NULL DEFAULT now())");
        await command.ExecuteNonQueryAsync(ct);
    }
}
