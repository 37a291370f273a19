/*
 * Runs queued transfer commands in a hosted background loop. Each pass takes the next inbox row
 * and runs it to an end, and waits half a second only when nothing was taken or the pass failed. A
 * run rebuilds the typed command from the stored type name and JSON, and refuses it if its job
 * generation is fenced. Otherwise it fences the job at its own generation and hands the command to
 * the participant. While the participant works, a heartbeat loop touches the row and publishes
 * liveness, and a registry entry lets a cancel of the job stop it. The outcome is stored in the
 * inbox first and then published, and host shutdown reports nothing.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.TenantTransfer.Messaging;
using Elladex.TenantTransfer.Participants;
using Elladex.TenantTransfer.Persistence;

namespace Elladex.TenantTransfer.Execution;

/// <summary>
/// Исполнитель команд из журнала входящих: берёт команды по одной, исполняет через участника
/// сервиса и сообщает координатору ход, следы жизни и итог.
/// </summary>
internal sealed class TransferCommandExecutor(
    TransferInboxStore store,
    ITransferParticipant participant,
    TransferEventPublisher publisher,
    TransferRunRegistry registry,
    IOptions<TenantTransferOptions> options,
    TimeProvider timeProvider,
    ILogger<TransferCommandExecutor> logger) : BackgroundService
{
    /// <summary>
    /// Pause after an empty poll or a failed pass; after a finished run the loop goes straight on
    /// to the next row.
    /// </summary>
    private static readonly TimeSpan IdleDelay = TimeSpan.FromMilliseconds(500);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A null result means nothing is waiting, and the loop falls through to the idle
                // delay.
                var command = await store.TakeNextAsync(stoppingToken);
                if (command is not null)
                {
                    await RunAsync(command, stoppingToken);
                    // Skipping the delay here drains a backlog of rows back to back.
                    continue;
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // On shutdown the row stays running and is taken again later.
                return;
            }
            catch (Exception exception)
            {
                // Failures that escape RunAsync also end up here, including an unknown command
                // type or a failed completion report. They are only logged, and polling resumes
                // after the idle delay.
                logger.LogWarning(exception, "TenantTransfer: ошибка исполнителя команд");
            }

            // The ContinueWith turns the cancelled delay on shutdown into a completed task, so the
            // while condition ends the loop and no exception leaves ExecuteAsync.
            await Task.Delay(IdleDelay, timeProvider, stoppingToken).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    private async Task RunAsync(InboxCommand row, CancellationToken stoppingToken)
    {
        // The name is resolved in the namespace of TransferCommandBase, so "CopyCommand" becomes
        // Elladex.Messaging.TenantOps.Commands.CopyCommand. Because throwOnError is set, an
        // unknown name throws before the try below and only reaches the outer loop's warning.
        var type = typeof(TransferCommandBase).Assembly.GetType(
            typeof(TransferCommandBase).Namespace + "." + row.CommandType, throwOnError: true)!;
        // The payload is read as the resolved runtime type, so members of the subclass, such as
        // the UserIdMap of CopyCommand, survive.
        var command = (TransferCommandBase)JsonSerializer.Deserialize(row.Payload, type, TransferJson.Options)!;

        // A fenced generation is failed at once, both in the inbox and to the coordinator, and the
        // participant is never called.
        if (await store.IsFencedAsync(row.JobId, row.Generation, stoppingToken))
        {
            const string fenced = "Команда не исполнена: поколение задачи отсечено";
            await store.FailAsync(row.CommandId, fenced, stoppingToken);
            await publisher.FailedAsync(command, fenced, stoppingToken);
            return;
        }

        // This is reached only after the check above passed, so a fenced row never calls
        // FenceAsync itself.
        await store.FenceAsync(row.JobId, row.Generation, cancel: false, stoppingToken);

        // Linked to the host token, so both shutdown and a cancel from the registry reach the
        // participant through ct.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // Makes the run visible to CancelJobAsync. Using declarations end when the method ends, so
        // the run is removed, and its Ended task completed, only after the outcome has been stored
        // and published.
        using var run = registry.Register(row.JobId, row.Generation, cancellation);
        // The heartbeat token is a child of cancellation, so a job cancel stops the heartbeat too,
        // yet it can also be cancelled alone once the run is over.
        using var beating = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
        var heartbeat = HeartbeatAsync(command, beating.Token);
        // Progress reported by the participant goes straight to the publisher, tagged with this
        // command.
        var context = new TransferExecutionContext(command, store,
            (step, processed, total, ct) => publisher.ProgressAsync(command, step, processed, total, ct));
        var ct = cancellation.Token;
        object? result;
        try
        {
            // Each command type maps to one participant call. The boxed result is what later gets
            // stored and published, and a purge always yields null.
            result = command switch
            {
                PreflightCommand => await participant.PreflightAsync(context, ct),
                PrepareCommand prepare => await participant.PrepareAsync(context, prepare, ct),
                CopyCommand copy => await participant.CopyAsync(context, copy, ct),
                VerifyCommand verify => await participant.VerifyAsync(context, verify, ct),
                PurgeCommand purge => await PurgeAsync(context, purge, ct),
                _ => throw new InvalidOperationException("Неизвестная команда " + row.CommandType)
            };
        }
        // On shutdown nothing is reported: the heartbeat ends with the host's token and the row
        // stays running.
        catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
        {
            // The heartbeat is stopped and awaited first, so no heartbeat for this command follows
            // its failure.
            await StopAsync(beating, heartbeat);
            // The filter rules out host shutdown, so a requested cancellation here comes from the
            // registry. In that case the fixed text replaces the message of whatever the
            // participant threw.
            var error = cancellation.IsCancellationRequested ? "Исполнение команды отменено" : exception.Message;
            logger.LogWarning(exception, "TenantTransfer: {Command} задачи {JobId} не выполнена", row.CommandType, row.JobId);
            await store.FailAsync(row.CommandId, error, stoppingToken);
            await publisher.FailedAsync(command, error, stoppingToken);
            return;
        }

        // Only the run itself is caught above, so a failure while reporting success never marks the
        // row failed.
        await StopAsync(beating, heartbeat);
        // Completion is stored before it is published. If either call throws, the exception leaves
        // RunAsync and is only logged by ExecuteAsync.
        await store.CompleteAsync(row.CommandId, result, stoppingToken);
        await publisher.CompletedAsync(command, result, stoppingToken);
    }

    /// <summary>
    /// Wraps the void purge so that every branch of the switch yields a value.
    /// </summary>
    private async Task<object?> PurgeAsync(TransferExecutionContext context, PurgeCommand command, CancellationToken ct)
    {
        await participant.PurgeAsync(context, command, ct);
        return null;
    }

    /// <summary>
    /// Each beat waits one HeartbeatInterval first, so a run shorter than one interval sends none.
    /// If the touch fails, that beat's publish is skipped, the failure is logged, and the next beat
    /// is still tried.
    /// </summary>
    private async Task HeartbeatAsync(TransferCommandBase command, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(options.Value.HeartbeatInterval, timeProvider, ct);
                await store.TouchAsync(command.CommandId, ct);
                await publisher.HeartbeatAsync(command, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the cancellation of its own token ends the loop quietly.
                return;
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "TenantTransfer: след жизни команды {CommandId} не отправлен", command.CommandId);
            }
        }
    }

    /// <summary>
    /// Cancels the heartbeat token and waits for the loop to end, so no touch or heartbeat runs
    /// alongside the final inbox write.
    /// </summary>
    private static async Task StopAsync(CancellationTokenSource beating, Task heartbeat)
    {
        await beating.CancelAsync();
        await heartbeat;
    }
}
