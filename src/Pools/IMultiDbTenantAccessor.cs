/*
 * Exposes a nullable current company and placement override, plus methods that open disposable
 * company or placement scopes.
 */
namespace Elladex.MultiDb.Pools;

public interface IMultiDbTenantAccessor
{
    Guid? CurrentCompanyId { get; }
    string? CurrentPlacementOverride { get; }
    IDisposable BeginCompanyScope(Guid companyId);
    IDisposable BeginPlacementScope(string placementId);
}
