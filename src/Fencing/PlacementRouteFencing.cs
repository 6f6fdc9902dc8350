using Elladex.MultiDb.Exceptions;
using Elladex.MultiDb.Routing;

namespace Elladex.MultiDb.Fencing;

internal sealed class PlacementRouteFencing : IPlacementRouteFencing
{
    private readonly ITenantPlacementResolver _placementResolver;

    public PlacementRouteFencing(ITenantPlacementResolver placementResolver)
    {
        _placementResolver = placementResolver;
    }

    /// <summary>
    /// A route that is not Active throws TenantRouteBlockedException from the resolver; a route
    /// whose version moved since the caller read it throws TenantPlacementUnavailableException.
    /// </summary>
    public void AssertWriteAllowed(Guid companyId, long expectedRouteVersion)
    {
        var resolution = _placementResolver.Resolve(companyId, forWrite: true);
        if (resolution.RouteVersion != expectedRouteVersion)
        {
            throw new TenantPlacementUnavailableException(
                $"Версия маршрута компании {companyId} изменилась: ожидалась {expectedRouteVersion}, текущая {resolution.RouteVersion}.",
                companyId,
                resolution.PlacementId);
        }
    }
}
