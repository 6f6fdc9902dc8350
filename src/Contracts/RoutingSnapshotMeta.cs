namespace Elladex.MultiDb.Contracts;

/// <summary>
/// Value of the "meta.snapshot" key in the routing bucket.
/// </summary>
public sealed record RoutingSnapshotMeta
{
    public string? DefaultPlacementId { get; init; }
}
