// Stand-in for the maker's Elladex.SecretProtection package (not served here).
namespace Elladex.SecretProtection;

public sealed class SecretProtectionOptions
{
    /// <summary>Base64 of a 32-byte AES key.</summary>
    public string Key { get; set; } = string.Empty;
    public string KeyId { get; set; } = "k1";
    /// <summary>Key id to base64 key, for values protected before a rotation.</summary>
    public Dictionary<string, string> RetiredKeys { get; set; } = new(StringComparer.Ordinal);
}
