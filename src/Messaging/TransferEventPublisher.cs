/*
 * Builds the participant's events and publishes them to the events subject on JetStream. Each
 * public method fills one event type for a given command, and Publish passes every event through
 * Fill first. Fill stamps each event with the command's job id and generation, this service's name
 * and the current UTC time.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Elladex.Messaging.Services;
using Elladex.Messaging.Services.Extensions;
using Elladex.Messaging.TenantOps;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.Messaging.TenantOps.Events;
using Elladex.Nats;

namespace Elladex.TenantTransfer.Messaging;

/// <summary>Публикация событий участника: итоги команд, ход шагов и следы жизни для координатора.</summary>
internal sealed class TransferEventPublisher(
    INssClient client,
    IOptions<TenantTransferOptions> options,
    TimeProvider timeProvider)
{
    private readonly string _service = options.Value.Service;

    /// <summary>
    /// The result is serialized by its runtime type with TransferJson.Options, so the fields of a
    /// derived result are kept; a null result stays null in the event.
    /// </summary>
    public Task CompletedAsync(TransferCommandBase command, object? result, CancellationToken ct) =>
        Publish<CommandCompletedEvent>(new()
        {
            CommandId = command.CommandId,
            Succeeded = true,
            Result = result is null
                ? null
                : JsonSerializer.SerializeToElement(result, result.GetType(), TransferJson.Options)
        }, command, ct);

    public Task FailedAsync(TransferCommandBase command, string error, CancellationToken ct) =>
        Publish<CommandCompletedEvent>(new()
        {
            CommandId = command.CommandId,
            Succeeded = false,
            Error = error
        }, command, ct);

    /// <summary>
    /// The total is passed through as given, so a null total stays null in TotalRows.
    /// </summary>
    public Task ProgressAsync(TransferCommandBase command, string step, long processed, long? total,
        CancellationToken ct) =>
        Publish<StepProgressEvent>(new()
        {
            CommandId = command.CommandId,
            Step = step,
            ProcessedRows = processed,
            TotalRows = total
        }, command, ct);

    public Task HeartbeatAsync(TransferCommandBase command, CancellationToken ct) =>
        Publish<HeartbeatEvent>(new() { CommandId = command.CommandId }, command, ct);

    /// <summary>
    /// Sets the shared fields on the event instance itself and returns that same instance. At is
    /// read from the injected TimeProvider when the event is published, not when the command was
    /// received.
    /// </summary>
    private T Fill<T>(T @event, TransferCommandBase command) where T : TransferEventBase
    {
        @event.JobId = command.Job.JobId;
        @event.Generation = command.Job.Generation;
        @event.Service = _service;
        @event.At = timeProvider.GetUtcNow();
        return @event;
    }

    /// <summary>
    /// Every event type goes to the same TenantOpsJetStreamSubjects.Events subject; the event's
    /// type and CommandId tell events apart.
    /// </summary>
    private Task Publish<T>(T @event, TransferCommandBase command, CancellationToken ct) where T : TransferEventBase =>
        client.PublishJetStreamAsync(TenantOpsJetStreamSubjects.Events, Fill(@event, command), ct);
}
