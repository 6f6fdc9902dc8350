/*
 * Keeps an in-memory copy of the routing key-value snapshot and resolves companies to placements
 * from it. Writers copy the current dictionaries, change the copy and swap in a new SnapshotState
 * under a lock. Readers take the volatile _state reference without locking, so each reader sees
 * one whole snapshot. Every swap re-evaluates readiness, completing or replacing the ready task,
 * and posts to a one-slot channel that signals a change. Resolve applies the override, fallback,
 * service-binding and write-state rules on top of that snapshot.
 */
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Elladex.MultiDb.Contracts;
using Elladex.MultiDb.Exceptions;
using Elladex.MultiDb.Pools;

namespace Elladex.MultiDb.Routing;

/// <summary>
/// Потокобезопасное локальное отображение KV-снимка маршрутизации в памяти.
/// </summary>
internal sealed class RoutingSnapshotStore(
    IOptions<MultiDbOptions> options,
    IMultiDbTenantAccessor tenantAccessor,
    ILogger<RoutingSnapshotStore> logger
) : ITenantPlacementResolver
{
    private readonly IMultiDbTenantAccessor _tenantAccessor = tenantAccessor;
    private readonly ILogger<RoutingSnapshotStore> _logger = logger;
    private readonly MultiDbOptions _options = options.Value;
    /// <summary>
    /// Serializes writers; the read paths never take it.
    /// </summary>
    private readonly object _updateGate = new();
    /// <summary>
    /// Capacity 1 with DropOldest means TryWrite never blocks or fails, and many quick updates
    /// leave a single pending item.
    /// </summary>
    private readonly Channel<bool> _syncSignal = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest }
    );

    /// <summary>
    /// Replaced as a whole and never mutated after it is published, so a local copy of the
    /// reference stays consistent.
    /// </summary>
    private volatile SnapshotState _state = SnapshotState.Empty;
    /// <summary>
    /// Completed once the snapshot becomes ready, and swapped for a fresh task if it later becomes
    /// unready. Continuations run asynchronously, so waiters do not resume inside the update lock.
    /// </summary>
    private volatile TaskCompletionSource _readySignal = new(
        TaskCreationOptions.RunContinuationsAsynchronously
    );

    internal ChannelReader<bool> SyncSignals
    {
        get { return _syncSignal.Reader; }
    }

    public bool IsSnapshotReady
    {
        get { return IsStateReady(_state); }
    }

    public IReadOnlyCollection<PlacementRecord> GetPlacements()
    {
        // Copies the values into an array, so the caller holds no reference into the shared
        // dictionary.
        return _state.Placements.Values.ToArray();
    }

    public string ResolvePlacementId(Guid? companyId, bool forWrite = false)
    {
        // Миграционный слой: принудительный плейсмент
        var placementOverride = _tenantAccessor.CurrentPlacementOverride;
        if (!string.IsNullOrWhiteSpace(placementOverride))
            return placementOverride;

        // Существующая логика резолва из снимка маршрутизации
        if (!_options.Enabled)
            return _options.DefaultPlacementId;

        // With multi-DB enabled, a null companyId becomes Guid.Empty, which Resolve rejects with
        // an exception.
        return Resolve(companyId ?? Guid.Empty, forWrite).PlacementId;
    }

    public TenantPlacementResolution Resolve(Guid companyId, bool forWrite = false)
    {
        if (!_options.Enabled)
        {
            // Disabled mode ignores the snapshot and reports the configured default as an Active
            // route with version 0.
            return new TenantPlacementResolution(
                _options.DefaultPlacementId,
                0,
                PlacementRouteState.Active
            );
        }

        if (companyId == Guid.Empty)
        {
            throw new TenantPlacementUnavailableException(
                "Нельзя разрешить размещение для пустого идентификатора компании (Guid.Empty).",
                companyId
            );
        }

        // Reads _state once, so every check below works on the same snapshot even if a writer
        // swaps it meanwhile.
        var state = _state;
        if (_options.RequireSnapshotReady && !IsStateReady(state))
        {
            throw new TenantPlacementUnavailableException(
                "Снимок маршрутизации NATS KV ещё не загружен или не содержит default-размещение.",
                companyId
            );
        }

        if (state.Companies.TryGetValue(companyId, out var route))
        {
            ValidatePlacementForService(state, route.PlacementId, companyId);
            // Reads may go to a placement in any route state; only writes require Active.
            if (forWrite && route.State != PlacementRouteState.Active)
            {
                throw new TenantRouteBlockedException(companyId, route.PlacementId, route.State);
            }

            return new TenantPlacementResolution(
                route.PlacementId,
                route.RouteVersion,
                route.State
            );
        }

        // Without a company record, the default placement is used only when fallback is allowed.
        // Its id comes from the snapshot meta, or else from the options, and it is still validated
        // against the snapshot.
        if (!_options.AllowDefaultFallback)
        {
            throw new TenantPlacementUnavailableException(
                $"Для компании {companyId} отсутствует явная запись маршрута в NATS KV.",
                companyId
            );
        }

        var defaultPlacementId = ResolveDefaultPlacementId(state.Meta);
        ValidatePlacementForService(state, defaultPlacementId, companyId);
        return new TenantPlacementResolution(
            defaultPlacementId,
            0,
            PlacementRouteState.Active
        );
    }

    public void ReplaceSnapshot(IReadOnlyDictionary<string, byte[]> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Parsing runs outside the lock into fresh dictionaries. A malformed JSON payload makes
        // JsonSerializer throw and leaves the previous snapshot in place.
        var placements = new Dictionary<string, PlacementRecord>(StringComparer.Ordinal);
        var companies = new Dictionary<Guid, CompanyRouteRecord>();
        RoutingSnapshotMeta? meta = null;

        foreach (var (storeKey, payload) in entries)
        {
            ApplyParsedPut(storeKey, payload.AsSpan(), placements, companies, ref meta);
        }

        lock (_updateGate)
        {
            // The new state replaces everything, so keys missing from entries disappear.
            _state = new SnapshotState(placements, companies, meta);
            UpdateReadySignalLocked();
            _syncSignal.Writer.TryWrite(true);
        }
    }

    public void ApplyPut(string key, ReadOnlySpan<byte> payload)
    {
        lock (_updateGate)
        {
            // Copy-on-write: the published dictionaries are cloned, so concurrent readers of the
            // old state are unaffected.
            var current = _state;
            var placements = new Dictionary<string, PlacementRecord>(
                current.Placements,
                StringComparer.Ordinal
            );
            var companies = new Dictionary<Guid, CompanyRouteRecord>(current.Companies);
            var meta = current.Meta;
            if (
                !ApplyParsedPut(key, payload, placements, companies, ref meta) // мутирует словари и ссылку meta по ref
            )
            {
                // An unknown key, or a payload that parses to null or lacks an id, leaves the
                // state, the readiness and the signal untouched.
                return;
            }

            _state = new SnapshotState(placements, companies, meta);
            UpdateReadySignalLocked();
            _syncSignal.Writer.TryWrite(true);
        }
    }

    public void ApplyDelete(string key)
    {
        lock (_updateGate)
        {
            var current = _state;
            var placements = new Dictionary<string, PlacementRecord>(
                current.Placements,
                StringComparer.Ordinal
            );
            var companies = new Dictionary<Guid, CompanyRouteRecord>(current.Companies);
            var meta = current.Meta;
            var changed = false;

            if (key.StartsWith("placements.", StringComparison.Ordinal))
            {
                // Placements are removed by the key suffix, while ApplyParsedPut stores them under
                // the payload's PlacementId.
                var id = key["placements.".Length..];
                changed = placements.Remove(id);
            }
            else if (
                key.StartsWith("companies.", StringComparison.Ordinal)
            )
            {
                var rawGuid = key["companies.".Length..];
                // Only the hyphenated "D" Guid form is accepted; any other suffix counts as no
                // change.
                if (Guid.TryParseExact(rawGuid, "D", out var companyId))
                {
                    changed = companies.Remove(companyId);
                }
            }
            else if (
                string.Equals(
                    key,
                    "meta.snapshot",
                    StringComparison.Ordinal
                )
            )
            {
                // This counts as a change only if meta existed. Clearing it makes the snapshot
                // unready, because readiness needs meta.
                changed = meta is not null;
                meta = null;
            }

            if (!changed)
            {
                return;
            }

            _state = new SnapshotState(placements, companies, meta);
            UpdateReadySignalLocked();
            _syncSignal.Writer.TryWrite(true);
        }
    }

    public Task WaitForReadyAsync(CancellationToken ct = default)
    {
        // Returns at once when ready. Otherwise it waits on the current ready task, which the next
        // update that makes the snapshot ready completes, or until ct is cancelled.
        var signal = _readySignal;
        return !IsSnapshotReady && !signal.Task.IsCompleted
            ? signal.Task.WaitAsync(ct)
            : Task.CompletedTask;
    }

    private bool IsStateReady(SnapshotState state)
    {
        // Disabled mode is always ready, so WaitForReadyAsync never blocks.
        if (!_options.Enabled)
        {
            return true;
        }

        if (state.Meta is null)
        {
            return false;
        }

        var defaultPlacementId = ResolveDefaultPlacementId(state.Meta);
        // Ready means meta is present and the default placement it names, or the configured one,
        // has a record. For example, meta naming "p1" with no placements.p1 entry is not ready.
        return state.Placements.ContainsKey(defaultPlacementId);
    }

    private string ResolveDefaultPlacementId(RoutingSnapshotMeta? meta)
    {
        return string.IsNullOrWhiteSpace(meta?.DefaultPlacementId)
            ? _options.DefaultPlacementId
            : meta.DefaultPlacementId;
    }

    private void UpdateReadySignalLocked()
    {
        // Only called under _updateGate, so the check and the task swap cannot interleave with
        // another writer.
        if (IsStateReady(_state))
        {
            // TrySetResult succeeds only on the first transition to ready, so the log line appears
            // once per ready period.
            if (_readySignal.TrySetResult())
            {
                _logger.LogInformation(
                    "Снимок маршрутизации multi-DB готов (размещений: {PlacementsCount}, компаний: {CompaniesCount})",
                    _state.Placements.Count,
                    _state.Companies.Count
                );
            }
            return;
        }

        if (_readySignal.Task.IsCompleted)
        {
            // Only a completed task is replaced; an uncompleted one is kept so existing waiters
            // stay attached to it.
            _readySignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    private static bool ApplyParsedPut(
        string key,
        ReadOnlySpan<byte> payload,
        Dictionary<string, PlacementRecord> placements,
        Dictionary<Guid, CompanyRouteRecord> companies,
        ref RoutingSnapshotMeta? meta
    )
    {
        // The key prefix picks the record type, and the payload is deserialized with the shared
        // routing JSON options.
        if (key.StartsWith("placements.", StringComparison.Ordinal))
        {
            var record = JsonSerializer.Deserialize<PlacementRecord>(
                payload,
                TenantRoutingKvConstants.JsonOptions
            );
            if (record is null || string.IsNullOrWhiteSpace(record.PlacementId))
            {
                return false;
            }

            // A later entry with the same id overwrites an earlier one.
            placements[record.PlacementId] = record;
            return true;
        }

        if (key.StartsWith("companies.", StringComparison.Ordinal))
        {
            var record = JsonSerializer.Deserialize<CompanyRouteRecord>(
                payload,
                TenantRoutingKvConstants.JsonOptions
            );
            if (record is null || record.CompanyId == Guid.Empty)
            {
                return false;
            }

            companies[record.CompanyId] = record;
            return true;
        }

        if (
            string.Equals(key, "meta.snapshot", StringComparison.Ordinal)
        )
        {
            var record = JsonSerializer.Deserialize<RoutingSnapshotMeta>(
                payload,
                TenantRoutingKvConstants.JsonOptions
            );
            if (record is not null)
            {
                meta = record;
                return true;
            }
        }

        // Unknown keys and a meta payload of JSON null report no change.
        return false;
    }

    private void ValidatePlacementForService(
        SnapshotState state,
        string placementId,
        Guid companyId
    )
    {
        if (!state.Placements.TryGetValue(placementId, out var placement))
        {
            throw new TenantPlacementUnavailableException(
                $"Размещение '{placementId}' для компании {companyId} отсутствует в снимке маршрутизации.",
                companyId,
                placementId
            );
        }

        // An empty Services list or a blank ServiceName skips this check. Otherwise the service
        // name must appear in the list, compared case-insensitively.
        if (
            !string.IsNullOrWhiteSpace(_options.ServiceName)
            && placement.Services.Count > 0
            && !placement.Services.Contains(
                _options.ServiceName,
                StringComparer.OrdinalIgnoreCase
            )
        )
        {
            throw new TenantPlacementUnavailableException(
                $"Сервис '{_options.ServiceName}' не привязан к размещению '{placementId}' для компании {companyId}.",
                companyId,
                placementId
            );
        }
    }

    private sealed record SnapshotState(
        Dictionary<string, PlacementRecord> Placements,
        Dictionary<Guid, CompanyRouteRecord> Companies,
        RoutingSnapshotMeta? Meta
    )
    {
        /// <summary>
        /// Empty has a null Meta, so with multi-DB enabled the store starts unready.
        /// </summary>
        public static readonly SnapshotState Empty =
            new(
                new Dictionary<string, PlacementRecord>(StringComparer.Ordinal),
                new Dictionary<Guid, CompanyRouteRecord>(),
                null
            );
    }
}
