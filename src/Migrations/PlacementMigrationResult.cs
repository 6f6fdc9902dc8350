/*
 * Records one placement's migration outcome: its id, whether it succeeded, and an error that
 * defaults to null.
 */
namespace Elladex.MultiDb.Migrations;

public sealed record PlacementMigrationResult(
    string PlacementId,
    bool Succeeded,
    Exception? Error = null);
