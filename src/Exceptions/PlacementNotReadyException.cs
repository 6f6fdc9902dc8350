namespace Elladex.MultiDb.Exceptions;

/// <summary>
/// The placement is registered but its schema is not Ready.
/// </summary>
public sealed class PlacementNotReadyException(string placementId, string readiness)
    : Exception($"Размещение '{placementId}' не готово к работе (состояние схемы: {readiness}).")
{
    public string PlacementId { get; } = placementId;
    public string Readiness { get; } = readiness;
}
