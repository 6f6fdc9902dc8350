/*
 * Declares a registry of Npgsql data sources keyed by placement id. Each entry carries a long
 * connection version and a schema readiness state. Connections are added through upsert methods,
 * and readiness is read and set per placement with an optional error. Placements can be listed,
 * removed, or fetched as a data source for normal use or for migration.
 */
using Npgsql;

namespace Elladex.MultiDb.Pools;

public interface ITenantDataSourceRegistry
{
    NpgsqlDataSource GetDataSource(string placementId);
    NpgsqlDataSource GetDataSourceForMigration(string placementId);
    PlacementSchemaReadiness GetReadiness(string placementId);
    /// <summary>
    /// With connectionVersion, the write is dropped when the entry has since moved to another version.
    /// </summary>
    void SetReadiness(string placementId, PlacementSchemaReadiness readiness, Exception? error = null, long? connectionVersion = null);
    bool TryGetConnectionVersion(string placementId, out long connectionVersion);
    void UpsertPlacementConnection(string placementId, long connectionVersion, PlacementConnectionOptions connectionOptions);
    /// <summary>
    /// Unlike UpsertPlacementConnection, this variant returns a bool and reports through
    /// dataSourceChanged whether the data source changed.
    /// </summary>
    bool TryUpsertPlacementConnection(string placementId, long connectionVersion, PlacementConnectionOptions connectionOptions, out bool dataSourceChanged);
    IReadOnlyCollection<string> GetRegisteredPlacementIds();
    bool TryRemovePlacement(string placementId);
}

/// <summary>
/// Because the values are explicit, the enum's default value of 0 is Pending.
/// </summary>
public enum PlacementSchemaReadiness
{
    Pending = 0,
    Ready = 1,
    Failed = 2
}
