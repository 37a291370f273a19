// Stand-in for the Elladex.Nats platform package (not to be had): the called members only, on NATS.Net.
using System.Text.Json;
using System.Text.Json.Serialization;
using Elladex.Nats.Models;
using Elladex.Nats.Subscriptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;

namespace Elladex.Nats
{
    /// <summary>Тема NATS.</summary>
    public sealed record NssSubject(string Subject);

    /// <summary>Формат сообщений на шине: имя типа в заголовке, содержимое в JSON.</summary>
    public static class NssWire
    {
        public const string TypeHeader = "Elladex-Type";
        public const string ErrorHeader = "Elladex-Error";

        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }
        };

        public static NatsHeaders Headers<T>() => new() { [TypeHeader] = typeof(T).Name };

        public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Json);

        public static T Deserialize<T>(byte[]? data) => JsonSerializer.Deserialize<T>(data ?? [], Json)!;
    }

    /// <summary>Клиент шины: публикация в JetStream и запрос-ответ.</summary>
    public interface INssClient
    {
        Task PublishJetStreamAsync<T>(NssSubject subject, T message, CancellationToken ct = default);

        Task<NssResponse<TResponse>> RequestReplyAsync<TRequest, TResponse>(string subject, TRequest request,
            CancellationToken ct = default, TimeSpan? timeout = null);
    }

    internal sealed class NssClient(INatsConnection connection) : INssClient
    {
        public async Task PublishJetStreamAsync<T>(NssSubject subject, T message, CancellationToken ct = default)
        {
            var ack = await new NatsJSContext(connection).PublishAsync(subject.Subject, NssWire.Serialize(message),
                headers: NssWire.Headers<T>(), cancellationToken: ct);
            ack.EnsureSuccess();
        }

        public async Task<NssResponse<TResponse>> RequestReplyAsync<TRequest, TResponse>(string subject,
            TRequest request, CancellationToken ct = default, TimeSpan? timeout = null)
        {
            try
            {
                var reply = await connection.RequestAsync<byte[], byte[]>(subject, NssWire.Serialize(request),
                    NssWire.Headers<TRequest>(), replyOpts: new NatsSubOpts { Timeout = timeout }, cancellationToken: ct);
                // Header values are ASCII only, so an error reply marks itself there and carries its text as the body.
                if (reply.Headers?.ContainsKey(NssWire.ErrorHeader) == true)
                    return new NssResponse<TResponse>(default, System.Text.Encoding.UTF8.GetString(reply.Data ?? []));
                return new NssResponse<TResponse>(NssWire.Deserialize<TResponse>(reply.Data), null);
            }
            catch (Exception exception) when (exception is NatsNoReplyException or NatsNoRespondersException)
            {
                return new NssResponse<TResponse>(default, $"Нет ответа на {subject}: {exception.Message}");
            }
        }
    }

    /// <summary>Регистрация шины в хосте.</summary>
    public static class NssServiceCollectionExtensions
    {
        /// <summary>Регистрирует подключение NATS, INssClient и INssSubscriptionManager.</summary>
        public static IServiceCollection AddNss(this IServiceCollection services, string url)
        {
            services.AddSingleton<INatsConnection>(_ => new NatsConnection(NatsOpts.Default with { Url = url }));
            services.AddSingleton<INssClient, NssClient>();
            services.AddSingleton<INssSubscriptionManager, NssSubscriptionManager>();
            return services;
        }
    }
}

namespace Elladex.Nats.Models
{
    /// <summary>Принятое сообщение.</summary>
    public sealed class BaseMessage<T>
    {
        public required T Content { get; init; }
    }

    /// <summary>Ответ на запрос: содержимое или текст ошибки.</summary>
    public sealed record NssResponse<T>(T? Content, string? Error);
}

namespace Elladex.Nats.Subscriptions
{
    /// <summary>Подписки сервиса и их слушатели.</summary>
    public interface INssSubscriptionManager
    {
        NssSubscription SubscribeJs(string stream, ConsumerConfig consumer, NatsJSFetchOpts fetch);

        NssSubscription SubscribeNats(string subject);

        Task StartAsync(CancellationToken ct);

        Task StopAsync();
    }

    /// <summary>Подписка: слушатели по имени типа сообщения; слушатель возвращает true для ack.</summary>
    public sealed class NssSubscription
    {
        internal string? Stream { get; init; }
        internal ConsumerConfig? Consumer { get; init; }
        internal NatsJSFetchOpts? Fetch { get; init; }
        internal string? Subject { get; init; }
        internal bool Started { get; set; }
        internal Dictionary<string, Func<IServiceProvider, byte[]?, CancellationToken, Task<bool>>> Listeners { get; } = [];

        public NssSubscription AddListener(string type, Func<IServiceProvider, byte[]?, CancellationToken, Task<bool>> listener)
        {
            Listeners[type] = listener;
            return this;
        }
    }

    internal sealed class NssSubscriptionManager(
        INatsConnection connection,
        IServiceScopeFactory scopes,
        ILogger<NssSubscriptionManager> logger) : INssSubscriptionManager
    {
        private readonly List<NssSubscription> _subscriptions = [];
        private readonly List<Task> _loops = [];
        private readonly CancellationTokenSource _stop = new();

        public NssSubscription SubscribeJs(string stream, ConsumerConfig consumer, NatsJSFetchOpts fetch) =>
            Add(new NssSubscription { Stream = stream, Consumer = consumer, Fetch = fetch });

        public NssSubscription SubscribeNats(string subject) => Add(new NssSubscription { Subject = subject });

        private NssSubscription Add(NssSubscription subscription)
        {
            lock (_subscriptions) _subscriptions.Add(subscription);
            return subscription;
        }

        public async Task StartAsync(CancellationToken ct)
        {
            NssSubscription[] pending;
            lock (_subscriptions) pending = _subscriptions.Where(s => !s.Started).ToArray();
            foreach (var subscription in pending)
            {
                subscription.Started = true;
                // Consumers and core subscriptions exist before start returns, so nothing sent later is missed.
                if (subscription.Stream is { } stream)
                {
                    var consumer = await new NatsJSContext(connection).CreateOrUpdateConsumerAsync(stream, subscription.Consumer!, ct);
                    _loops.Add(Task.Run(() => FetchLoopAsync(subscription, consumer, _stop.Token)));
                }
                else
                {
                    var sub = await connection.SubscribeCoreAsync<byte[]>(subscription.Subject!, cancellationToken: ct);
                    _loops.Add(Task.Run(() => ListenLoopAsync(subscription, sub, _stop.Token)));
                }
            }
        }

        public async Task StopAsync()
        {
            await _stop.CancelAsync();
            await Task.WhenAll(_loops);
        }

        private async Task FetchLoopAsync(NssSubscription subscription, INatsJSConsumer consumer, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await foreach (var msg in consumer.FetchAsync<byte[]>(subscription.Fetch!, cancellationToken: ct))
                    {
                        if (await DispatchAsync(subscription, msg.Headers, msg.Data, ct))
                            await msg.AckAsync(cancellationToken: ct);
                        else
                            await msg.NakAsync(delay: TimeSpan.FromSeconds(1), cancellationToken: ct);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "Ошибка чтения потребителя {Consumer}", subscription.Consumer!.Name);
                    await Task.Delay(TimeSpan.FromSeconds(1), ct).ContinueWith(_ => { });
                }
            }
        }

        private async Task ListenLoopAsync(NssSubscription subscription, INatsSub<byte[]> sub, CancellationToken ct)
        {
            await using (sub)
            {
                try
                {
                    await foreach (var msg in sub.Msgs.ReadAllAsync(ct))
                        await DispatchAsync(subscription, msg.Headers, msg.Data, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                }
            }
        }

        private async Task<bool> DispatchAsync(NssSubscription subscription, NatsHeaders? headers, byte[]? data,
            CancellationToken ct)
        {
            var type = headers?.TryGetValue(NssWire.TypeHeader, out var value) == true ? value.ToString() : "";
            if (!subscription.Listeners.TryGetValue(type, out var listener))
            {
                logger.LogWarning("Сообщение типа «{Type}» без слушателя пропущено", type);
                return true;
            }

            try
            {
                await using var scope = scopes.CreateAsyncScope();
                return await listener(scope.ServiceProvider, data, ct);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                logger.LogError(exception, "Ошибка обработки сообщения {Type}", type);
                return false;
            }
        }
    }
}
