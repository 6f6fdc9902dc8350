// Stand-in for the maker's Elladex.Messaging.TenantOps package (not served here).
namespace Elladex.Messaging.TenantOps.Requests;

public sealed class GetPlacementRuntimeConfigRequest
{
    public string PlacementId { get; set; } = string.Empty;
    public string Service { get; set; } = string.Empty;
}
