/*
 * Declares per-placement lookup, insert-or-update and removal of secret protectors, where each
 * upsert carries a connection version.
 */
using Elladex.SecretProtection;

namespace Elladex.MultiDb.Security;

public interface IPlacementSecretProtectorResolver
{
    ISecretProtector Resolve(string placementId);
    void Upsert(string placementId, long connectionVersion, SecretProtectionOptions secretProtection);
    void Remove(string placementId);
}
