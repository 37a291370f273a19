/*
 * Wires the transfer library into the host's dependency injection: options bound from
 * configuration, shared singletons for storage, publishing, copying, freezing and the write
 * barrier, and the service's participant. It also registers scoped bus handlers for each command
 * type and four hosted services that migrate, announce, subscribe and execute in that order.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Elladex.Messaging;
using Elladex.Messaging.Services;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.TenantTransfer.Database;
using Elladex.TenantTransfer.Execution;
using Elladex.TenantTransfer.Freeze;
using Elladex.TenantTransfer.Messaging;
using Elladex.TenantTransfer.Participants;
using Elladex.TenantTransfer.Persistence;
using Elladex.TenantTransfer.WriteBarrier;

namespace Elladex.TenantTransfer;

/// <summary>Регистрация участника переноса в хосте микросервиса.</summary>
public static class TenantTransferServiceCollectionExtensions
{
    /// <summary>
    /// Регистрирует библиотеку с участником сервиса; настройки — из раздела
    /// <c>TenantTransfer</c>. Шина (INatsConnection, INssClient, INssSubscriptionManager) и
    /// сбросы кешей (ITransferCacheReset) регистрируются хостом.
    /// </summary>
    public static IServiceCollection AddTenantTransfer<TParticipant>(this IServiceCollection services,
        IConfiguration configuration)
        where TParticipant : class, ITransferParticipant
    {
        services.Configure<TenantTransferOptions>(configuration.GetSection("TenantTransfer"));
        // TryAdd keeps a TimeProvider the host registered earlier. The executor's idle delay and
        // heartbeats use whichever one ends up registered.
        services.TryAddSingleton(TimeProvider.System);

        // These are singletons, so the one TransferRunRegistry the executor registers runs in is
        // the same instance any other consumer resolves, and that is what lets a run be cancelled
        // from elsewhere.
        services.AddSingleton<TransferInboxStore>();
        services.AddSingleton<TransferEventPublisher>();
        services.AddSingleton<TransferTableCopier>();
        services.AddSingleton<ITransferConnectionFactory, TransferConnectionFactory>();
        services.AddSingleton<ITransferEndpointResolver, TransferEndpointResolver>();
        services.AddSingleton<TransferRunRegistry>();
        services.AddSingleton<TenantFreeze>();
        // Forwarding to the concrete registration gives one TenantFreeze whether it is resolved by
        // class or by interface; registering the interface with its own implementation type would
        // create a second instance.
        services.AddSingleton<ITenantFreeze>(provider => provider.GetRequiredService<TenantFreeze>());
        services.AddSingleton<ITenantWriteBarrier, TenantWriteBarrier>();
        // One participant instance serves every command the executor runs.
        services.AddSingleton<ITransferParticipant, TParticipant>();

        // The five transfer commands share the generic inbox handler, while freeze, unfreeze and
        // cancel have their own; each is registered under the JetStreamHandlerBase of its message
        // type.
        services.AddScoped<JetStreamHandlerBase<PreflightCommand>, TransferInboxHandler<PreflightCommand>>();
        services.AddScoped<JetStreamHandlerBase<PrepareCommand>, TransferInboxHandler<PrepareCommand>>();
        services.AddScoped<JetStreamHandlerBase<CopyCommand>, TransferInboxHandler<CopyCommand>>();
        services.AddScoped<JetStreamHandlerBase<VerifyCommand>, TransferInboxHandler<VerifyCommand>>();
        services.AddScoped<JetStreamHandlerBase<PurgeCommand>, TransferInboxHandler<PurgeCommand>>();
        services.AddScoped<JetStreamHandlerBase<FreezeCommand>, FreezeHandler>();
        services.AddScoped<JetStreamHandlerBase<UnfreezeCommand>, UnfreezeHandler>();
        services.AddScoped<JetStreamHandlerBase<CancelCommand>, CancelHandler>();
        // Profile changes are handled as a plain NATS message, not through JetStream.
        services.AddScoped<INatsHandler<ProfileChangedMessage>, ProfileChangedHandler>();

        // The migrator starts first, so the other services find the schema in place.
        services.AddHostedService<TenantTransferMigrator>();
        // The generic host starts hosted services one after another in registration order, so the
        // executor, registered last, starts taking inbox rows only after the others have started.
        services.AddHostedService<TenantTransferInstanceService>();
        services.AddHostedService<TenantTransferSubscriptionService>();
        services.AddHostedService<TransferCommandExecutor>();
        return services;
    }
}
