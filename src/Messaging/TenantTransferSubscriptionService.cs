/*
 * Registers the participant's subscriptions. Two durable JetStream consumers per service read the
 * TENANT_OPS stream: one on the commands subject routes every transfer command type, and one on
 * the control subject routes only freeze, unfreeze and cancel decisions. Both use explicit acks,
 * one message in flight and delivery from the start of the stream. A plain NATS subscription
 * receives profile-change messages.
 */
using Microsoft.Extensions.Options;
using Elladex.Messaging.Services;
using Elladex.Messaging.Services.Extensions;
using Elladex.Messaging.TenantOps;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.Nats.Subscriptions;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;

namespace Elladex.TenantTransfer.Messaging;

/// <summary>
/// Подписки участника: командный поток переноса, поток решений координатора и изменения
/// профиля подключения, по которым участник забывает кешированное подключение.
/// Имена потребителей строятся из имени сервиса.
/// </summary>
internal sealed class TenantTransferSubscriptionService(
    INatsConnection connection,
    INssSubscriptionManager manager,
    IOptions<TenantTransferOptions> options) : BaseSubscriptionService(connection, manager)
{
    /// <summary>
    /// The service name is read once from options and goes into both consumer names and both
    /// subject filters, so each service gets its own pair of consumers.
    /// </summary>
    private readonly string _service = options.Value.Service;

    public override Task ProcessSubscribeAsync(CancellationToken ct = default)
    {
        // MaxAckPending and MaxMsgs of 1 make commands arrive strictly one at a time: the next one
        // is delivered only after this one is acked or its one-minute AckWait expires.
        SubscribeJs(
            "TENANT_OPS",
            new ConsumerConfig(
                $"tenant_transfer_{_service}_commands")
            {
                FilterSubject = TenantOpsJetStreamSubjects.Commands(_service).Subject,
                DeliverPolicy = ConsumerConfigDeliverPolicy.All,
                AckPolicy = ConsumerConfigAckPolicy.Explicit,
                AckWait = TimeSpan.FromMinutes(1),
                MaxAckPending = 1
            },
            new NatsJSFetchOpts { MaxMsgs = 1 })
            .AddJetStreamListener<PreflightCommand>()
            .AddJetStreamListener<PrepareCommand>()
            .AddJetStreamListener<CopyCommand>()
            .AddJetStreamListener<VerifyCommand>()
            .AddJetStreamListener<PurgeCommand>()
            .AddJetStreamListener<FreezeCommand>()
            .AddJetStreamListener<UnfreezeCommand>()
            .AddJetStreamListener<CancelCommand>();
        // Решения координатора идут через отдельного потребителя потока управления.
        SubscribeJs(
            "TENANT_OPS",
            new ConsumerConfig(
                $"tenant_transfer_{_service}_control")
            {
                FilterSubject = TenantOpsJetStreamSubjects.Control(_service).Subject,
                DeliverPolicy = ConsumerConfigDeliverPolicy.All,
                AckPolicy = ConsumerConfigAckPolicy.Explicit,
                // Минутой больше, чем срок остановки исполнения.
                AckWait = options.Value.DrainTimeout + TimeSpan.FromMinutes(1),
                MaxAckPending = 1
            },
            new NatsJSFetchOpts { MaxMsgs = 1 })
            .AddJetStreamListener<FreezeCommand>()
            .AddJetStreamListener<UnfreezeCommand>()
            .AddJetStreamListener<CancelCommand>();
        SubscribeNats(TenantOpsNatsSubjects.ProfileChanged)
            .AddNatsListener<ProfileChangedMessage>();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates or updates the TENANT_OPS stream with MaxAge set from
    /// TenantOpsJetStreamSubjects.StreamMaxAge, so the server drops messages older than that.
    /// </summary>
    protected override Task RecreateEnvironmentAsync(CancellationToken ct = default) =>
        CreateOrUpdateStreamAsync(["TENANT_OPS"],
            config => config.MaxAge = TenantOpsJetStreamSubjects.StreamMaxAge);
}
