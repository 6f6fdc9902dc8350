using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NATS.Client.Core;
using NATS.Client.KeyValueStore;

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
    /// A Put with a null value is skipped. Del and Purge both remove the key from the snapshot, and
    /// any other operation is ignored.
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
