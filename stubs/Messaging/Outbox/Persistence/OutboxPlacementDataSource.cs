// Stand-in for the maker's Elladex.Messaging.Outbox.Persistence package (not served here).
using Npgsql;

namespace Elladex.Messaging.Outbox.Persistence;

public sealed record OutboxPlacementDataSource(string PlacementId, NpgsqlDataSource DataSource, bool EnableFastPath);
