using Elladex.MultiDb.Contracts;
using Elladex.MultiDb.Migrations;
using Elladex.MultiDb.Pools;
using Elladex.MultiDb.Routing;
using Elladex.MultiDb.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Elladex.MultiDb.Config;

/// <summary>
/// Фоновый sync logical-placement'ов из tenant-ops: подтягивает конфигурацию
/// размещений этого сервиса и применяет её к live-кэшу и пулам соединений.
/// </summary>
internal sealed partial class PlacementConfigSyncHostedService : BackgroundService
{
    private readonly RoutingSnapshotStore _snapshotStore;
    private readonly ITenantDataSourceRegistry _registry;
    private readonly IPlacementSecretProtectorResolver _secretProtectorResolver;
    /// <summary>
    /// A null result means not found. The null client returns it for every placement.
    /// </summary>
    private readonly IPlacementRuntimeConfigClient _configClient;
    private readonly IReadOnlyList<IPlacementRuntimeConfigListener> _listeners;
    private readonly IPlacementMigrationRunner _migrationRunner;
    /// <summary>
    /// Optional and null when no handler is supplied, so code using it must allow for that.
    /// </summary>
    private readonly IPlacementMigrationHandler? _migrationHandler;
    private readonly MultiDbOptions _options;
    private readonly ILogger<PlacementConfigSyncHostedService> _logger;
    private readonly Dictionary<string, long> _syncedKvVersions;
    private readonly Dictionary<string, long> _missingKvVersions;
    private readonly SemaphoreSlim _syncLock;

    /// <summary>
    /// Создаёт фоновую синхронизацию размещений.
    /// </summary>
    /// <param name="snapshotStore">
    /// Live-кэш маршрутизации <c>PlacementId</c> &rarr; соединение, в который
    /// применяются полученные из tenant-ops конфигурации.
    /// </param>
    /// <param name="registry">Реестр пулов соединений.</param>
    /// <param name="secretProtectorResolver">
    /// Резолвер secret-protector'а размещения.
    /// </param>
    /// <param name="configClient">
    /// Клиент tenant-ops, предоставляющий runtime-конфигурацию размещения
    /// (NATS-запрос либо заглушка).
    /// </param>
    /// <param name="listeners">Подписчики полученных runtime-конфигураций.</param>
    /// <param name="migrationRunner">Выполнитель миграций размещения.</param>
    /// <param name="migrationHandler">
    /// Необязательный обработчик миграций размещения.
    /// </param>
    /// <param name="options">Настройки MultiDb.</param>
    /// <param name="logger">Журналирование синка.</param>
    public PlacementConfigSyncHostedService(
        RoutingSnapshotStore snapshotStore,
        ITenantDataSourceRegistry registry,
        IPlacementSecretProtectorResolver secretProtectorResolver,
        IPlacementRuntimeConfigClient configClient,
        IEnumerable<IPlacementRuntimeConfigListener> listeners,
        IPlacementMigrationRunner migrationRunner,
        IOptions<MultiDbOptions> options,
        ILogger<PlacementConfigSyncHostedService> logger,
        IPlacementMigrationHandler? migrationHandler = null)
    {
        // Ordinal comparers: keys that differ only in case are separate entries in both version
        // maps.
        _syncedKvVersions = new(StringComparer.Ordinal);
        _missingKvVersions = new(StringComparer.Ordinal);
        // Initial and maximum count of 1, so at most one holder at a time.
        _syncLock = new(1, 1);
        _snapshotStore = snapshotStore;
        _registry = registry;
        _secretProtectorResolver = secretProtectorResolver;
        _configClient = configClient;
        _migrationRunner = migrationRunner;
        _logger = logger;
        _migrationHandler = migrationHandler;
        // Options are read once here, so later option changes are not seen by this instance.
        _options = options.Value;
        // Listeners are copied to an array once. The injected sequence is enumerated only here,
        // and later changes to it are not seen.
        _listeners = listeners.ToArray();
    }

    /// <summary>
    /// Syncs on each routing snapshot change; a sync that failed runs again after
    /// ConfigSyncRetryDelay.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled || !_options.EnableDynamicConfigSync)
            return;

        try
        {
            var retry = false;
            while (!stoppingToken.IsCancellationRequested)
            {
                if (retry)
                {
                    await Task.Delay(_options.ConfigSyncRetryDelay, stoppingToken).ConfigureAwait(false);
                    // The retry covers any change signalled meanwhile.
                    _snapshotStore.SyncSignals.TryRead(out _);
                }
                else
                {
                    await _snapshotStore.SyncSignals.ReadAsync(stoppingToken).ConfigureAwait(false);
                }

                retry = !await SyncAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// One pass over the snapshot. Returns false when any placement failed and the pass must run
    /// again.
    /// </summary>
    private async Task<bool> SyncAsync(CancellationToken ct)
    {
        await _syncLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var succeeded = true;
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var placement in _snapshotStore.GetPlacements())
            {
                if (!ShouldSyncPlacement(placement, _options.DefaultPlacementId))
                    continue;

                wanted.Add(placement.PlacementId);
                if (IsStaticPlacement(placement.PlacementId) ||
                    (_syncedKvVersions.TryGetValue(placement.PlacementId, out var synced) &&
                        synced == placement.ConnectionVersion) ||
                    (_missingKvVersions.TryGetValue(placement.PlacementId, out var missing) &&
                        missing == placement.ConnectionVersion))
                {
                    continue;
                }

                try
                {
                    succeeded &= await SyncPlacementAsync(placement, ct).ConfigureAwait(false);
                }
                catch (Exception exception) when (!ct.IsCancellationRequested)
                {
                    _logger.LogError(
                        exception,
                        "Не удалось синхронизировать конфигурацию размещения {PlacementId}",
                        placement.PlacementId);
                    succeeded = false;
                }
            }

            foreach (var placementId in _syncedKvVersions.Keys.Where(id => !wanted.Contains(id)).ToArray())
            {
                _secretProtectorResolver.Remove(placementId);
                _registry.TryRemovePlacement(placementId);
                _syncedKvVersions.Remove(placementId);
                _logger.LogInformation("Размещение {PlacementId} убрано: его больше нет в снимке для сервиса", placementId);
            }

            return succeeded;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private async Task<bool> SyncPlacementAsync(PlacementRecord placement, CancellationToken ct)
    {
        var placementId = placement.PlacementId;
        var config = await _configClient
            .GetConfigAsync(placementId, _options.ServiceName, ct)
            .ConfigureAwait(false);
        if (config is null)
        {
            _logger.LogWarning(
                "tenant-ops не нашёл конфигурацию размещения {PlacementId} для сервиса {ServiceName}",
                placementId,
                _options.ServiceName);
            _missingKvVersions[placementId] = placement.ConnectionVersion;
            return true;
        }

        // A null section makes the placement plain.
        _secretProtectorResolver.Upsert(placementId, config.ConnectionVersion, config.SecretProtection!);
        _registry.TryUpsertPlacementConnection(
            placementId,
            config.ConnectionVersion,
            config.ToConnectionOptions(),
            out var dataSourceChanged);

        if (dataSourceChanged || _registry.GetReadiness(placementId) != PlacementSchemaReadiness.Ready)
        {
            var result = _migrationHandler is null
                ? await _migrationRunner.MigratePlacementAsync(placementId, ct).ConfigureAwait(false)
                : await _migrationRunner
                    .MigratePlacementAsync(placementId, _migrationHandler.MigrateAsync, ct)
                    .ConfigureAwait(false);
            if (!result.Succeeded)
                return false;
        }

        foreach (var listener in _listeners)
        {
            await listener.OnConfigAppliedAsync(config, ct).ConfigureAwait(false);
        }

        _syncedKvVersions[placementId] = placement.ConnectionVersion;
        _missingKvVersions.Remove(placementId);
        _logger.LogInformation(
            "Конфигурация размещения {PlacementId} применена (версия {ConnectionVersion})",
            placementId,
            config.ConnectionVersion);
        return true;
    }

    /// <summary>
    /// Отбирает размещения, относящиеся к этому сервису и отличные от
    /// fallback-размещения.
    /// </summary>
    /// <param name="placement">Проверяемое размещение.</param>
    /// <param name="defaultId">
    /// Идентификатор fallback-размещения (допускает <see langword="null"/>).
    /// </param>
    /// <returns>
    /// <see langword="true"/>, если id не пуст, не равен fallback-у, задано имя
    /// сервиса и (пустой список сервисов либо его содержит); иначе <see langword="false"/>.
    /// </returns>
    private bool ShouldSyncPlacement(PlacementRecord placement, string? defaultId) =>
        !string.IsNullOrWhiteSpace(placement.PlacementId) &&
        !string.Equals(placement.PlacementId, defaultId, StringComparison.Ordinal) &&
        !string.IsNullOrWhiteSpace(_options.ServiceName) &&
        (placement.Services.Count == 0 ||
            placement.Services.Contains(_options.ServiceName, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Есть ли для размещения статическая конфигурация <c>MultiDb</c>
    /// (строка подключения).
    /// </summary>
    /// <param name="placementId">Идентификатор проверяемого размещения.</param>
    /// <returns>
    /// <see langword="true"/>, если <c>PlacementConnectionOptions</c> найдены и
    /// их строка подключения не пуста; иначе <see langword="false"/>.
    /// </returns>
    private bool IsStaticPlacement(string placementId) =>
        _options.Placements.TryGetValue(placementId, out var placement) &&
        !string.IsNullOrWhiteSpace(placement.ConnectionString);
}
