using Npgsql;

namespace Elladex.TenantTransfer.Database;

/// <summary>Открывает подключения к *-pg по логическому имени профиля.</summary>
public interface ITransferConnectionFactory
{
    /// <summary>Открывает подключение к базе логического профиля.</summary>
    Task<NpgsqlConnection> OpenAsync(string profile, CancellationToken ct);
}
