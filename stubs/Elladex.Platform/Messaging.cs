// Stand-in for the Elladex.Messaging platform package (not to be had): the called members only, on NATS.Net and FluentResults.
using Elladex.Messaging;
using Elladex.Messaging.Services;
using Elladex.Nats;
using Elladex.Nats.Models;
using Elladex.Nats.Subscriptions;
using FluentResults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;

namespace Elladex.Messaging
{
    /// <summary>Обработчик сообщения обычного NATS.</summary>
    public interface INatsHandler<T>
    {
        Task HandleAsync(BaseMessage<T> context, CancellationToken ct = default);
    }
}

namespace Elladex.Messaging.Services
{
    /// <summary>Итог обработки сообщения JetStream.</summary>
    public enum HandleResult
    {
        Ack,
        Nak
    }

    /// <summary>Обработчик сообщения JetStream: исключение даёт nak.</summary>
    public abstract class JetStreamHandlerBase<T>(ILogger<JetStreamHandlerBase<T>> logger)
    {
        protected ILogger<JetStreamHandlerBase<T>> Logger { get; } = logger;

        protected abstract Task<HandleResult> ProcessAsync(BaseMessage<T> context, CancellationToken ct = default);

        public async Task<HandleResult> HandleAsync(BaseMessage<T> context, CancellationToken ct = default)
        {
            try
            {
                return await ProcessAsync(context, ct);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                Logger.LogError(exception, "Ошибка обработки {Type}", typeof(T).Name);
                return HandleResult.Nak;
            }
        }
    }

    /// <summary>Клиент запросов: ответ шины в Result.</summary>
    public abstract class BaseRequestClient(ILogger logger)
    {
        protected Result<T> HandleResponse<T>(NssResponse<T> response)
        {
            if (response.Error is null)
                return Result.Ok(response.Content!);
            logger.LogWarning("Запрос отклонён: {Error}", response.Error);
            return Result.Fail<T>(response.Error);
        }
    }

    /// <summary>Служба подписок: создаёт потоки, затем подписки, затем запускает слушателей.</summary>
    public abstract class BaseSubscriptionService(INatsConnection connection, INssSubscriptionManager manager)
        : IHostedService
    {
        public abstract Task ProcessSubscribeAsync(CancellationToken ct = default);

        protected virtual Task RecreateEnvironmentAsync(CancellationToken ct = default) => Task.CompletedTask;

        protected NssSubscription SubscribeJs(string stream, ConsumerConfig consumer, NatsJSFetchOpts fetch) =>
            manager.SubscribeJs(stream, consumer, fetch);

        protected NssSubscription SubscribeNats(NssSubject subject) => manager.SubscribeNats(subject.Subject);

        /// <summary>Поток по имени собирает темы «имя в нижнем регистре.>».</summary>
        protected async Task CreateOrUpdateStreamAsync(IEnumerable<string> streams, Action<StreamConfig> configure,
            CancellationToken ct = default)
        {
            var js = new NatsJSContext(connection);
            foreach (var stream in streams)
            {
                var config = new StreamConfig(stream, [stream.ToLowerInvariant() + ".>"]);
                configure(config);
                try
                {
                    await js.CreateOrUpdateStreamAsync(config, ct);
                }
                catch (NatsJSApiException)
                {
                    // Another instance created the same stream at the same moment ("subjects overlap"):
                    // now that it exists, the second call updates it.
                    await js.CreateOrUpdateStreamAsync(config, ct);
                }
            }
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await RecreateEnvironmentAsync(cancellationToken);
            await ProcessSubscribeAsync(cancellationToken);
            await manager.StartAsync(cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken) => manager.StopAsync();
    }
}

namespace Elladex.Messaging.Services.Extensions
{
    /// <summary>Слушатели: сообщение своего типа уходит обработчику из DI.</summary>
    public static class SubscriptionExtensions
    {
        public static NssSubscription AddJetStreamListener<T>(this NssSubscription subscription) =>
            subscription.AddListener(typeof(T).Name, async (services, data, ct) =>
            {
                var handler = services.GetRequiredService<JetStreamHandlerBase<T>>();
                var message = new BaseMessage<T> { Content = NssWire.Deserialize<T>(data) };
                return await handler.HandleAsync(message, ct) == HandleResult.Ack;
            });

        public static NssSubscription AddNatsListener<T>(this NssSubscription subscription) =>
            subscription.AddListener(typeof(T).Name, async (services, data, ct) =>
            {
                var handler = services.GetRequiredService<INatsHandler<T>>();
                await handler.HandleAsync(new BaseMessage<T> { Content = NssWire.Deserialize<T>(data) }, ct);
                return true;
            });
    }
}
