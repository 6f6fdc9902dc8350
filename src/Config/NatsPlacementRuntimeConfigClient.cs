/*
 * Fetches a placement's runtime configuration from tenant-ops through one NATS request/reply call,
 * bounded by the configured ConfigRequestTimeout. A "not found" error from tenant-ops becomes a
 * null result. Any other error throws InvalidOperationException. A reply with no content or a
 * blank connection string also throws. Otherwise the reply content is mapped through
 * PlacementRuntimeConfig.FromResponse.
 */
using Microsoft.Extensions.Options;
using Elladex.Messaging.TenantOps;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.Nats;
using Elladex.Nats.Models;

namespace Elladex.MultiDb.Config;

/// <summary>
/// Запрашивает у <c>tenant-ops</c> runtime-конфигурацию размещения
/// по NATS-request контракту. Клиент не зависит от представления, которое
/// сервис-владелец хранит в своей control-plane БД.
/// </summary>
internal sealed class NatsPlacementRuntimeConfigClient : IPlacementRuntimeConfigClient
{
    /// <summary>
    /// Compared ordinally and case-sensitively against the reply's error type; only this exact
    /// value turns an error into null, which the sync service records as missing for that
    /// connection version.
    /// </summary>
    internal const string PlacementConfigNotFoundCode = "placement_config_not_found";

    private readonly INssClient _nssClient;
    private readonly MultiDbOptions _options;

    /// <param name="nssClient">
    /// NATS-клиент, через который выполняется синхронный запрос/ответ.
    /// </param>
    /// <param name="options">
    /// Настройки MultiDb; используется таймаут запроса конфигурации.
    /// </param>
    public NatsPlacementRuntimeConfigClient(INssClient nssClient, IOptions<MultiDbOptions> options)
    {
        _nssClient = nssClient;
        _options = options.Value;
    }

    public async Task<PlacementRuntimeConfig?> GetConfigAsync(
        string placementId,
        string serviceName,
        CancellationToken ct = default)
    {
        // Blank identifiers fail here before any NATS traffic is sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(placementId);
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        var response = await _nssClient
            .RequestReplyAsync<GetPlacementRuntimeConfigRequest, GetPlacementRuntimeConfigResponse>(
                TenantOpsNatsSubjects.PlacementConfigs.Subject,
                new GetPlacementRuntimeConfigRequest
                {
                    PlacementId = placementId,
                    Service = serviceName
                },
                ct,
                false,
                _options.ConfigRequestTimeout)
            .ConfigureAwait(false);

        // The error is checked before the content, so a reply carrying both is handled as an
        // error.
        if (response.Error is not null)
        {
            if (string.Equals(response.Error.Type, PlacementConfigNotFoundCode, StringComparison.Ordinal))
            {
                return null;
            }

            throw new InvalidOperationException(
                $"tenant-ops отклонил запрос runtime-конфигурации размещения '{placementId}' " +
                $"для сервиса '{serviceName}' ({response.Error.Type}): {response.Error.Message}");
        }

        // This throws rather than returning null, so the sync pass logs a failure and retries
        // later instead of marking the placement as missing.
        if (response.Content is null || string.IsNullOrWhiteSpace(response.Content.ConnectionString))
        {
            throw new InvalidOperationException(
                $"tenant-ops вернул пустую runtime-конфигурацию размещения '{placementId}' для сервиса '{serviceName}'.");
        }

        return PlacementRuntimeConfig.FromResponse(response.Content);
    }
}
