/*
 * Declares resolving a company to a placement, optionally for a write. It also exposes whether its
 * snapshot is ready and an awaitable wait for readiness.
 */
using System.Collections.Generic;
using Elladex.MultiDb.Contracts;

namespace Elladex.MultiDb.Routing;

public interface ITenantPlacementResolver
{
    bool IsSnapshotReady { get; }
    TenantPlacementResolution Resolve(Guid companyId, bool forWrite = false);
    /// <summary>
    /// Unlike Resolve, this accepts a null company id and yields only the placement id string.
    /// </summary>
    string ResolvePlacementId(Guid? companyId, bool forWrite = false);
    IReadOnlyCollection<PlacementRecord> GetPlacements();
    Task WaitForReadyAsync(CancellationToken ct = default);
}
