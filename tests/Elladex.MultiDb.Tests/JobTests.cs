/*
 * Exercises the library end to end against real databases and NATS through the TestHost helpers:
 * each test builds a host, optionally adds a second placement "p2" on a second database, seeds
 * routing either through the bucket or as a snapshot, and asserts on the services it resolves. The
 * tests cover registration, bucket-driven routing, ambient company and placement scopes, pool
 * readiness, migration runs, config sync from a tenant-ops stub, secret protection, write fencing
 * and the outbox and queue bridges. Recorder is registered both as the migration handler and as
 * the config listener, so one instance records both kinds of call.
 */
using Elladex.Messaging.Outbox.Persistence;
using Elladex.Messaging.TenantOps;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.MultiDb.Config;
using Elladex.MultiDb.Exceptions;
using Elladex.MultiDb.Fencing;
using Elladex.MultiDb.Migrations;
using Elladex.MultiDb.Pools;
using Elladex.MultiDb.Routing;
using Elladex.MultiDb.Security;
using Elladex.Nats;
using Elladex.Queue.Abstractions;
using Elladex.Queue.Postgres;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NATS.Client.Core;
using Npgsql;
using static Elladex.MultiDb.Tests.TestHost;

namespace Elladex.MultiDb.Tests;

/// <summary>One short test for each job of the library.</summary>
public sealed class JobTests
{
    /// <summary>
    /// Used as the options callback for Create, so p2 exists from the start with the second
    /// database's connection string.
    /// </summary>
    private static void SecondPlacement(MultiDbOptions options) =>
        options.Placements["p2"] = new PlacementConnectionOptions { ConnectionString = SecondConnectionString };

    /// <summary>
    /// Service must equal ServiceName, because the tenant-ops stub looks replies up by the pair
    /// (PlacementId, Service); the key is 32 bytes, the length AesGcmSecretProtector requires.
    /// </summary>
    internal static GetPlacementRuntimeConfigResponse P2Config(string connectionString) => new()
    {
        PlacementId = "p2",
        Service = ServiceName,
        ConnectionVersion = 1,
        ConnectionString = connectionString,
        SecretProtection = new PlacementSecretProtectionResponse { Key = Convert.ToBase64String(new byte[32]) },
        ObjectStorage = new PlacementObjectStorageResponse { Bucket = "files-p2", AccessKey = "a", SecretKey = "s" },
    };

    [Fact]
    public async Task Registration_gives_default_placement_and_every_service()
    {
        // The host is built but not started, so only registrations are checked here.
        await using var host = Create();

        // Without extra placements in options, "default" is the only registered placement.
        Assert.Equal(["default"], host.Get<ITenantDataSourceRegistry>().GetRegisteredPlacementIds());
        // This configuration registers exactly two hosted services.
        Assert.Equal(2, host.Host.Services.GetServices<IHostedService>().Count());
        foreach (var type in new[]
        {
            typeof(ITenantPlacementResolver), typeof(IPlacementRouteFencing), typeof(IPlacementSecretProtectorResolver),
            typeof(IPlacementMigrationRunner), typeof(IPlacementRuntimeConfigClient), typeof(IMultiDbTenantAccessor),
            typeof(IOutboxDataSourceProvider), typeof(IOutboxPlacementAccessor), typeof(IQueuePlacementContext),
            typeof(IQueueDataSourceProvider),
        })
        {
            // GetRequiredService already throws when a type is missing, so the test fails there
            // before NotNull is reached.
            Assert.NotNull(host.Host.Services.GetRequiredService(type));
        }
    }

    [Fact]
    public async Task Routing_follows_the_bucket()
    {
        await using var host = Create();
        // Entries are written before the host starts, so the resolver's first load already sees
        // them; per the asserts CompanyA goes to p2 and CompanyB to default.
        await host.PutAsync(RoutingEntries());
        await host.Host.StartAsync();
        var resolver = host.Get<ITenantPlacementResolver>();

        await resolver.WaitForReadyAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("p2", resolver.Resolve(CompanyA).PlacementId);
        Assert.Equal("default", resolver.Resolve(CompanyB).PlacementId);

        // The resolver follows the bucket asynchronously, so EventuallyAsync polls until both the
        // move of CompanyB and the deletion of CompanyA's key are seen; a company without a key
        // then resolves to default.
        await host.PutAsync(($"companies.{CompanyB}", new Contracts.CompanyRouteRecord { CompanyId = CompanyB, PlacementId = "p2", RouteVersion = 1 }));
        await host.DeleteAsync($"companies.{CompanyA}");
        await EventuallyAsync(() => resolver.Resolve(CompanyB).PlacementId == "p2" && resolver.Resolve(CompanyA).PlacementId == "default");
    }

    [Fact]
    public async Task Scopes_change_and_restore_the_current_placement()
    {
        // The host is never started here, so routing comes from WithSnapshot alone.
        await using var host = Create().WithSnapshot(RoutingEntries());
        var accessor = host.Get<IMultiDbTenantAccessor>();
        var outbox = host.Get<IOutboxPlacementAccessor>();
        var queue = host.Get<IQueuePlacementContext>();
        var resolver = host.Get<ITenantPlacementResolver>();

        using (accessor.BeginCompanyScope(CompanyA))
        {
            // A company scope sets the same current placement for the outbox, the queue and the
            // resolver.
            Assert.Equal(("p2", "p2", "p2"), (outbox.CurrentPlacementId, queue.CurrentPlacementId, resolver.ResolvePlacementId(CompanyA)));
            using (queue.BeginPlacementScope("default"))
            {
                // A nested placement scope overrides company routing everywhere, even for an
                // explicit CompanyA passed to the resolver.
                Assert.Equal(("default", "default", "default"), (outbox.CurrentPlacementId, queue.CurrentPlacementId, resolver.ResolvePlacementId(CompanyA)));
            }

            // Disposing the inner scope restores the outer company's placement.
            Assert.Equal("p2", outbox.CurrentPlacementId);
        }

        // Once the outer scope is disposed nothing is current, so the outbox reports null rather
        // than the default placement.
        Assert.Null(outbox.CurrentPlacementId);
        Assert.Null(accessor.CurrentCompanyId);
    }

    [Fact]
    public async Task Pool_connects_to_its_own_database_once_ready()
    {
        await using var host = Create(SecondPlacement);
        var registry = host.Get<ITenantDataSourceRegistry>();

        // A newly registered placement is not Ready, so asking for its pool throws until readiness
        // is set.
        Assert.Throws<PlacementNotReadyException>(() => registry.GetDataSource("p2"));
        registry.SetReadiness("p2", PlacementSchemaReadiness.Ready);

        // Shows that p2's pool reaches the second database, not the default one.
        Assert.Equal("elladex_multidb_second", await CurrentDatabaseAsync(registry.GetDataSource("p2")));
    }

    [Fact]
    public async Task MigrateAll_runs_the_action_once_per_placement_and_makes_each_ready()
    {
        await using var host = Create(SecondPlacement);
        var seen = new List<(string, string)>();

        var results = await host.Get<IPlacementMigrationRunner>().MigrateAllAsync(async (id, dataSource, _) =>
            seen.Add((id, await CurrentDatabaseAsync(dataSource))));

        Assert.All(results, r => Assert.True(r.Succeeded));
        // Order() sorts the tuples, so the check does not depend on registry order.
        Assert.Equal([("default", "elladex_multidb"), ("p2", "elladex_multidb_second")], seen.Order());
        var registry = host.Get<ITenantDataSourceRegistry>();
        Assert.All(seen, s => Assert.Equal(PlacementSchemaReadiness.Ready, registry.GetReadiness(s.Item1)));

        // A newer connection installed while the old pool migrates stays Pending for its own run.
        await host.Get<IPlacementMigrationRunner>().MigratePlacementAsync("p2", (_, _, _) =>
        {
            // The runner read p2's connection version before taking the pool, so its Ready mark
            // carries the older version and is dropped against this version 2 entry, leaving it
            // Pending.
            registry.UpsertPlacementConnection("p2", 2, new() { ConnectionString = SecondConnectionString + ";Application Name=newer" });
            return Task.CompletedTask;
        });
        Assert.Equal(PlacementSchemaReadiness.Pending, registry.GetReadiness("p2"));
    }

    [Fact]
    public async Task Config_sync_registers_migrates_and_announces_a_placement()
    {
        // The listener registration returns the same singleton as the migration handler, so one
        // Recorder sees both migrations and applied configs.
        await using var host = Create(services: s => s
            .AddSingleton<INssClient, NssClient>()
            .AddPlacementMigrationHandler<Recorder>()
            .AddSingleton<IPlacementRuntimeConfigListener>(sp => (Recorder)sp.GetRequiredService<IPlacementMigrationHandler>()));
        // Started before the host so the config sync can fetch p2's config; the stub only knows
        // that one config.
        await using var tenantOps = await TenantOpsServerStub.StartAsync(host.Get<INatsConnection>(), [P2Config(SecondConnectionString)]);
        var recorder = (Recorder)host.Get<IPlacementMigrationHandler>();
        var registry = host.Get<ITenantDataSourceRegistry>();
        await host.PutAsync(RoutingEntries());

        await host.Host.StartAsync();

        // The asserts that follow rely on p2 already being migrated and Ready by the time the
        // listener records its config.
        await EventuallyAsync(() => recorder.Configs.Count == 1);
        Assert.Equal(PlacementSchemaReadiness.Ready, registry.GetReadiness("p2"));
        Assert.Equal(["p2"], recorder.Migrated);
        Assert.Equal("files-p2", recorder.Configs.Single().ObjectStorage?.Bucket);
        // This protector is built from the SecretProtection key that came with the synced config.
        var protector = host.Get<IPlacementSecretProtectorResolver>().Resolve("p2");
        Assert.Equal("secret", protector.Unprotect(protector.Protect("secret")));
        Assert.Equal("elladex_multidb_second", await CurrentDatabaseAsync(registry.GetDataSource("p2")));
    }

    [Fact]
    public async Task Config_client_gets_a_config_from_tenant_ops()
    {
        await using var host = Create(services: s => s.AddSingleton<INssClient, NssClient>());
        await using var tenantOps = await TenantOpsServerStub.StartAsync(host.Get<INatsConnection>(), [P2Config(SecondConnectionString)]);

        // The request goes over NATS to the stub, which answers from P2Config.
        var config = await host.Get<IPlacementRuntimeConfigClient>().GetConfigAsync("p2", ServiceName);

        Assert.Equal(SecondConnectionString, config?.ConnectionString);
    }

    [Fact]
    public async Task Secret_protector_of_a_placement_reads_back_its_own_output()
    {
        // Here p2 and its secret protection come from static options, with a custom key id, rather
        // than from config sync.
        await using var host = Create(o => o.Placements["p2"] = new PlacementConnectionOptions
        {
            ConnectionString = SecondConnectionString,
            SecretProtection = new() { Key = Convert.ToBase64String(new byte[32]), KeyId = "k7" },
        });
        var resolver = host.Get<IPlacementSecretProtectorResolver>();

        var protectedValue = resolver.Resolve("p2").Protect("secret");

        // Resolving a second time must give a protector with the same key, or the value written by
        // the first could not be read back.
        Assert.Equal("secret", resolver.Resolve("p2").Unprotect(protectedValue));
    }

    [Fact]
    public async Task Fencing_allows_a_write_at_the_current_route_version()
    {
        await using var host = Create().WithSnapshot(RoutingEntries());

        // RoutingEntries gives CompanyA route version 3; any other expected version would throw
        // TenantPlacementUnavailableException.
        host.Get<IPlacementRouteFencing>().AssertWriteAllowed(CompanyA, 3);
    }

    [Fact]
    public async Task Outbox_bridge_gives_ready_placements_and_the_current_one()
    {
        await using var host = Create(SecondPlacement).WithSnapshot(RoutingEntries());
        var registry = host.Get<ITenantDataSourceRegistry>();
        var outbox = host.Get<IOutboxDataSourceProvider>();
        registry.SetReadiness("default", PlacementSchemaReadiness.Ready);

        // p2 is registered but not yet Ready, so GetAll leaves it out.
        Assert.Equal([("default", true)], outbox.GetAll().Select(p => (p.PlacementId, p.EnableFastPath)));
        registry.SetReadiness("p2", PlacementSchemaReadiness.Ready);
        using var scope = host.Get<IMultiDbTenantAccessor>().BeginCompanyScope(CompanyA);

        Assert.Equal(["default", "p2"], outbox.GetAll().Select(p => p.PlacementId).Order());
        var current = outbox.ResolveCurrent();
        // Inside CompanyA's scope the current outbox placement is p2, and its fast path flag is
        // false.
        Assert.Equal(("p2", false), (current.PlacementId, current.EnableFastPath));
        // The bridge hands out the registry's own pool instance, not a new one.
        Assert.Same(registry.GetDataSource("p2"), current.DataSource);
    }

    [Fact]
    public async Task Queue_bridge_follows_company_override_and_default()
    {
        await using var host = Create(SecondPlacement).WithSnapshot(RoutingEntries());
        var registry = host.Get<ITenantDataSourceRegistry>();
        registry.SetReadiness("p2", PlacementSchemaReadiness.Ready);
        var queue = host.Get<IQueuePlacementContext>();
        var accessor = host.Get<IMultiDbTenantAccessor>();

        // With no scope and no company id the queue falls back to the default placement.
        Assert.Equal("default", queue.ResolvePlacementId(null, forWrite: false));
        using (accessor.BeginCompanyScope(CompanyA))
        {
            // A null company id is filled from the ambient company scope, so CompanyA's p2 route
            // is used.
            Assert.Equal("p2", queue.ResolvePlacementId(null, forWrite: true));
            Assert.Same(registry.GetDataSource("p2"), host.Get<IQueueDataSourceProvider>().ResolveCurrent());
            // A placement scope on the accessor wins over the explicit CompanyA route.
            using (accessor.BeginPlacementScope("default"))
                Assert.Equal("default", queue.ResolvePlacementId(CompanyA, forWrite: true));
        }
    }

    /// <summary>
    /// Records migrations and applied configs in the order they arrive; the lists are read by the
    /// assertions only after EventuallyAsync or after a completed run.
    /// </summary>
    internal sealed class Recorder : IPlacementMigrationHandler, IPlacementRuntimeConfigListener
    {
        public List<string> Migrated { get; } = [];
        public List<PlacementRuntimeConfig> Configs { get; } = [];

        public Task MigrateAsync(string placementId, NpgsqlDataSource dataSource, CancellationToken ct = default)
        {
            Migrated.Add(placementId);
            return Task.CompletedTask;
        }

        public Task OnConfigAppliedAsync(PlacementRuntimeConfig config, CancellationToken ct = default)
        {
            Configs.Add(config);
            return Task.CompletedTask;
        }
    }
}
