// Stand-in for the maker's Elladex.Nats package (not served here): INssClient over NATS.Client.Core.
using System.Text.Json;
using Elladex.Nats.Models;
using NATS.Client.Core;

namespace Elladex.Nats;

public sealed class NssClient : INssClient
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly INatsConnection _connection;

    public NssClient(INatsConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
    }

    public async Task<NssResponse<TResponse>> RequestReplyAsync<TRequest, TResponse>(
        string subject,
        TRequest request,
        CancellationToken ct = default,
        bool throwOnError = true,
        TimeSpan? timeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);

        var reply = await _connection.RequestAsync<byte[], byte[]>(
                subject,
                JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions),
                replyOpts: new NatsSubOpts { Timeout = timeout },
                cancellationToken: ct)
            .ConfigureAwait(false);

        var response = reply.Data is { Length: > 0 } data
            ? JsonSerializer.Deserialize<NssResponse<TResponse>>(data, JsonOptions)
            : null;
        response ??= new NssResponse<TResponse>
        {
            Error = new NssError { Type = "empty_reply", Message = $"Пустой ответ на запрос '{subject}'." }
        };

        if (throwOnError && response.Error is not null)
        {
            throw new InvalidOperationException(
                $"Запрос '{subject}' завершился ошибкой ({response.Error.Type}): {response.Error.Message}");
        }

        return response;
    }
}
