/*
 * Keeps one AES-GCM secret protector per placement id. The table is seeded from the configured
 * placements and later changed by versioned Upsert calls and by Remove. Reads in Resolve go
 * straight to the concurrent dictionary. Writes are serialized by _gate, so the version check and
 * the replace in Upsert act as one step.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using Elladex.MultiDb.Exceptions;
using Elladex.SecretProtection;

namespace Elladex.MultiDb.Security;

/// <summary>
/// Per-placement резолвер протекторов. AES-ключ кладётся в SecretProtection.Key.
/// </summary>
internal sealed class PlacementSecretProtectorResolver : IPlacementSecretProtectorResolver
{
    /// <summary>
    /// ConnectionVersion orders updates, so an older configuration cannot overwrite a newer
    /// protector.
    /// </summary>
    private sealed record ProtectorEntry(long ConnectionVersion, ISecretProtector Protector);

    private readonly ConcurrentDictionary<string, ProtectorEntry> _protectors =
        new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public PlacementSecretProtectorResolver(IOptions<MultiDbOptions> options)
    {
        // Placements with no SecretProtection section or a blank key get no entry, so Resolve
        // throws for them. Seeded entries take version 1, so an Upsert with version 1 leaves them
        // unchanged.
        foreach (var (placementId, placement) in options.Value.Placements)
        {
            if (placement.SecretProtection is not null
                && !string.IsNullOrWhiteSpace(placement.SecretProtection.Key))
            {
                _protectors[placementId] = new ProtectorEntry(
                    1,
                    new AesGcmSecretProtector(Options.Create(placement.SecretProtection)));
            }
        }
    }

    public ISecretProtector Resolve(string placementId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(placementId);

        if (_protectors.TryGetValue(placementId, out var entry))
            return entry.Protector;

        // A placement with no protector is reported as unavailable instead of falling back to
        // plain storage.
        throw new TenantPlacementUnavailableException(
            $"Для размещения '{placementId}' не настроена секция SecretProtection.",
            placementId: placementId);
    }

    public void Upsert(
        string placementId,
        long connectionVersion,
        SecretProtectionOptions secretProtection)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(placementId);

        // The protector is built before taking the lock, to keep the locked section short. Null
        // options or a blank key give null, and the locked step below turns that into removal.
        AesGcmSecretProtector? protector =
            secretProtection is not null && !string.IsNullOrWhiteSpace(secretProtection.Key)
                ? new AesGcmSecretProtector(Options.Create(secretProtection))
                : null;

        lock (_gate)
        {
            // Equal or lower versions are ignored. For example, a stored version 3 makes an Upsert
            // with version 3 do nothing, while version 4 replaces the protector.
            if (_protectors.TryGetValue(placementId, out var existing)
                && existing.ConnectionVersion >= connectionVersion)
            {
                return;
            }

            if (protector is null)
            {
                _protectors.TryRemove(placementId, out _);
            }
            else
            {
                _protectors[placementId] = new ProtectorEntry(connectionVersion, protector);
            }
        }
    }

    /// <summary>
    /// Removes the entry without any version check. After removal, an Upsert of any version is
    /// accepted, because no existing entry is compared.
    /// </summary>
    public void Remove(string placementId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(placementId);
        lock (_gate)
            _protectors.TryRemove(placementId, out _);
    }
}
