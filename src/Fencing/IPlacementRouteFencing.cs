/*
 * Declares one void check taking a company id and the route version a write expects.
 */
namespace Elladex.MultiDb.Fencing;

public interface IPlacementRouteFencing
{
    void AssertWriteAllowed(Guid companyId, long expectedRouteVersion);
}
