/*
 * Holds the current company id and placement override in AsyncLocal slots, so they follow the
 * async call flow independent of DI scopes. Each Begin call sets a slot and returns a handle that
 * restores the earlier value.
 */
namespace Elladex.MultiDb.Pools;

/// <summary>
/// Хранит контекст текущей бизнес-companyId и принудительного размещения через <see cref="AsyncLocal{T}"/>,
/// чтобы он был доступен независимо от DI-скоупов.
/// </summary>
internal sealed class AsyncLocalMultiDbTenantAccessor : IMultiDbTenantAccessor
{
    private readonly AsyncLocal<Guid?> _company = new();
    private readonly AsyncLocal<string?> _placement = new();

    public Guid? CurrentCompanyId => _company.Value;
    public string? CurrentPlacementOverride => _placement.Value;

    public IDisposable BeginCompanyScope(Guid companyId)
    {
        var previous = _company.Value;
        _company.Value = companyId;
        return new ScopeReset<Guid?>(_company, previous);
    }

    public IDisposable BeginPlacementScope(string placementId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(placementId);
        var previous = _placement.Value;
        _placement.Value = placementId;
        return new ScopeReset<string?>(_placement, previous);
    }

    private sealed class ScopeReset<T>(AsyncLocal<T> slot, T previous) : IDisposable
    {
        /// <summary>
        /// Writes back the value captured at Begin time, so nested scopes must be disposed
        /// innermost first.
        /// </summary>
        public void Dispose() => slot.Value = previous;
    }
}
