using Elladex.MultiDb.Contracts;

namespace Elladex.MultiDb.Exceptions;

/// <summary>
/// A write was refused because the company's route is not Active.
/// </summary>
public sealed class TenantRouteBlockedException(Guid companyId, string placementId, PlacementRouteState state)
    : Exception($"Запись для компании {companyId} в размещение '{placementId}' запрещена: маршрут в состоянии {state}.")
{
    public Guid CompanyId { get; } = companyId;
    public string PlacementId { get; } = placementId;
    public PlacementRouteState State { get; } = state;
}
