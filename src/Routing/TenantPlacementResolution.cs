/*
 * Result of a tenant lookup: placement id, route version, and route state.
 */
using Elladex.MultiDb.Contracts;

namespace Elladex.MultiDb.Routing;

public sealed record TenantPlacementResolution(
    string PlacementId,
    long RouteVersion,
    PlacementRouteState State);
