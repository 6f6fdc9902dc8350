// Stand-in for the maker's Elladex.Messaging.Outbox.Persistence package (not served here).
namespace Elladex.Messaging.Outbox.Persistence;

public interface IOutboxPlacementAccessor
{
    string DefaultPlacementId { get; }
    string? CurrentPlacementId { get; }
}
