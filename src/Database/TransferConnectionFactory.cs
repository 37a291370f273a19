using Microsoft.Extensions.Options;
using Npgsql;

namespace Elladex.TenantTransfer.Database;

/// <summary>
/// Соединения к базам профилей.
/// </summary>
internal sealed class TransferConnectionFactory : ITransferConnectionFactory
{
    private readonly ITransferEndpointResolver _resolver;
    private readonly TenantTransferOptions _options;

    public TransferConnectionFactory(
        ITransferEndpointResolver resolver,
        IOptions<TenantTransferOptions> options)
    {
        _resolver = resolver;
        _options = options.Value;
    }

    public async Task<NpgsqlConnection> OpenAsync(string profile, CancellationToken ct)
    {
        var endpoint = await _resolver.ResolveAsync(profile, ct);

        // Для текущей базы строка подключения берётся из собственных настроек сервиса.
        var raw = endpoint.IsCurrent ? _options.ConnectionString : endpoint.ConnectionString;
        // The same normalization applies to both the service's own string and one received from
        // the bus.
        var connectionString = PoolerSafe(raw, _options.CommandTimeout);

        var connection = new NpgsqlConnection(connectionString);
        // The caller owns the returned open connection and must dispose it.
        await connection.OpenAsync(ct);
        return connection;
    }

    /// <summary>
    /// Настройки, безопасные для пулера соединений: без сброса состояния при закрытии
    /// и без автоподготовки запросов.
    /// Тайм-аут — из общего конфига, иначе на долгих запросах
    /// срабатывало бы 30-секундное умолчание Npgsql.
    /// </summary>
    internal static string PoolerSafe(string connectionString, TimeSpan? commandTimeout = null)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString)
        {
            NoResetOnClose = true,
            MaxAutoPrepare = 0
        };

        if (commandTimeout.HasValue)
        {
            // Fractional seconds are truncated: 90.7 s becomes 90.
            builder.CommandTimeout = (int)commandTimeout.Value.TotalSeconds;
        }

        return builder.ConnectionString;
    }
}
