// Stand-in for tenant-ops (not rebuilt): publishes one command and follows its events.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using Elladex.Messaging.TenantOps;
using Elladex.Messaging.TenantOps.Events;
using Elladex.Nats;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;

namespace TenantOps;

/// <summary>Отправка команды участнику и чтение её событий до итога.</summary>
public static class CommandSender
{
    private const string Stream = "TENANT_OPS";
    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

    /// <summary>
    /// Публикует команду (поле <c>type</c> — имя типа команды; без <c>commandId</c> он создаётся)
    /// в тему команд или управления сервиса и передаёт каждое её событие в <paramref name="print"/>
    /// до итогового.
    /// </summary>
    public static async Task<CommandCompletedEvent> SendAsync(INatsConnection connection, string service,
        JsonObject command, bool control, Action<string> print, CancellationToken ct)
    {
        var type = (string)command["type"]!;
        command["commandId"] ??= Guid.NewGuid();
        var commandId = command["commandId"]!.GetValue<Guid>();
        var js = new NatsJSContext(connection);
        // Events are read from the sequence after the last one before the publish, so none is missed.
        var stream = await js.GetStreamAsync(Stream, cancellationToken: ct);
        var start = stream.Info.State.LastSeq + 1;

        var subject = control ? TenantOpsJetStreamSubjects.Control(service) : TenantOpsJetStreamSubjects.Commands(service);
        var ack = await js.PublishAsync(subject.Subject, Encoding.UTF8.GetBytes(command.ToJsonString()),
            headers: new NatsHeaders { [NssWire.TypeHeader] = type }, cancellationToken: ct);
        ack.EnsureSuccess();

        var events = await js.CreateOrderedConsumerAsync(Stream, new NatsJSOrderedConsumerOpts
        {
            FilterSubjects = [TenantOpsJetStreamSubjects.Events.Subject],
            DeliverPolicy = ConsumerConfigDeliverPolicy.ByStartSequence,
            OptStartSeq = start
        }, ct);
        await foreach (var msg in events.ConsumeAsync<byte[]>(cancellationToken: ct))
        {
            // nats-server 2.9 does not apply the consumer's subject filter, so other subjects are skipped here.
            var @event = JsonNode.Parse(msg.Data)!;
            if (msg.Subject != TenantOpsJetStreamSubjects.Events.Subject || @event["commandId"]?.GetValue<Guid>() != commandId)
                continue;
            var eventType = msg.Headers?[NssWire.TypeHeader].ToString();
            print($"{eventType} {@event.ToJsonString(Readable)}");
            if (eventType == nameof(CommandCompletedEvent))
                return @event.Deserialize<CommandCompletedEvent>(NssWire.Json)!;
        }

        throw new OperationCanceledException(ct);
    }
}
