namespace Elladex.MultiDb.Exceptions;

/// <summary>
/// The tenant's placement cannot be resolved or reached.
/// </summary>
public sealed class TenantPlacementUnavailableException(
    string message,
    Guid? tenantId = null,
    string? placementId = null) : Exception(message)
{
    public Guid? TenantId { get; } = tenantId;
    public string? PlacementId { get; } = placementId;
}
