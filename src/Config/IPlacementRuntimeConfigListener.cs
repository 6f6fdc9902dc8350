namespace Elladex.MultiDb.Config;

/// <summary>
/// Gets each placement config that the config sync has applied. Services register their own.
/// </summary>
public interface IPlacementRuntimeConfigListener
{
    Task OnConfigAppliedAsync(PlacementRuntimeConfig config, CancellationToken ct = default);
}
