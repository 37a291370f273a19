/*
 * Receives a transfer command of any type T and records it in the inbox store. The record holds
 * the command id, job, generation, type name and the command serialized to JSON. A command the
 * store refuses is only logged, and the message is acked in both cases.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Elladex.Messaging.Services;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.Nats.Models;
using Elladex.TenantTransfer.Persistence;

namespace Elladex.TenantTransfer.Messaging;

/// <summary>
/// Приём команды переноса: запись в журнал входящих. Команда устаревшего поколения
/// отклоняется и только попадает в лог.
/// </summary>
internal sealed class TransferInboxHandler<T>(
    TransferInboxStore store,
    ILogger<JetStreamHandlerBase<T>> logger) : JetStreamHandlerBase<T>(logger)
    where T : TransferCommandBase
{
    protected override async Task<HandleResult> ProcessAsync(BaseMessage<T> context,
        CancellationToken ct = default)
    {
        var command = context.Content;
        // A false result means the store refused the command as stale; it is logged as a warning
        // and still acked, so it is not redelivered.
        var accepted = await store.AcceptAsync(command.CommandId, command.Job.JobId,
            command.Job.Generation, typeof(T).Name, JsonSerializer.Serialize(command, TransferJson.Options), ct);
        if (!accepted)
            Logger.LogWarning("TenantTransfer: {Command} задачи {JobId} поколения {Generation} отклонена как устаревшая",
                typeof(T).Name, command.Job.JobId, command.Job.Generation);
        return HandleResult.Ack;
    }
}
