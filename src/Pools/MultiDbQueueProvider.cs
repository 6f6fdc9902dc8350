/*
 * Supplies the Postgres queue with its data source and placement context from the multi-DB
 * registry. The placement is picked from the ambient override, the enabled flag and the company id
 * via the resolver. ResolveCurrent turns that choice into an NpgsqlDataSource. BeginPlacementScope
 * forwards to the tenant accessor, so the override it sets is the one these methods read.
 */
using Microsoft.Extensions.Options;
using Npgsql;
using Elladex.Queue.Abstractions;
using Elladex.Queue.Postgres;
using Elladex.MultiDb.Routing;

namespace Elladex.MultiDb.Pools;

/// <summary>
/// Обертка <see cref="Elladex.Queue.Postgres.IQueueDataSourceProvider"/> для исходящей очереди событий.
/// </summary>
internal sealed class MultiDbQueueProvider
    : IQueuePlacementContext,
        IQueueDataSourceProvider
{
    private readonly TenantDataSourceRegistry _registry;
    private readonly ITenantPlacementResolver _placementResolver;
    private readonly IMultiDbTenantAccessor _tenantAccessor;
    private readonly MultiDbOptions _options;

    public MultiDbQueueProvider(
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
            if (!string.IsNullOrWhiteSpace(_tenantAccessor.CurrentPlacementOverride))
                return _tenantAccessor.CurrentPlacementOverride;

            if (!_options.Enabled)
                return _options.DefaultPlacementId;

            var companyId = _tenantAccessor.CurrentCompanyId;
            if (!companyId.HasValue || companyId.Value == Guid.Empty)
                return null; // scan-mode

            return _placementResolver.Resolve(companyId.Value).PlacementId;
        }
    }

    public IReadOnlyCollection<string> GetReadyPlacementIds()
    {
        if (!_options.Enabled)
        {
            // With multi-DB disabled, the registry is not consulted and only the default placement
            // is reported.
            return new[] { _options.DefaultPlacementId };
        }

        return _registry.GetReadyPlacementIds();
    }

    public string ResolvePlacementId(Guid? companyId, bool forWrite)
    {
        if (!string.IsNullOrWhiteSpace(_tenantAccessor.CurrentPlacementOverride))
            return _tenantAccessor.CurrentPlacementOverride;

        if (!_options.Enabled)
            return _options.DefaultPlacementId;

        // An explicit non-empty companyId takes priority over the ambient one. For example, a null
        // companyId with ambient company A resolves A's route, while two empty ids fall to the
        // default placement instead of the null that CurrentPlacementId returns.
        var resolvedCompanyId =
            companyId is { } explicitId && explicitId != Guid.Empty ? explicitId
            : _tenantAccessor.CurrentCompanyId is { } currentId && currentId != Guid.Empty
                ? currentId
            : Guid.Empty;
        return resolvedCompanyId == Guid.Empty
            ? _options.DefaultPlacementId
            : _placementResolver.Resolve(resolvedCompanyId, forWrite).PlacementId;
    }

    public IDisposable BeginPlacementScope(string placementId)
        => _tenantAccessor.BeginPlacementScope(placementId);

    public NpgsqlDataSource ResolveCurrent()
    {
        if (!_options.Enabled)
        {
            // Disabled mode returns the registry's default source without going through placement
            // ids.
            return _registry.GetDefaultDataSourceUnchecked();
        }

        // A null CurrentPlacementId (no company) falls back to the default placement instead of
        // failing.
        var placementId = CurrentPlacementId ?? _options.DefaultPlacementId;
        return _registry.GetDataSource(placementId);
    }
}
