// Stand-in for the maker's Elladex.Messaging.Outbox.Persistence package (not served here).
namespace Elladex.Messaging.Outbox.Persistence;

public interface IOutboxDataSourceProvider
{
    IReadOnlyCollection<OutboxPlacementDataSource> GetAll();
    OutboxPlacementDataSource ResolveCurrent();
    bool TryGet(string placementId, out OutboxPlacementDataSource placement);
}
