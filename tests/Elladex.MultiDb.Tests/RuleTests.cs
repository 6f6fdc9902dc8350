/*
 * Exercises the multi-database rules against live PostgreSQL and NATS through TestHost: route
 * resolution and write fencing over a routing snapshot, versioned connection upserts and pool
 * sizing in the data-source registry, migration failure and cross-host locking, the placement
 * config client and its sync, and versioned secret protectors. Each case builds its own host with
 * Create and seeds state either straight into the snapshot with WithSnapshot or into the bucket
 * with PutAsync. Nested await using blocks give successive cases in one test fresh hosts.
 */
using Elladex.Messaging.TenantOps;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.MultiDb.Config;
using Elladex.MultiDb.Contracts;
using Elladex.MultiDb.Exceptions;
using Elladex.MultiDb.Fencing;
using Elladex.MultiDb.Migrations;
using Elladex.MultiDb.Pools;
using Elladex.MultiDb.Routing;
using Elladex.MultiDb.Security;
using Elladex.Nats;
using Elladex.SecretProtection;
using Medallion.Threading;
using Medallion.Threading.Postgres;
using Microsoft.Extensions.DependencyInjection;
using NATS.Client.Core;
using Npgsql;
using static Elladex.MultiDb.Tests.TestHost;

namespace Elladex.MultiDb.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public sealed class RuleTests
{
    [Fact]
    public async Task Resolve_refuses_blocked_writes_missing_routes_empty_ids_and_foreign_placements()
    {
        // RoutingEntries routes company A to p2 in the given state, and p2 lists this service, so
        // only the route state varies here.
        await using (var host = Create().WithSnapshot(RoutingEntries(PlacementRouteState.Draining)))
        {
            var resolver = host.Get<ITenantPlacementResolver>();
            Assert.Equal(PlacementRouteState.Draining, resolver.Resolve(CompanyA).State);
            // Passing forWrite makes the state matter: a Draining route is refused for writes
            // though the read above resolved, and the exception carries p2 and the state.
            var blocked = Assert.Throws<TenantRouteBlockedException>(() => resolver.Resolve(CompanyA, forWrite: true));
            Assert.Equal(("p2", PlacementRouteState.Draining), (blocked.PlacementId, blocked.State));
            // An empty Guid is refused even though a default placement exists.
            Assert.Throws<TenantPlacementUnavailableException>(() => resolver.Resolve(Guid.Empty));
        }

        // Company B has no route entry, and with default fallback off the resolver has nowhere to
        // send it.
        await using (var host = Create(o => o.AllowDefaultFallback = false).WithSnapshot(RoutingEntries()))
            Assert.Throws<TenantPlacementUnavailableException>(() => host.Get<ITenantPlacementResolver>().Resolve(CompanyB));

        // A second record under another key also claims PlacementId p2 but lists only crm; with it
        // in the snapshot, resolving company A fails with an error naming p2.
        await using (var host = Create().WithSnapshot(
            [.. RoutingEntries(), ("placements.p2-crm", new PlacementRecord { PlacementId = "p2", Services = ["crm"] })]))
        {
            var error = Assert.Throws<TenantPlacementUnavailableException>(() => host.Get<ITenantPlacementResolver>().Resolve(CompanyA));
            Assert.Equal("p2", error.PlacementId);
        }
    }

    [Fact]
    public async Task Registry_accepts_only_newer_versions_and_rebuilds_pools_only_for_new_strings()
    {
        await using var host = Create();
        var registry = host.Get<ITenantDataSourceRegistry>();
        var options = new PlacementConnectionOptions { ConnectionString = SecondConnectionString };
        // Version 2 sets p2's connection, and readiness is set to Ready so the later step can show
        // that a changed string resets it.
        registry.UpsertPlacementConnection("p2", 2, options);
        registry.SetReadiness("p2", PlacementSchemaReadiness.Ready);
        var pool = registry.GetDataSource("p2");

        // Versions at or below the stored one (1 and 2 against 2) are rejected.
        Assert.False(registry.TryUpsertPlacementConnection("p2", 1, options, out _));
        Assert.False(registry.TryUpsertPlacementConnection("p2", 2, options, out _));

        // Version 3 is accepted and recorded, but with an identical string changed is false and
        // the same pool instance stays in place.
        Assert.True(registry.TryUpsertPlacementConnection("p2", 3, new() { ConnectionString = SecondConnectionString }, out var changed));
        Assert.False(changed);
        Assert.Same(pool, registry.GetDataSource("p2"));
        Assert.True(registry.TryGetConnectionVersion("p2", out var version) && version == 3);

        // Version 4 with a different string reports changed, drops readiness to Pending and yields
        // a new data source for migration.
        Assert.True(registry.TryUpsertPlacementConnection("p2", 4, new() { ConnectionString = DefaultConnectionString }, out changed));
        Assert.True(changed);
        Assert.Equal(PlacementSchemaReadiness.Pending, registry.GetReadiness("p2"));
        Assert.NotSame(pool, registry.GetDataSourceForMigration("p2"));

        // The default placement cannot be removed; p2 can.
        Assert.False(registry.TryRemovePlacement("default"));
        Assert.True(registry.TryRemovePlacement("p2"));
    }

    [Fact]
    public async Task Pool_sizes_take_the_smaller_maximum_cap_other_placements_and_clamp_the_minimum()
    {
        // The cap of 20 applies to placements other than the default.
        await using (var host = Create(o => o.PlacementMaximumPoolSizeCap = 20))
        {
            var registry = host.Get<TenantDataSourceRegistry>();
            var options = new PlacementConnectionOptions
            {
                ConnectionString = "Host=localhost;Maximum Pool Size=100;Minimum Pool Size=5",
                MaximumPoolSize = 50,
                MinimumPoolSize = 30,
            };

            // The options' 50 and 30 override the string's 100 and 5: default keeps (50, 30),
            // while p2's maximum is capped to 20 and its minimum 30 is clamped down to that,
            // giving (20, 20).
            var own = new NpgsqlConnectionStringBuilder(registry.NormalizeConnectionString("default", options));
            var capped = new NpgsqlConnectionStringBuilder(registry.NormalizeConnectionString("p2", options));

            Assert.Equal((50, 30), (own.MaxPoolSize, own.MinPoolSize));
            Assert.Equal((20, 20), (capped.MaxPoolSize, capped.MinPoolSize));
        }

        // With warmup off, p2's minimum becomes 0, while default keeps the options' 3 over the
        // string's 5.
        await using (var host = Create(o => o.EnableMinimumPoolWarmup = false))
        {
            var options = new PlacementConnectionOptions { ConnectionString = "Host=localhost;Minimum Pool Size=5", MinimumPoolSize = 3 };
            var registry = host.Get<TenantDataSourceRegistry>();

            Assert.Equal(0, new NpgsqlConnectionStringBuilder(registry.NormalizeConnectionString("p2", options)).MinPoolSize);
            Assert.Equal(3, new NpgsqlConnectionStringBuilder(registry.NormalizeConnectionString("default", options)).MinPoolSize);
        }
    }

    [Fact]
    public async Task Failed_migration_marks_the_placement_failed_and_returns_the_error()
    {
        await using var host = Create();
        var error = new InvalidOperationException("boom");

        // The delegate throws; the runner returns the exception in the result instead of
        // rethrowing and marks default as Failed.
        var result = await host.Get<IPlacementMigrationRunner>().MigratePlacementAsync("default", (_, _, _) => throw error);

        Assert.False(result.Succeeded);
        Assert.Same(error, result.Error);
        Assert.Equal(PlacementSchemaReadiness.Failed, host.Get<ITenantDataSourceRegistry>().GetReadiness("default"));
    }

    [Fact]
    public async Task Migrations_of_one_placement_do_not_overlap_under_a_distributed_lock()
    {
        // Both hosts get their own PostgreSQL-backed lock provider on the same database, so their
        // runners can only coordinate through that database.
        Action<IServiceCollection> withLock = s =>
            s.AddSingleton<IDistributedLockProvider>(new PostgresDistributedSynchronizationProvider(DefaultConnectionString));
        await using var first = Create(services: withLock);
        await using var second = Create(services: withLock);
        int running = 0, most = 0;
        // Running is changed with Interlocked and most keeps the peak; the 300 ms delay leaves
        // time for the two runs to overlap if the lock let them.
        async Task Migrate(string id, NpgsqlDataSource _, CancellationToken __)
        {
            var now = Interlocked.Increment(ref running);
            most = Math.Max(most, now);
            await Task.Delay(300);
            Interlocked.Decrement(ref running);
        }

        var results = await Task.WhenAll(
            first.Get<IPlacementMigrationRunner>().MigratePlacementAsync("default", Migrate),
            second.Get<IPlacementMigrationRunner>().MigratePlacementAsync("default", Migrate));

        Assert.All(results, r => Assert.True(r.Succeeded));
        // A peak of 1 means the second run waited for the first, and both still succeeded.
        Assert.Equal(1, most);
    }

    [Fact]
    public async Task Config_client_answers_null_for_not_found_and_throws_for_errors_and_empty_configs()
    {
        await using var host = Create(services: s => s.AddSingleton<INssClient, NssClient>());
        var client = host.Get<IPlacementRuntimeConfigClient>();

        // The server knows only p2, whose connection string is empty: unknown p3 gives null, while
        // the empty config counts as an error.
        await using (await TenantOpsServerStub.StartAsync(host.Get<INatsConnection>(), [JobTests.P2Config("")]))
        {
            Assert.Null(await client.GetConfigAsync("p3", ServiceName));
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetConfigAsync("p2", ServiceName));
        }

        // This case answers the request itself with an error envelope of type internal; PingAsync
        // makes sure the server has the subscription before the request goes out.
        var connection = host.Get<INatsConnection>();
        await using var failing = await connection.SubscribeCoreAsync<byte[]>(TenantOpsNatsSubjects.PlacementConfigs.Subject);
        await connection.PingAsync();
        var reply = Task.Run(async () =>
        {
            var msg = await failing.Msgs.ReadAsync();
            await msg.ReplyAsync("""{"error":{"type":"internal","message":"down"}}"""u8.ToArray());
        });

        // The error type from the reply reaches the exception message; awaiting reply afterwards
        // surfaces any failure in the responder.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetConfigAsync("p2", ServiceName));
        Assert.Contains("internal", error.Message);
        await reply;
    }

    [Fact]
    public async Task Config_sync_skips_unknown_placements_and_drops_removed_ones()
    {
        await using var host = Create(services: s => s.AddSingleton<INssClient, NssClient>());
        await using var tenantOps = await TenantOpsServerStub.StartAsync(host.Get<INatsConnection>(), [JobTests.P2Config(SecondConnectionString)]);
        var registry = host.Get<ITenantDataSourceRegistry>();
        // p3 is in the bucket but not known to the server, so sync must skip it and still load p2.
        await host.PutAsync([.. RoutingEntries(), ("placements.p3", new PlacementRecord { PlacementId = "p3", ConnectionVersion = 1 })]);
        // Hosted services run only after the host starts, which happens once the bucket is seeded.
        await host.Host.StartAsync();

        await EventuallyAsync(() => registry.GetReadiness("p2") == PlacementSchemaReadiness.Ready);
        // Deleting p2's record must drop its connection and its secret protector, leaving only
        // default; EventuallyAsync waits because this happens in the background.
        await host.DeleteAsync("placements.p2");

        await EventuallyAsync(() => !registry.TryGetConnectionVersion("p2", out _));
        Assert.Throws<TenantPlacementUnavailableException>(() => host.Get<IPlacementSecretProtectorResolver>().Resolve("p2"));
        Assert.Equal(["default"], registry.GetRegisteredPlacementIds());
    }

    [Fact]
    public void FromResponse_fills_defaults()
    {
        var config = PlacementRuntimeConfig.FromResponse(new GetPlacementRuntimeConfigResponse
        {
            PlacementId = "p2",
            ConnectionString = "Host=localhost",
            MinimumPoolSize = -2,
            SecretProtection = new PlacementSecretProtectionResponse { Key = "a2V5" },
            ObjectStorage = new PlacementObjectStorageResponse { AccessKey = "a" },
        });

        // Missing ConnectionVersion becomes 1, a missing maximum becomes 30, the negative minimum
        // becomes 0, a key without an id gets KeyId k1, and object storage with only an access key
        // is dropped to null.
        Assert.Equal((1L, 30, 0), (config.ConnectionVersion, config.MaximumPoolSize, config.MinimumPoolSize));
        Assert.Equal("k1", config.SecretProtection?.KeyId);
        Assert.Null(config.ObjectStorage);
    }

    [Fact]
    public async Task Secret_resolver_ignores_older_versions_and_drops_the_protector_for_a_newer_one_without_key()
    {
        await using var host = Create();
        var resolver = host.Get<IPlacementSecretProtectorResolver>();
        resolver.Upsert("p2", 2, new SecretProtectionOptions { Key = Convert.ToBase64String(new byte[32]) });
        var protector = resolver.Resolve("p2");

        // Version 1 is older than the stored 2, so it is ignored and the same protector instance
        // is returned.
        resolver.Upsert("p2", 1, new SecretProtectionOptions { Key = Convert.ToBase64String(new byte[32]), KeyId = "old" });
        Assert.Same(protector, resolver.Resolve("p2"));

        // Version 3 is newer but has no key, so the protector is removed and resolving fails.
        resolver.Upsert("p2", 3, new SecretProtectionOptions());
        Assert.Throws<TenantPlacementUnavailableException>(() => resolver.Resolve("p2"));
    }

    [Fact]
    public async Task Fencing_refuses_a_stale_version_and_a_blocked_route()
    {
        // Company A's route has RouteVersion 3, so a write checked at version 2 is refused as
        // stale.
        await using (var host = Create().WithSnapshot(RoutingEntries()))
            Assert.Throws<TenantPlacementUnavailableException>(() => host.Get<IPlacementRouteFencing>().AssertWriteAllowed(CompanyA, 2));

        // With the matching version 3 but a Migrating route, the write is refused as blocked.
        await using (var host = Create().WithSnapshot(RoutingEntries(PlacementRouteState.Migrating)))
            Assert.Throws<TenantRouteBlockedException>(() => host.Get<IPlacementRouteFencing>().AssertWriteAllowed(CompanyA, 3));
    }
}
