using Elladex.MultiDb.Config;

namespace Elladex.MultiDb.Example;

/// <summary>
/// Prints each placement config that the config sync applies.
/// </summary>
internal sealed class PrintingConfigListener : IPlacementRuntimeConfigListener
{
    public Task OnConfigAppliedAsync(PlacementRuntimeConfig config, CancellationToken ct = default)
    {
        Console.WriteLine($"config applied: placement={config.PlacementId} objectStorage={config.ObjectStorage?.Bucket ?? "-"}");
        return Task.CompletedTask;
    }
}
