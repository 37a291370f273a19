namespace Elladex.TenantTransfer;

/// <summary>
/// Настройки участника переноса; читаются из раздела конфигурации <c>TenantTransfer</c>.
/// </summary>
public sealed class TenantTransferOptions
{
    /// <summary>Строка подключения к собственной базе сервиса (таблицы библиотеки и текущий стенд).</summary>
    public string ConnectionString { get; set; } = "";

    /// <summary>Имя сервиса: входит в темы команд и имена потребителей.</summary>
    public string Service { get; set; } = "";

    /// <summary>Тайм-аут команд к базам профилей; null — умолчание Npgsql.</summary>
    public TimeSpan? CommandTimeout { get; set; }

    /// <summary>Сколько ждать ответа tenant-ops на запрос подключения.</summary>
    public TimeSpan EndpointRequestTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Срок, после которого экземпляр без следа жизни считается ушедшим.</summary>
    public TimeSpan InstanceTtl { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Период следа жизни экземпляра и исполняемой команды.</summary>
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Период опроса строк заморозки и подтверждений.</summary>
    public TimeSpan FreezePollInterval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Сколько ждать завершения записей и остановки исполнения.</summary>
    public TimeSpan DrainTimeout { get; set; } = TimeSpan.FromSeconds(30);
}
