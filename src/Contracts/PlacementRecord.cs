namespace Elladex.MultiDb.Contracts;

/// <summary>
/// Value of a "placements.{id}" key in the routing bucket.
/// </summary>
public sealed record PlacementRecord
{
    public string PlacementId { get; init; } = string.Empty;

    /// <summary>
    /// Services served by the placement; empty means every service. Never null.
    /// </summary>
    public IReadOnlyList<string> Services { get; init => field = value ?? []; } = [];

    /// <summary>
    /// Version of the placement's connection config, compared by the config sync.
    /// </summary>
    public long ConnectionVersion { get; init; }
}
