/*
 * Resolves which database a profile points to for this service by asking tenant-ops through a NATS
 * request-reply, and caches each answer per profile, with ordinal key comparison, for as long as
 * the reply's CacheSeconds allow. Failed replies, and non-current endpoints without a connection
 * string, throw and leave the cache untouched. Invalidate removes a profile's entry so the next
 * call asks tenant-ops again.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Elladex.Messaging.Services;
using Elladex.Messaging.TenantOps;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.Nats;

namespace Elladex.TenantTransfer.Database;

/// <summary>
/// Подключение к базе, полученное для профиля.
/// </summary>
public sealed record ResolvedEndpoint(bool IsCurrent, string ConnectionString, bool IsProduction);

internal sealed class TransferEndpointResolver(
    INssClient client,
    IOptions<TenantTransferOptions> options,
    TimeProvider timeProvider,
    ILogger<TransferEndpointResolver> logger) : BaseRequestClient(logger), ITransferEndpointResolver
{
    /// <summary>
    /// Each entry pairs the endpoint with the instant after which it has to be fetched again.
    /// </summary>
    private readonly ConcurrentDictionary<string, (ResolvedEndpoint Endpoint, DateTimeOffset ValidUntil)> _cache = new(StringComparer.Ordinal);

    public async Task<ResolvedEndpoint> ResolveAsync(string profile, CancellationToken ct)
    {
        // An entry is used only while its expiry is strictly later than now, so a reply with
        // CacheSeconds 0 is never reused.
        if (_cache.TryGetValue(profile, out var cached) && cached.ValidUntil > timeProvider.GetUtcNow())
        {
            return cached.Endpoint;
        }

        var response = await client.RequestReplyAsync<GetTransferEndpointRequest, GetTransferEndpointResponse>(
            TenantOpsNatsSubjects.Endpoints.Subject,
            new GetTransferEndpointRequest { Profile = profile, Service = options.Value.Service },
            ct: ct,
            timeout: options.Value.EndpointRequestTimeout);

        var result = HandleResponse(response);

        if (result.IsFailed || result.Value is null)
        {
            throw new InvalidOperationException(
                $"tenant-ops не выдал подключение к профилю «{profile}» для сервиса {options.Value.Service}: " +
                $"{string.Join("; ", result.Errors.Select(error => error.Message))}");
        }

        var dto = result.Value;

        // A current endpoint may arrive without a connection string, because the connection
        // factory then uses the service's own one.
        if (!dto.IsCurrent && string.IsNullOrWhiteSpace(dto.ConnectionString))
        {
            throw new InvalidOperationException(
                $"В профиле «{profile}» нет подключения для сервиса {options.Value.Service}");
        }

        var endpoint = new ResolvedEndpoint(dto.IsCurrent, dto.ConnectionString, dto.IsProduction);
        // Negative CacheSeconds count as 0, while 300 keeps the entry for five minutes.
        _cache[profile] = (endpoint, timeProvider.GetUtcNow().AddSeconds(Math.Max(0, dto.CacheSeconds)));

        return endpoint;
    }

    /// <summary>
    /// Сбрасывает закэшированный ответ для профиля.
    /// </summary>
    public void Invalidate(string profile) => _cache.TryRemove(profile, out _);
}
