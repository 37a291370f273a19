/*
 * Carries out a coordinator decision to freeze a job's companies. It skips fenced generations,
 * freezes either the listed companies or the all-companies marker, and publishes the outcome as a
 * command event.
 */
using Microsoft.Extensions.Logging;
using Elladex.Messaging.Services;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.Nats.Models;
using Elladex.TenantTransfer.Freeze;
using Elladex.TenantTransfer.Persistence;

namespace Elladex.TenantTransfer.Messaging;

/// <summary>
/// Исполнение решения координатора о блокировке данных на компаниях задачи.
/// </summary>
internal sealed class FreezeHandler(
    TenantFreeze freeze,
    TransferInboxStore store,
    TransferEventPublisher publisher,
    ILogger<JetStreamHandlerBase<FreezeCommand>> logger) : JetStreamHandlerBase<FreezeCommand>(logger)
{
    protected override async Task<HandleResult> ProcessAsync(BaseMessage<FreezeCommand> context,
        CancellationToken ct = default)
    {
        var command = context.Content;
        // Решение отсечённого поколения не исполняется.
        if (await store.IsFencedAsync(command.Job.JobId, command.Job.Generation, ct))
            return HandleResult.Ack;
        try
        {
            // When the scope covers all companies, a single TenantFreeze.AllCompanies marker
            // replaces the list; otherwise the scope's CompanyIds are passed as they are.
            var companies = command.Job.Scope.AllCompanies
                ? new[] { TenantFreeze.AllCompanies }
                : command.Job.Scope.CompanyIds;
            await freeze.FreezeAsync(companies, command.Job.JobId, command.Job.Generation,
                command.Reason, ct);
            await publisher.CompletedAsync(command, null, ct);
        }
        catch (TimeoutException error)
        {
            // Only a TimeoutException becomes a failed event; any other exception leaves this
            // method unhandled.
            await publisher.FailedAsync(command, error.Message, ct);
        }
        // Acknowledged after a timeout as well, so a failed freeze is not redelivered.
        return HandleResult.Ack;
    }
}
