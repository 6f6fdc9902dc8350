// Stand-in for the maker's Elladex.Nats package (not served here): the reply envelope.
namespace Elladex.Nats.Models;

public sealed class NssResponse<T>
{
    public T? Content { get; set; }
    public NssError? Error { get; set; }
}
