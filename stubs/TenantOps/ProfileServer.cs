// Stand-in for tenant-ops (not rebuilt): answers endpoint requests from a profiles file.
using System.Text;
using Elladex.Messaging.TenantOps;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.Nats;
using NATS.Client.Core;

namespace TenantOps;

/// <summary>Ответы на запросы подключения к профилю; неизвестный профиль получает ответ с ошибкой.</summary>
public static class ProfileServer
{
    /// <summary>Профили из JSON-файла: имя профиля → подключение.</summary>
    public static Dictionary<string, GetTransferEndpointResponse> Load(string file) =>
        NssWire.Deserialize<Dictionary<string, GetTransferEndpointResponse>>(File.ReadAllBytes(file));

    /// <summary>Подписывается на запросы и возвращает задачу их обслуживания.</summary>
    public static async Task<Task> StartAsync(INatsConnection connection,
        IReadOnlyDictionary<string, GetTransferEndpointResponse> profiles, CancellationToken ct)
    {
        var subscription = await connection.SubscribeCoreAsync<byte[]>(TenantOpsNatsSubjects.Endpoints.Subject,
            cancellationToken: ct);
        return ServeAsync(subscription, profiles, ct);
    }

    private static async Task ServeAsync(INatsSub<byte[]> subscription,
        IReadOnlyDictionary<string, GetTransferEndpointResponse> profiles, CancellationToken ct)
    {
        await using var _ = subscription;
        try
        {
            await foreach (var msg in subscription.Msgs.ReadAllAsync(ct))
            {
                var request = NssWire.Deserialize<GetTransferEndpointRequest>(msg.Data);
                if (profiles.TryGetValue(request.Profile, out var endpoint))
                    await msg.ReplyAsync(NssWire.Serialize(endpoint), NssWire.Headers<GetTransferEndpointResponse>(),
                        cancellationToken: ct);
                else
                    await msg.ReplyAsync(Encoding.UTF8.GetBytes($"Профиль «{request.Profile}» не найден"),
                        new NatsHeaders { [NssWire.ErrorHeader] = "true" }, cancellationToken: ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }
}
