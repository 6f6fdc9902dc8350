// Stand-in for the maker's Elladex.Queue.Abstractions package (not served here).
namespace Elladex.Queue.Abstractions;

public interface IQueuePlacementContext
{
    string DefaultPlacementId { get; }
    string? CurrentPlacementId { get; }
    IReadOnlyCollection<string> GetReadyPlacementIds();
    string ResolvePlacementId(Guid? companyId, bool forWrite);
    IDisposable BeginPlacementScope(string placementId);
}
