// Stand-in for the maker's Elladex.Nats package (not served here): the error of a reply.
namespace Elladex.Nats.Models;

public sealed class NssError
{
    public string Type { get; set; } = string.Empty;
    public string? Message { get; set; }
}
