// Stand-in for the maker's Elladex.Nats package (not served here): the request/reply client.
namespace Elladex.Nats;

public interface INssClient
{
    /// <summary>
    /// Sends the request as JSON and reads the JSON reply envelope. With throwOnError a reply that
    /// carries an error throws; without it the error comes back in the response.
    /// </summary>
    Task<Models.NssResponse<TResponse>> RequestReplyAsync<TRequest, TResponse>(
        string subject,
        TRequest request,
        CancellationToken ct = default,
        bool throwOnError = true,
        TimeSpan? timeout = null);
}
