using Elladex.MultiDb;
using Elladex.MultiDb.Config;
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
