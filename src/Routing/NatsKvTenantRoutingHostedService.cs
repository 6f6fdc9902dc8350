/*
 * Keeps RoutingSnapshotStore in step with a NATS key-value bucket. Each pass of the loop opens the
 * bucket and watches all of its keys, collects entries into a full snapshot, publishes it, and
 * then applies later puts and deletes one at a time. Any error ends the pass, and the next pass
 * rebuilds everything from a fresh full load. Cancelling the stopping token ends the service.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NATS.Client.Core;
using NATS.Client.KeyValueStore;
using NATS.Net;

namespace Elladex.MultiDb.Routing;

internal sealed partial class NatsKvTenantRoutingHostedService : BackgroundService
{
    private readonly INatsConnection _natsConnection;
    private readonly RoutingSnapshotStore _snapshotStore;
    private readonly ILogger<NatsKvTenantRoutingHostedService> _logger;
    private readonly MultiDbOptions _options;

    public NatsKvTenantRoutingHostedService(
        INatsConnection natsConnection,
        RoutingSnapshotStore snapshotStore,
        IOptions<MultiDbOptions> options,
        ILogger<NatsKvTenantRoutingHostedService> logger)
    {
        _natsConnection = natsConnection;
        _snapshotStore = snapshotStore;
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>
    /// One watch of the whole bucket serves both the load and the later changes, so nothing put
    /// between them is lost. Entries up to the first one with no pending delta (or none, for an empty
    /// bucket) form the full snapshot; later ones are applied one by one. A failure starts again
    /// from a full load after WatchReconnectDelay.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With routing disabled the service exits, and the snapshot store is never filled by it.
        if (!_options.Enabled)
            return;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The store is fetched again on every pass, so a reconnect after a failure starts
                // from a clean context.
                var store = await _natsConnection
                    .CreateKeyValueStoreContext()
                    .GetStoreAsync(_options.BucketName, stoppingToken)
                    .ConfigureAwait(false);

                // Non-null means the initial snapshot is still being collected. Null means the
                // snapshot was published and entries are now incremental. A fresh dictionary on
                // each pass makes every retry rebuild the whole snapshot.
                Dictionary<string, byte[]>? initial = new(StringComparer.Ordinal);
                var watchOpts = new NatsKVWatchOpts
                {
                    OnNoData = _ =>
                    {
                        // An empty bucket delivers no entries: publish the empty snapshot now.
                        if (initial is not null)
                        {
                            _snapshotStore.ReplaceSnapshot(initial);
                            initial = null;
                        }

                        // Returning false keeps the watch enumeration open after the no-data
                        // signal, so later changes still arrive.
                        return ValueTask.FromResult(false);
                    }
                };

                await foreach (var entry in store
                    .WatchAsync<byte[]>(opts: watchOpts, cancellationToken: stoppingToken)
                    .ConfigureAwait(false))
                {
                    if (initial is null)
                    {
                        ApplyEntry(entry);
                        continue;
                    }

                    // During collection, any entry that is not a put with a value drops its key,
                    // so a key deleted before the load finishes is not published.
                    if (entry.Operation == NatsKVOperation.Put && entry.Value is not null)
                        initial[entry.Key] = entry.Value;
                    else
                        initial.Remove(entry.Key);

                    // A delta of 0 marks the last pending entry. For example, three stored keys
                    // arrive with deltas 2, 1 and 0, and the snapshot of all three is published on
                    // the third.
                    if (entry.Delta == 0)
                    {
                        _snapshotStore.ReplaceSnapshot(initial);
                        initial = null;
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    exception,
                    "Ошибка чтения маршрутизации из NATS KV bucket {BucketName}; повтор через {Delay}",
                    _options.BucketName,
                    _options.WatchReconnectDelay);
            }

            try
            {
                // Cancellation during this wait also ends the service, without another attempt.
                await Task.Delay(_options.WatchReconnectDelay, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Maps one live entry onto the store. A put with a value becomes ApplyPut, and a delete or
    /// purge becomes ApplyDelete. Any other operation, or a put with a null value, changes nothing.
    /// </summary>
    private void ApplyEntry(NatsKVEntry<byte[]> entry)
    {
        if (entry.Operation == NatsKVOperation.Put && entry.Value is not null)
        {
            _snapshotStore.ApplyPut(entry.Key, entry.Value);
            return;
        }

        if (entry.Operation is NatsKVOperation.Del or NatsKVOperation.Purge)
            _snapshotStore.ApplyDelete(entry.Key);
    }
}
