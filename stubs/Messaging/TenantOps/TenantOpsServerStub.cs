// Stand-in for the tenant-ops server (not available here): answers placement config requests over
// NATS from the responses its caller hands it.
using System.Text.Json;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.Nats;
using Elladex.Nats.Models;
using NATS.Client.Core;

namespace Elladex.Messaging.TenantOps;

public sealed class TenantOpsServerStub : IAsyncDisposable
{
    public const string PlacementConfigNotFound = "placement_config_not_found";

    private readonly Dictionary<(string PlacementId, string Service), GetPlacementRuntimeConfigResponse> _responses;
    private readonly INatsSub<byte[]> _subscription;
    private readonly Task _loop;

    private TenantOpsServerStub(
        Dictionary<(string, string), GetPlacementRuntimeConfigResponse> responses,
        INatsSub<byte[]> subscription)
    {
        _responses = responses;
        _subscription = subscription;
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Subscribes on the placement config subject; the server answers once this returns.
    /// </summary>
    public static async Task<TenantOpsServerStub> StartAsync(
        INatsConnection connection,
        IEnumerable<GetPlacementRuntimeConfigResponse> responses,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(responses);

        var byKey = responses.ToDictionary(r => (r.PlacementId, r.Service));
        var subscription = await connection
            .SubscribeCoreAsync<byte[]>(TenantOpsNatsSubjects.PlacementConfigs.Subject, cancellationToken: ct)
            .ConfigureAwait(false);
        await connection.PingAsync(ct).ConfigureAwait(false);
        return new TenantOpsServerStub(byKey, subscription);
    }

    private async Task ServeAsync()
    {
        await foreach (var msg in _subscription.Msgs.ReadAllAsync().ConfigureAwait(false))
        {
            var request = msg.Data is { Length: > 0 } data
                ? JsonSerializer.Deserialize<GetPlacementRuntimeConfigRequest>(data, NssClient.JsonOptions)
                : null;
            var reply = request is not null && _responses.TryGetValue((request.PlacementId, request.Service), out var found)
                ? new NssResponse<GetPlacementRuntimeConfigResponse> { Content = found }
                : new NssResponse<GetPlacementRuntimeConfigResponse>
                {
                    Error = new NssError
                    {
                        Type = PlacementConfigNotFound,
                        Message = $"Конфигурация размещения '{request?.PlacementId}' для сервиса '{request?.Service}' не найдена."
                    }
                };
            await msg.ReplyAsync(JsonSerializer.SerializeToUtf8Bytes(reply, NssClient.JsonOptions)).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _subscription.DisposeAsync().ConfigureAwait(false);
        await _loop.ConfigureAwait(false);
    }
}
