// Stand-in for the maker's Elladex.SecretProtection package (not served here): AES-GCM with
// System.Security.Cryptography. Output is "keyId:base64(nonce | tag | ciphertext)".
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;

namespace Elladex.SecretProtection;

public sealed class AesGcmSecretProtector : ISecretProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly string _keyId;
    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.Ordinal);

    public AesGcmSecretProtector(IOptions<SecretProtectionOptions> options)
    {
        var value = options.Value;
        ArgumentException.ThrowIfNullOrWhiteSpace(value.Key);
        ArgumentException.ThrowIfNullOrWhiteSpace(value.KeyId);
        foreach (var (keyId, key) in value.RetiredKeys ?? [])
        {
            _keys[keyId] = ReadKey(key);
        }

        _keyId = value.KeyId;
        _keys[_keyId] = ReadKey(value.Key);
    }

    public string Protect(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var output = new byte[NonceSize + TagSize + plain.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_keys[_keyId], TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return $"{_keyId}:{Convert.ToBase64String(output)}";
    }

    public string Unprotect(string protectedValue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(protectedValue);
        var separator = protectedValue.IndexOf(':');
        if (separator <= 0 || !_keys.TryGetValue(protectedValue[..separator], out var key))
        {
            throw new CryptographicException("Значение защищено неизвестным ключом.");
        }

        var input = Convert.FromBase64String(protectedValue[(separator + 1)..]);
        if (input.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Защищённое значение повреждено.");
        }

        var plain = new byte[input.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize), input.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] ReadKey(string base64Key)
    {
        var key = Convert.FromBase64String(base64Key);
        return key.Length == 32
            ? key
            : throw new ArgumentException("Ключ AES-GCM должен содержать 32 байта.", nameof(base64Key));
    }
}
