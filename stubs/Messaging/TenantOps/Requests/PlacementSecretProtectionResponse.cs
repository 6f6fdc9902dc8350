// Stand-in for the maker's Elladex.Messaging.TenantOps package (not served here).
namespace Elladex.Messaging.TenantOps.Requests;

public sealed class PlacementSecretProtectionResponse
{
    public string Key { get; set; } = string.Empty;
    public string? KeyId { get; set; }
    public Dictionary<string, string>? RetiredKeys { get; set; }
}
