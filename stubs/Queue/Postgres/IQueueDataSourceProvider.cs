// Stand-in for the maker's Elladex.Queue.Postgres package (not served here).
using Npgsql;

namespace Elladex.Queue.Postgres;

public interface IQueueDataSourceProvider
{
    NpgsqlDataSource ResolveCurrent();
}
