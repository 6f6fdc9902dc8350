/*
 * Wires multi-database tenant routing into dependency injection. It binds MultiDbOptions,
 * registers the routing, pool, fencing, secret and migration services as singletons, and adds the
 * hosted services for routing and config sync. Optional bridges expose the same placement-aware
 * services to the outbox and queue components. TryAdd registrations leave any earlier registration
 * of the same service in place, so callers can override parts by registering first.
 */
using Medallion.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Elladex.MultiDb.Config;
using Elladex.MultiDb.Fencing;
using Elladex.MultiDb.Migrations;
using Elladex.MultiDb.Pools;
using Elladex.MultiDb.Routing;
using Elladex.MultiDb.Security;
using Elladex.Messaging.Outbox.Persistence;
using Elladex.Nats;

namespace Elladex.MultiDb;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddElladexMultiDb(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<MultiDbOptions>? configure = null)
    {
        // Without a default connection string, no default placement is added.
        return services.AddElladexMultiDb(configuration, defaultConnectionString: null, configure);
    }

    public static IServiceCollection AddElladexMultiDb(
        this IServiceCollection services,
        IConfiguration configuration,
        string? defaultConnectionString,
        Action<MultiDbOptions>? configure = null)
    {
        var optionsBuilder = services
            .AddOptions<MultiDbOptions>()
            .Bind(configuration.GetSection(MultiDbOptions.SectionName));

        if (configure is not null)
            optionsBuilder.Configure(configure);

        // PostConfigure runs after binding and every Configure delegate. So the default placement
        // is added only when neither configuration nor the delegate defined one, under whatever
        // DefaultPlacementId they chose.
        if (!string.IsNullOrWhiteSpace(defaultConnectionString))
        {
            optionsBuilder.PostConfigure(opts =>
            {
                if (!opts.Placements.ContainsKey(opts.DefaultPlacementId))
                {
                    opts.Placements[opts.DefaultPlacementId] = new PlacementConnectionOptions
                    {
                        ConnectionString = defaultConnectionString,
                        EnableOutboxFastPath = true
                    };
                }
            });
        }

        services.TryAddSingleton<IMultiDbTenantAccessor, AsyncLocalMultiDbTenantAccessor>();
        services.TryAddSingleton<RoutingSnapshotStore>();
        // The interface resolves to the same RoutingSnapshotStore instance that the routing
        // watcher fills, so lookups see its updates.
        services.TryAddSingleton<ITenantPlacementResolver>(
            sp => sp.GetRequiredService<RoutingSnapshotStore>());
        services.TryAddSingleton<TenantDataSourceRegistry>();
        // Same pattern as above: the interface and the concrete type share one registry instance.
        services.TryAddSingleton<ITenantDataSourceRegistry>(
            sp => sp.GetRequiredService<TenantDataSourceRegistry>());
        services.TryAddSingleton<IPlacementRouteFencing, PlacementRouteFencing>();
        services.TryAddSingleton<IPlacementSecretProtectorResolver, PlacementSecretProtectorResolver>();
        // Chosen when first resolved. With no IDistributedLockProvider registered, migrations use
        // the no-op lock.
        services.TryAddSingleton<IPlacementMigrationLock>(sp =>
        {
            var lockProvider = sp.GetService<IDistributedLockProvider>();
            return lockProvider is null
                ? NoopPlacementMigrationLock.Instance
                : new ValkeyPlacementMigrationLock(lockProvider);
        });
        services.TryAddSingleton<IPlacementMigrationRunner, PlacementMigrationRunner>();
        // With no INssClient registered, the null config client is used instead of the NATS-backed
        // one.
        services.TryAddSingleton<IPlacementRuntimeConfigClient>(sp =>
        {
            var nss = sp.GetService<INssClient>();
            return nss is null
                ? NullPlacementRuntimeConfigClient.Instance
                : new NatsPlacementRuntimeConfigClient(
                    nss,
                    sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<MultiDbOptions>>());
        });
        // AddHostedService does not add the same hosted service twice, so calling this method
        // again does not start a second watcher.
        services.AddHostedService<NatsKvTenantRoutingHostedService>();
        services.AddHostedService<PlacementConfigSyncHostedService>();

        return services;
    }

    public static IServiceCollection AddPlacementMigrationHandler<THandler>(this IServiceCollection services)
        where THandler : class, IPlacementMigrationHandler
    {
        // Only the first registered handler type is kept, because later calls are ignored by
        // TryAdd.
        services.TryAddSingleton<IPlacementMigrationHandler, THandler>();
        return services;
    }

    public static IServiceCollection AddElladexMultiDbOutboxBridge(this IServiceCollection services)
    {
        services.TryAddSingleton<MultiDbOutboxDataSourceProvider>();
        // Both outbox interfaces resolve to the single provider instance.
        services.TryAddSingleton<IOutboxDataSourceProvider>(sp => sp.GetRequiredService<MultiDbOutboxDataSourceProvider>());
        services.TryAddSingleton<IOutboxPlacementAccessor>(sp => sp.GetRequiredService<MultiDbOutboxDataSourceProvider>());
        return services;
    }

    public static IServiceCollection AddElladexMultiDbQueueBridge(this IServiceCollection services)
    {
        services.TryAddSingleton<MultiDbQueueProvider>();
        // Replace is used instead of TryAdd, so these registrations override any queue placement
        // context or data source provider registered earlier.
        services.Replace(ServiceDescriptor.Singleton<Elladex.Queue.Abstractions.IQueuePlacementContext>(sp =>
            sp.GetRequiredService<MultiDbQueueProvider>()));
        services.Replace(ServiceDescriptor.Singleton<Elladex.Queue.Postgres.IQueueDataSourceProvider>(sp =>
            sp.GetRequiredService<MultiDbQueueProvider>()));
        return services;
    }
}
