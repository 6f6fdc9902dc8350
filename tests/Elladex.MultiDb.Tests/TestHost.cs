/*
 * Builds a generic host per test with the multi-database services, the outbox and queue bridges, a
 * NATS connection and a unique KV bucket name. It gives tests helpers that seed routing data
 * either directly into the in-memory RoutingSnapshotStore or through the bucket, using the same
 * JSON options on both paths. Connection strings and the NATS URL come from environment variables
 * with local fallbacks. The bucket is created lazily on the first put or delete, and on dispose it
 * is deleted only if it was created, after the host has stopped.
 */
using System.Text.Json;
using Elladex.MultiDb.Contracts;
using Elladex.MultiDb.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NATS.Client.Core;
using NATS.Client.KeyValueStore;
using NATS.Net;
using Npgsql;

// Every tenant-ops stand-in answers on one NATS subject, so tests that start one must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elladex.MultiDb.Tests;

/// <summary>
/// A host built the way a service builds it, on its own routing bucket.
/// </summary>
internal sealed class TestHost : IAsyncDisposable
{
    public const string ServiceName = "billing";

    public static string DefaultConnectionString =>
        Environment.GetEnvironmentVariable("ELLADEX_TEST_PG")
        ?? "Host=localhost;Username=postgres;Password=postgres;Database=elladex_multidb";

    /// <summary>
    /// Same server and credentials as the default string with only the database swapped, so tests
    /// can tell placements apart by current_database().
    /// </summary>
    public static string SecondConnectionString =>
        new NpgsqlConnectionStringBuilder(DefaultConnectionString)
        {
            Database = Environment.GetEnvironmentVariable("ELLADEX_TEST_PG_SECOND_DB") ?? "elladex_multidb_second"
        }.ConnectionString;

    public static string NatsUrl =>
        Environment.GetEnvironmentVariable("ELLADEX_TEST_NATS_URL") ?? "nats://127.0.0.1:4222";

    public static readonly Guid CompanyA = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001");
    public static readonly Guid CompanyB = Guid.Parse("bbbbbbbb-0000-0000-0000-000000000002");

    private readonly string _bucket;
    /// <summary>
    /// Null until a put or delete needs the bucket; DisposeAsync relies on that to skip deleting a
    /// bucket that was never created.
    /// </summary>
    private INatsKVStore? _store;

    private TestHost(IHost host, string bucket)
    {
        Host = host;
        _bucket = bucket;
    }

    public IHost Host { get; }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public static TestHost Create(Action<MultiDbOptions>? configure = null, Action<IServiceCollection>? services = null)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        // A fresh bucket per host keeps each test's routing data separate.
        var bucket = "routing_" + Guid.NewGuid().ToString("N");
        // Sets the retired-pool grace period to zero and the reconnect and retry delays to 0.2 s,
        // so polling tests do not wait on them.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MultiDb:Enabled"] = "true",
            ["MultiDb:ServiceName"] = ServiceName,
            ["MultiDb:BucketName"] = bucket,
            ["MultiDb:RetiredPoolGracePeriod"] = "00:00:00",
            ["MultiDb:WatchReconnectDelay"] = "00:00:00.2",
            ["MultiDb:ConfigSyncRetryDelay"] = "00:00:00.2",
        });
        builder.Services.AddLogging();
        builder.Services.AddSingleton<INatsConnection>(_ => new NatsConnection(new NatsOpts { Url = NatsUrl }));
        builder.Services.AddElladexMultiDb(builder.Configuration, DefaultConnectionString, configure);
        builder.Services.AddElladexMultiDbOutboxBridge().AddElladexMultiDbQueueBridge();
        // The caller's callback runs last, so it can add or replace registrations such as the lock
        // provider or NssClient.
        services?.Invoke(builder.Services);
        return new TestHost(builder.Build(), bucket);
    }

    /// <summary>Meta, the default placement, p2 for this service, and company A routed to p2.</summary>
    public static (string Key, object Value)[] RoutingEntries(PlacementRouteState state = PlacementRouteState.Active) =>
    [
        ("meta.snapshot", new RoutingSnapshotMeta { DefaultPlacementId = "default" }),
        ("placements.default", new PlacementRecord { PlacementId = "default", ConnectionVersion = 1 }),
        ("placements.p2", new PlacementRecord { PlacementId = "p2", Services = [ServiceName], ConnectionVersion = 1 }),
        ($"companies.{CompanyA}", new CompanyRouteRecord { CompanyId = CompanyA, PlacementId = "p2", RouteVersion = 3, State = state }),
    ];

    /// <summary>Loads entries straight into the routing snapshot, as the bucket watch does.</summary>
    public TestHost WithSnapshot(params (string Key, object Value)[] entries)
    {
        // This fills RoutingSnapshotStore directly through ReplaceSnapshot, without going through
        // the bucket or starting the host.
        Get<RoutingSnapshotStore>().ReplaceSnapshot(entries.ToDictionary(e => e.Key, e => Json(e.Value)));
        return this;
    }

    public async Task PutAsync(params (string Key, object Value)[] entries)
    {
        var store = await StoreAsync();
        foreach (var (key, value) in entries)
            await store.PutAsync(key, Json(value));
    }

    public async Task DeleteAsync(string key) => await (await StoreAsync()).DeleteAsync(key);

    public static async Task EventuallyAsync(Func<bool> condition)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, then checks once more so a timeout
        // fails the assertion.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    public static async Task<string> CurrentDatabaseAsync(NpgsqlDataSource dataSource)
    {
        await using var command = dataSource.CreateCommand("SELECT current_database()");
        return (string)(await command.ExecuteScalarAsync())!;
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping first shuts down hosted services before their bucket is deleted.
        await Host.StopAsync();
        if (_store is not null)
            await Get<INatsConnection>().CreateKeyValueStoreContext().DeleteStoreAsync(_bucket);
        await ((IAsyncDisposable)Host).DisposeAsync();
    }

    private async Task<INatsKVStore> StoreAsync() =>
        _store ??= await Get<INatsConnection>().CreateKeyValueStoreContext().CreateStoreAsync(_bucket);

    /// <summary>
    /// The runtime type is serialized, since entries are typed as object and would otherwise lose
    /// their properties.
    /// </summary>
    private static byte[] Json(object value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), TenantRoutingKvConstants.JsonOptions);
}
