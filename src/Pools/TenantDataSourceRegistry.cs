using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using Elladex.MultiDb.Exceptions;
using Elladex.MultiDb.Migrations;

namespace Elladex.MultiDb.Pools;

internal sealed class TenantDataSourceRegistry : ITenantDataSourceRegistry, IDisposable
{
    private readonly ConcurrentDictionary<string, PlacementEntry> _entries = new(StringComparer.Ordinal);
    private readonly MultiDbOptions _options;
    private readonly ILogger<TenantDataSourceRegistry> _logger;
    private readonly object _gate = new();
    private bool _disposed;

    public TenantDataSourceRegistry(IOptions<MultiDbOptions> options, ILogger<TenantDataSourceRegistry> logger)
    {
        _options = options.Value;
        _logger = logger;

        // Placements without a connection string are skipped. Configured ones start at version 1,
        // so a later upsert needs version 2 or higher to replace them.
        foreach (var (placementId, placement) in _options.Placements)
        {
            if (!string.IsNullOrWhiteSpace(placement.ConnectionString))
            {
                UpsertPlacementConnection(placementId, connectionVersion: 1, placement);
            }
        }
    }

    public IReadOnlyCollection<string> GetRegisteredPlacementIds() => _entries.Keys.ToArray();

    public bool TryGetConnectionVersion(string placementId, out long connectionVersion)
    {
        if (_entries.TryGetValue(placementId, out var entry))
        {
            connectionVersion = entry.ConnectionVersion;
            return true;
        }

        connectionVersion = 0;
        return false;
    }

    /// <summary>
    /// An unknown placement reports Pending rather than throwing, unlike SetReadiness.
    /// </summary>
    public PlacementSchemaReadiness GetReadiness(string placementId) =>
        _entries.TryGetValue(placementId, out var entry)
            ? entry.Readiness
            : PlacementSchemaReadiness.Pending;

    public void SetReadiness(
        string placementId,
        PlacementSchemaReadiness readiness,
        Exception? error = null,
        long? connectionVersion = null)
    {
        lock (_gate)
        {
            // Checked under the same lock that Dispose takes, so no entry is written after Dispose
            // has cleared the map.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_entries.TryGetValue(placementId, out var entry))
            {
                throw new TenantPlacementUnavailableException(
                    $"Размещение '{placementId}' не зарегистрировано в реестре подключений.",
                    tenantId: null,
                    placementId: placementId);
            }

            // A result for an older version was reached on pools that are no longer published.
            if (connectionVersion is { } version && version != entry.ConnectionVersion)
            {
                return;
            }

            // Entries are immutable and replaced whole under _gate. Lock-free readers always see a
            // consistent entry, and this write cannot overwrite a concurrent upsert.
            _entries[placementId] = entry with { Readiness = readiness, LastError = error };
        }
    }

    public NpgsqlDataSource GetDataSource(string placementId)
    {
        if (!_entries.TryGetValue(placementId, out var entry))
        {
            throw new TenantPlacementUnavailableException(
                $"Подключение для размещения '{placementId}' не настроено.",
                tenantId: null,
                placementId: placementId);
        }

        if (entry.Readiness != PlacementSchemaReadiness.Ready)
        {
            throw new PlacementNotReadyException(placementId, entry.Readiness.ToString());
        }

        return entry.DataSource;
    }

    /// <summary>
    /// No readiness check here: migrations must reach a placement that is still Pending.
    /// </summary>
    public NpgsqlDataSource GetDataSourceForMigration(string placementId)
    {
        if (!_entries.TryGetValue(placementId, out var entry))
        {
            throw new TenantPlacementUnavailableException(
                $"Подключение для размещения '{placementId}' не настроено.",
                tenantId: null,
                placementId: placementId);
        }

        return entry.MigrationDataSource;
    }

    public bool TryGetOutboxEntry(string placementId, out NpgsqlDataSource dataSource, out bool enableFastPath)
    {
        if (_entries.TryGetValue(placementId, out var entry) &&
            entry.Readiness == PlacementSchemaReadiness.Ready)
        {
            dataSource = entry.DataSource;
            enableFastPath = entry.EnableOutboxFastPath;
            return true;
        }

        // Only meaningful when the method returns true.
        dataSource = null!;
        enableFastPath = false;
        return false;
    }

    public IReadOnlyCollection<(string PlacementId, NpgsqlDataSource DataSource, bool EnableFastPath)>
        GetReadyOutboxEntries()
    {
        // The list is allocated only once a Ready entry is found; with none, an empty collection
        // is returned.
        List<(string PlacementId, NpgsqlDataSource DataSource, bool EnableFastPath)>? entries = null;
        foreach (var (placementId, entry) in _entries)
        {
            if (entry.Readiness != PlacementSchemaReadiness.Ready)
            {
                continue;
            }

            (entries ??= []).Add((placementId, entry.DataSource, entry.EnableOutboxFastPath));
        }

        return entries ?? [];
    }

    internal IReadOnlyCollection<string> GetReadyPlacementIds()
    {
        List<string>? placements = null;
        foreach (var (placementId, entry) in _entries)
        {
            if (entry.Readiness == PlacementSchemaReadiness.Ready)
            {
                (placements ??= []).Add(placementId);
            }
        }

        return placements ?? [];
    }

    /// <summary>
    /// Unlike GetDataSource, this skips the readiness check.
    /// </summary>
    internal NpgsqlDataSource GetDefaultDataSourceUnchecked()
    {
        if (!_entries.TryGetValue(_options.DefaultPlacementId, out var entry))
        {
            throw new TenantPlacementUnavailableException(
                $"Подключение для размещения '{_options.DefaultPlacementId}' не настроено.",
                tenantId: null,
                placementId: _options.DefaultPlacementId);
        }

        return entry.DataSource;
    }

    /// <summary>
    /// Подключает или заменяет размещение.
    /// Новый пул собирается до атомарной смены записи; предыдущий пул закрывается после короткой
    /// grace-задержки для уже отпущенных соединений.
    /// </summary>
    public void UpsertPlacementConnection(
        string placementId,
        long connectionVersion,
        PlacementConnectionOptions connectionOptions)
    {
        TryUpsertPlacementConnection(placementId, connectionVersion, connectionOptions, out _);
    }

    /// <summary>
    /// Подключает или заменяет размещение и сообщает, соответствует ли концовая запись инстанса ровно
    /// запрашиваемому <paramref name="connectionVersion"/>. <c>false</c> означает, что конкурентный
    /// потребитель уже установил более позднюю или равную версию для того же размещения; обновление
    /// отбрасывается, даже если его нормализованные строки подключения совпадают. Если совпадают только
    /// строки подключения, обновляется сохраненная версия без смены пулов или готовности схемы;
    /// <c>true</c> возвращается только когда концовая запись становится ровно версией-кандидатом.
    /// </summary>
    /// <param name="placementId">Размещение, соответствующее ключу конфигурации.</param>
    /// <param name="connectionVersion">Монотонная версия паспорта (ADR-0024).</param>
    /// <param name="connectionOptions">Параметры подключения размещения.</param>
    /// <param name="dataSourceChanged">Выходное значение: true — построен новый пул и записан;
    /// false — использован уже построенный пул и обновлена версия либо обновление отброшено.</param>
    public bool TryUpsertPlacementConnection(
        string placementId,
        long connectionVersion,
        PlacementConnectionOptions connectionOptions,
        out bool dataSourceChanged)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(placementId);
        ArgumentNullException.ThrowIfNull(connectionOptions);

        // Both strings are parsed before any lock or state change, so a malformed string throws
        // without touching the registry.
        var normalizedConnectionString = NormalizeConnectionString(placementId, connectionOptions);
        var normalizedMigrationConnectionString = string.IsNullOrWhiteSpace(
            connectionOptions.MigrationConnectionString)
            ? null
            : NormalizeRawConnectionString(
                connectionOptions.MigrationConnectionString,
                connectionOptions,
                applyPoolSize: false);

        // Предварительный дешевый проход под замком.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_entries.TryGetValue(placementId, out var preExisting))
            {
                // Паспорт ниже или равен инсталлированному — состояние уже актуально: мутация
                // отбрасывается, пулы не пересобираются, данные не трогаются (идемпотентность повтора).
                if (preExisting.ConnectionVersion >= connectionVersion)
                {
                    dataSourceChanged = false;
                    return false;
                }

                // Растущий паспорт без смены нормализованных строк подключения: схема-готовность не
                // сбрасывается, пулы не пересобираются. Это обновление версии общей логической ссылки;
                // сам результат TryUpsert просто подтверждает, что концовая запись теперь соответствует
                // запрашиваемой версии, а не другой.
                if (preExisting.Readiness == PlacementSchemaReadiness.Ready &&
                    string.Equals(preExisting.NormalizedConnectionString, normalizedConnectionString, StringComparison.Ordinal) &&
                    string.Equals(
                        preExisting.NormalizedMigrationConnectionString,
                        normalizedMigrationConnectionString,
                        StringComparison.Ordinal) &&
                    preExisting.EnableOutboxFastPath == connectionOptions.EnableOutboxFastPath)
                {
                    // Only the version moves forward. The pools, the Ready state and LastError
                    // stay as they are.
                    _entries[placementId] = preExisting with { ConnectionVersion = connectionVersion };
                    dataSourceChanged = false;
                    return true;
                }
            }
        }

        // Изменение подключения (или состояния готовности) вне замка: строим новый пул(ы).
        // Если позже обновление отбросится по конкурентному порядку версий, эти пулы будут закрыты
        // без побочных эффектов.
        var newDataSource = CreateDataSource(normalizedConnectionString);
        // Without its own migration string, the migration pool is the main pool object. Disposal
        // paths check ReferenceEquals for this reason.
        var newMigrationDataSource = normalizedMigrationConnectionString is null
            ? newDataSource
            : CreateDataSource(normalizedMigrationConnectionString);

        NpgsqlDataSource? oldDataSource;
        NpgsqlDataSource? oldMigrationDataSource;
        lock (_gate)
        {
            // Dispose cleared the map meanwhile; the pools built above were never published.
            if (_disposed)
            {
                DisposePools(newDataSource, newMigrationDataSource);
            }

            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_entries.TryGetValue(placementId, out var latest))
            {
                // Проигравший конкурентный путь видит, что более поздняя или равная версия уже
                // установлена; построенные им пулы закрываются.
                if (latest.ConnectionVersion >= connectionVersion)
                {
                    // These pools were never published, so they are disposed at once instead of
                    // waiting out the grace period.
                    DisposePools(newDataSource, newMigrationDataSource);
                    dataSourceChanged = false;
                    return false;
                }

                oldDataSource = latest.DataSource;
                // A migration pool that is the same object as the main pool is passed as null, so
                // the delayed disposal does not dispose it twice.
                oldMigrationDataSource = ReferenceEquals(latest.MigrationDataSource, latest.DataSource)
                    ? null
                    : latest.MigrationDataSource;
            }
            else
            {
                oldDataSource = null;
                oldMigrationDataSource = null;
            }

            // Новый или более поздний паспорт — атомарная замена записи.
            // Любой предыдущий пул раз и навсегда привязан к устаревшей версии, а перевод нового паспорта
            // в Ready должен пройти обычную миграцию.
            _entries[placementId] = new PlacementEntry(
                connectionVersion,
                normalizedConnectionString,
                normalizedMigrationConnectionString,
                newDataSource,
                newMigrationDataSource,
                connectionOptions.EnableOutboxFastPath,
                PlacementSchemaReadiness.Pending,
                LastError: null);
        }

        // Disposal is scheduled after the lock is released. A brand-new placement has nothing to
        // retire.
        if (oldDataSource is not null)
        {
            ScheduleRetiredPoolDisposal(placementId, oldDataSource, oldMigrationDataSource);
        }

        dataSourceChanged = true;
        return true;
    }

    /// <summary>
    /// Убирает размещение из реестра подключений. Размещение по умолчанию не убирается.
    /// Пулы удалённого размещения закрываются после grace-задержки.
    /// </summary>
    /// <param name="placementId">Размещение к удалению.</param>
    /// <returns>true, когда размещение удалено из реестра; false, когда его и так не было
    /// или это размещение по умолчанию.</returns>
    /// <exception cref="ArgumentException">Идентификатор размещения пуст.</exception>
    public bool TryRemovePlacement(string placementId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(placementId);
        // The default placement can never be removed; this is checked before taking the lock.
        if (string.Equals(placementId, _options.DefaultPlacementId, StringComparison.Ordinal))
        {
            return false;
        }

        PlacementEntry entry;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Removal happens under _gate so it cannot interleave with an upsert's version check.
            if (!_entries.TryRemove(placementId, out entry))
            {
                return false;
            }
        }

        var oldMigrationDataSource = ReferenceEquals(entry.MigrationDataSource, entry.DataSource)
            ? null
            : entry.MigrationDataSource;
        ScheduleRetiredPoolDisposal(placementId, entry.DataSource, oldMigrationDataSource);
        return true;
    }

    private NpgsqlDataSource CreateDataSource(string connectionString)
    {
        var builder = new NpgsqlDataSourceBuilder(connectionString);
        // The hook runs for every pool built here, migration pools included.
        _options.ConfigureDataSource?.Invoke(builder);
        return builder.Build();
    }

    /// <summary>
    /// Нормализует строку подключения паспорта с применением границ пула из параметров размещения.
    /// </summary>
    internal static string NormalizeConnectionString(PlacementConnectionOptions options) =>
        NormalizeRawConnectionString(options.ConnectionString, options, applyPoolSize: true);

    /// <summary>
    /// Нормализует строку подключения паспорта и применяет конфигурированные границы пула экземпляра.
    /// Размещение по умолчанию не ограничивается общим лимитом и всегда допускает прогрев минимального пула.
    /// </summary>
    internal string NormalizeConnectionString(string placementId, PlacementConnectionOptions options)
    {
        // The default placement bypasses the instance cap and always allows the minimum pool
        // warmup.
        var isDefaultPlacement = string.Equals(
            placementId,
            _options.DefaultPlacementId,
            StringComparison.Ordinal);

        return NormalizeRawConnectionString(
            options.ConnectionString,
            options,
            applyPoolSize: true,
            maximumPoolSizeCap: isDefaultPlacement ? null : _options.PlacementMaximumPoolSizeCap,
            allowMinimumPoolWarmup: isDefaultPlacement || _options.EnableMinimumPoolWarmup);
    }

    private static string NormalizeRawConnectionString(
        string connectionString,
        PlacementConnectionOptions options,
        bool applyPoolSize,
        int? maximumPoolSizeCap = null,
        bool allowMinimumPoolWarmup = true)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString)
        {
            // SQL-строки OLTP параметрированы; автоподготовка не даёт гарантированной пользы.
            MaxAutoPrepare = 0
        };

        // This can only force NoResetOnClose on; when the option is off, the string's own setting
        // stays.
        if (options.EnforceNoResetOnClose)
        {
            builder.NoResetOnClose = true;
        }

        // Worked example: the string says Max Pool Size=100 and options.MaximumPoolSize is 50, so
        // the result is 50. If the string has no explicit Max Pool Size or it is 0, the options
        // value is used instead of the library default. A MaximumPoolSize of 0 or less leaves the
        // string's value alone.
        if (applyPoolSize && options.MaximumPoolSize > 0)
        {
            builder.MaxPoolSize = builder.ShouldSerialize("Maximum Pool Size") &&
                builder.MaxPoolSize > 0
                    ? Math.Min(builder.MaxPoolSize, options.MaximumPoolSize)
                    : options.MaximumPoolSize;
        }

        // The instance cap is applied after the per-placement limit, so the smaller one wins. With
        // a cap of 20, the 50 from the example above becomes 20. A cap of 0 or less, or null for
        // the default placement, means no cap.
        if (applyPoolSize && maximumPoolSizeCap.HasValue)
        {
            var cap = maximumPoolSizeCap.GetValueOrDefault();
            if (cap > 0)
            {
                builder.MaxPoolSize = builder.ShouldSerialize("Maximum Pool Size") &&
                    builder.MaxPoolSize > 0
                        ? Math.Min(builder.MaxPoolSize, cap)
                        : cap;
            }
        }

        // MinimumPoolSize of 30 under a max of 20 is clamped to 20 below. When warmup is allowed
        // and MinimumPoolSize is 0, the string's own minimum is kept. When warmup is not allowed,
        // the minimum is forced to 0 even if the string sets one.
        if (applyPoolSize)
        {
            if (allowMinimumPoolWarmup && options.MinimumPoolSize > 0)
            {
                builder.MinPoolSize = options.MinimumPoolSize;
            }
            else if (!allowMinimumPoolWarmup)
            {
                builder.MinPoolSize = 0;
            }

            if (builder.MinPoolSize > builder.MaxPoolSize)
            {
                builder.MinPoolSize = builder.MaxPoolSize;
            }
        }
        else
        {
            // Схема-проверка и applier выполняют кратковременную операцию и не должны ждать свой
            // теоретический fixed-пул. Выбранный пул обслуживания сохраняет MinPoolSize.
            builder.MinPoolSize = 0;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Runs in the background and never throws to the caller. A zero or negative grace period
    /// disposes right away, and failures are only logged.
    /// </summary>
    private void ScheduleRetiredPoolDisposal(
        string placementId,
        NpgsqlDataSource oldDataSource,
        NpgsqlDataSource? oldMigrationDataSource)
    {
        var delay = _options.RetiredPoolGracePeriod;
        Task.Run(async () =>
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay).ConfigureAwait(false);
            }

            try
            {
                await oldDataSource.DisposeAsync().ConfigureAwait(false);
                if (oldMigrationDataSource is not null)
                {
                    await oldMigrationDataSource.DisposeAsync().ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "Не удалось закрыть устаревший пул размещения {PlacementId}; замена уже опубликована.",
                    placementId);
            }
        });
    }

    /// <summary>
    /// Pools of current entries are disposed synchronously here. Retirements already scheduled keep
    /// running on their own.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (var entry in _entries.Values)
            {
                DisposePools(entry.DataSource, entry.MigrationDataSource);
            }

            _entries.Clear();
        }
    }

    /// <summary>
    /// Disposes a placement's pools at once; a migration pool that is the main pool object is
    /// disposed only once.
    /// </summary>
    private static void DisposePools(NpgsqlDataSource dataSource, NpgsqlDataSource migrationDataSource)
    {
        dataSource.Dispose();
        if (!ReferenceEquals(migrationDataSource, dataSource))
        {
            migrationDataSource.Dispose();
        }
    }

    /// <summary>
    /// Immutable snapshot of one placement. Every change replaces the record in the dictionary
    /// instead of mutating it.
    /// </summary>
    private sealed record PlacementEntry(
        long ConnectionVersion,
        string NormalizedConnectionString,
        string? NormalizedMigrationConnectionString,
        NpgsqlDataSource DataSource,
        NpgsqlDataSource MigrationDataSource,
        bool EnableOutboxFastPath,
        PlacementSchemaReadiness Readiness,
        Exception? LastError);
}
