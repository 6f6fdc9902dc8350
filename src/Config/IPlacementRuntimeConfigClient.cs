namespace Elladex.MultiDb.Config;

/// <summary>
/// Клиент, возвращающий полученную из tenant-ops runtime-конфигурацию
/// placement'а для сервиса.
/// </summary>
public interface IPlacementRuntimeConfigClient
{
    /// <summary>
    /// Возвращает runtime-конфигурацию размещения для сервиса либо
    /// <see langword="null"/>, если конфигурация не найдена.
    /// </summary>
    Task<PlacementRuntimeConfig?> GetConfigAsync(
        string placementId,
        string serviceName,
        CancellationToken ct = default);
}
