/*
 * Returns null for every placement and service without checking its arguments, so the sync service
 * records each placement as missing.
 */
namespace Elladex.MultiDb.Config;

internal sealed class NullPlacementRuntimeConfigClient : IPlacementRuntimeConfigClient
{
    public static readonly NullPlacementRuntimeConfigClient Instance = new();

    public Task<PlacementRuntimeConfig?> GetConfigAsync(
        string placementId,
        string serviceName,
        CancellationToken ct = default)
        => Task.FromResult<PlacementRuntimeConfig?>(null);
}
