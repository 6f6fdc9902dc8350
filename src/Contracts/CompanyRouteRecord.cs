namespace Elladex.MultiDb.Contracts;

/// <summary>
/// Value of a "companies.{companyId}" key in the routing bucket.
/// </summary>
public sealed record CompanyRouteRecord
{
    public Guid CompanyId { get; init; }
    public string PlacementId { get; init; } = string.Empty;
    public long RouteVersion { get; init; }
    public PlacementRouteState State { get; init; }
}
