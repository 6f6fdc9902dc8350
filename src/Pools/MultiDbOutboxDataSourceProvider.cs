/*
 * Connects the outbox to the multi-DB registry. CurrentPlacementId reports which placement the
 * ambient context points at, and GetAll lists the ready outbox data sources. ResolveCurrent picks
 * the write target for the current company, and TryGet looks one up by id. The placement choice
 * comes from the tenant accessor and the placement resolver, while the data sources come from
 * TenantDataSourceRegistry.
 */
using Microsoft.Extensions.Options;
using Npgsql;
using Elladex.Messaging.Outbox.Persistence;
using Elladex.MultiDb.Exceptions;
using Elladex.MultiDb.Routing;

namespace Elladex.MultiDb.Pools;

/// <summary>
/// Обертка <see cref="IOutboxDataSourceProvider"/> для исходящего паттерна Outbox.
/// </summary>
internal sealed class MultiDbOutboxDataSourceProvider
    : IOutboxDataSourceProvider,
        IOutboxPlacementAccessor
{
    private readonly TenantDataSourceRegistry _registry;
    private readonly ITenantPlacementResolver _placementResolver;
    private readonly IMultiDbTenantAccessor _tenantAccessor;
    private readonly MultiDbOptions _options;

    public MultiDbOutboxDataSourceProvider(
        TenantDataSourceRegistry registry,
        ITenantPlacementResolver placementResolver,
        IMultiDbTenantAccessor tenantAccessor,
        IOptions<MultiDbOptions> options
    )
    {
        _registry = registry;
        _placementResolver = placementResolver;
        _tenantAccessor = tenantAccessor;
        _options = options.Value;
    }

    public string DefaultPlacementId => _options.DefaultPlacementId;

    public string? CurrentPlacementId
    {
        get
        {
            // The order is: an explicit placement override first, then the fixed default when
            // multi-DB is disabled, then the company's route.
            if (!string.IsNullOrWhiteSpace(_tenantAccessor.CurrentPlacementOverride))
                return _tenantAccessor.CurrentPlacementOverride;

            if (!_options.Enabled)
                return _options.DefaultPlacementId;

            var companyId = _tenantAccessor.CurrentCompanyId;
            // Guid.Empty is treated the same as a missing company.
            if (!companyId.HasValue || companyId.Value == Guid.Empty)
                return null; // scan-mode

            return _placementResolver.Resolve(companyId.Value).PlacementId;
        }
    }

    public IReadOnlyCollection<OutboxPlacementDataSource> GetAll()
    {
        return _registry
            .GetReadyOutboxEntries()
            .Select(x => new OutboxPlacementDataSource(x.PlacementId, x.DataSource, x.EnableFastPath))
            .ToArray();
    }

    public OutboxPlacementDataSource ResolveCurrent()
    {
        // Asks the resolver for a writable route; the RoutingSnapshotStore implementation throws
        // when the company's route is not Active.
        var placementId = _placementResolver.ResolvePlacementId(
            _tenantAccessor.CurrentCompanyId,
            forWrite: true
        );
        // A placement that resolves but has no ready outbox entry throws, and the exception
        // carries its readiness state instead of returning null.
        if (!_registry.TryGetOutboxEntry(placementId, out var dataSource, out var ownsDataSource))
        {
            throw new PlacementNotReadyException(placementId, _registry.GetReadiness(placementId).ToString());
        }

        return new OutboxPlacementDataSource(placementId, dataSource, ownsDataSource);
    }

    public bool TryGet(string placementId, out OutboxPlacementDataSource placement)
    {
        if (
            _registry.TryGetOutboxEntry(placementId, out var dataSource, out var ownsDataSource)
        )
        {
            placement = new OutboxPlacementDataSource(placementId, dataSource, ownsDataSource);
            return true;
        }

        // The out value is null on failure, so callers must check the return value first.
        placement = default!;
        return false;
    }
}
