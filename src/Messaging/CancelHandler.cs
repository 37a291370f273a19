/*
 * Handles a cancel command: it fences the job's generation in the inbox store, then asks the run
 * registry to stop that generation within the configured DrainTimeout, and publishes success or
 * failure for the command.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Elladex.Messaging.Services;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.Nats.Models;
using Elladex.TenantTransfer.Execution;
using Elladex.TenantTransfer.Persistence;

namespace Elladex.TenantTransfer.Messaging;

/// <summary>
/// Запрос о прекращении задачи участником. Поколение задачи отсекается до остановки
/// её исполнения.
/// </summary>
internal sealed class CancelHandler(
    TransferInboxStore store,
    TransferRunRegistry registry,
    TransferEventPublisher publisher,
    IOptions<TenantTransferOptions> options,
    ILogger<JetStreamHandlerBase<CancelCommand>> logger) : JetStreamHandlerBase<CancelCommand>(logger)
{
    protected override async Task<HandleResult> ProcessAsync(BaseMessage<CancelCommand> context,
        CancellationToken ct = default)
    {
        var command = context.Content;
        // Fencing comes before the stop, so FreezeHandler already skips this generation's
        // decisions while its running work drains.
        await store.FenceAsync(command.Job.JobId, command.Job.Generation, cancel: true, ct);
        // A false result means the run did not stop within DrainTimeout, and the command is
        // reported as failed; the fence set above is not undone.
        if (await registry.CancelJobAsync(command.Job.JobId, command.Job.Generation, options.Value.DrainTimeout))
            await publisher.CompletedAsync(command, null, ct);
        else
            await publisher.FailedAsync(command, "Исполняемая команда не остановилась за отведённое время", ct);
        // The message is acknowledged either way, so the outcome reaches the coordinator only
        // through the published event.
        return HandleResult.Ack;
    }
}
