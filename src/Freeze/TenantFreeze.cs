using Microsoft.Extensions.Options;
using Npgsql;
using NpgsqlTypes;
using Elladex.TenantTransfer.WriteBarrier;

namespace Elladex.TenantTransfer.Freeze;

/// <summary>
/// Заморозка компаний на время переноса: снимок замороженных компаний этого экземпляра, учёт
/// идущих записей, ожидание их завершения и подтверждений других экземпляров.
/// </summary>
internal sealed class TenantFreeze : ITenantFreeze
{
    /// <summary>Метка заморозки всего сервиса.</summary>
    public static readonly Guid AllCompanies = ITenantWriteBarrier.AllCompanies;

    private static readonly TimeSpan DrainPoll = TimeSpan.FromMilliseconds(20);
    private readonly TenantTransferOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly FreezeInstanceStore _store;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private readonly Dictionary<Guid, int> _writes = [];
    private HashSet<Guid> _frozen = [];
    private bool _heartbeatRequired;
    private bool _stopped;
    private DateTimeOffset _heartbeatAt = DateTimeOffset.MinValue;

    public TenantFreeze(IOptions<TenantTransferOptions> options, TimeProvider timeProvider)
    {
        _options = options.Value;
        _timeProvider = timeProvider;
        _store = new FreezeInstanceStore(_options);
    }

    /// <summary>Строка заморозки: задача, её поколение и компания.</summary>
    internal sealed record FreezeRow(Guid JobId, int Generation, Guid CompanyId);

    /// <summary>Экземпляр процесса в реестре.</summary>
    public Guid InstanceId { get; } = Guid.NewGuid();

    /// <summary>Имя машины экземпляра.</summary>
    public string Host { get; } = Environment.MachineName;

    public ValueTask<bool> IsFrozenAsync(Guid companyId, CancellationToken ct = default)
    {
        lock (_gate)
            return ValueTask.FromResult(Refuses(companyId));
    }

    /// <summary>Начинает запись по компании; null — компания заморожена или запись закрыта.</summary>
    public ValueTask<IDisposable> TryBeginWriteAsync(Guid companyId, CancellationToken ct = default)
    {
        // The check and the count share the lock of the snapshot swap, so no write starts once a
        // freeze is in the snapshot.
        lock (_gate)
        {
            if (Refuses(companyId))
                return ValueTask.FromResult<IDisposable>(null!);
            _writes[companyId] = _writes.GetValueOrDefault(companyId) + 1;
        }

        return ValueTask.FromResult<IDisposable>(new Write(this, companyId));
    }

    /// <summary>С этого момента запись разрешена только при свежем следе жизни в реестре.</summary>
    public void RequireHeartbeat()
    {
        lock (_gate)
            _heartbeatRequired = true;
    }

    /// <summary>След жизни, отправленный в момент <paramref name="sentAt"/>, записан в реестр.</summary>
    public void HeartbeatSucceeded(DateTimeOffset sentAt)
    {
        lock (_gate)
        {
            if (sentAt > _heartbeatAt)
                _heartbeatAt = sentAt;
        }
    }

    /// <summary>Закрывает приём новых записей (остановка экземпляра).</summary>
    public void StopWrites()
    {
        lock (_gate)
            _stopped = true;
    }

    /// <summary>
    /// Читает строки заморозки и заменяет ими снимок экземпляра. Без includeActive не
    /// возвращаются строки компаний, уже замороженных в прежнем снимке.
    /// </summary>
    public async Task<IReadOnlyList<FreezeRow>> ReadFreezesAsync(CancellationToken ct, bool includeActive)
    {
        // Reads are serialized, so a snapshot read earlier never replaces one read later.
        await _refresh.WaitAsync(ct);
        try
        {
            await using var connection = await OpenAsync(ct);
            var rows = await ReadRowsAsync(connection, null, ct);
            HashSet<Guid> previous;
            lock (_gate)
            {
                previous = _frozen;
                _frozen = rows.Select(row => row.CompanyId).ToHashSet();
            }

            return includeActive ? rows : rows.Where(row => !previous.Contains(row.CompanyId)).ToList();
        }
        finally
        {
            _refresh.Release();
        }
    }

    /// <summary>Все строки заморозки в одном порядке: задача, поколение, компания.</summary>
    internal static async Task<IReadOnlyList<FreezeRow>> ReadRowsAsync(NpgsqlConnection connection,
        NpgsqlTransaction? transaction, CancellationToken ct)
    {
        await using var select = new NpgsqlCommand(
            "SELECT job_id, generation, company_id FROM tenant_transfer_freeze ORDER BY job_id, generation, company_id",
            connection, transaction);
        await using var reader = await select.ExecuteReaderAsync(ct);
        var rows = new List<FreezeRow>();
        while (await reader.ReadAsync(ct))
            rows.Add(new FreezeRow(reader.GetGuid(0), reader.GetInt32(1), reader.GetGuid(2)));
        return rows;
    }

    /// <summary>
    /// Ждёт завершения идущих записей компаний (AllCompanies — всех записей); по истечении срока
    /// бросает TimeoutException с перечнем незавершённых.
    /// </summary>
    public async Task WaitDrainAsync(IReadOnlyCollection<Guid> companies, DateTimeOffset deadline, CancellationToken ct)
    {
        var all = companies.Contains(AllCompanies);
        while (true)
        {
            Guid[] busy;
            lock (_gate)
                busy = _writes.Keys.Where(companyId => all || companyId == AllCompanies || companies.Contains(companyId)).ToArray();
            if (busy.Length == 0)
                return;
            if (_timeProvider.GetUtcNow() >= deadline)
                throw new TimeoutException($"Не завершились записи компаний {string.Join(", ", busy)}");
            await Task.Delay(DrainPoll, _timeProvider, ct);
        }
    }

    /// <summary>
    /// Замораживает компании задачи: строки заморозки, снимок, ожидание своих записей, затем
    /// подтверждений остальных живых экземпляров.
    /// </summary>
    public async Task FreezeAsync(IReadOnlyCollection<Guid> companies, Guid jobId, int generation, string? reason,
        CancellationToken ct)
    {
        var started = _timeProvider.GetUtcNow();
        await using (var connection = await OpenAsync(ct))
        await using (var transaction = await connection.BeginTransactionAsync(ct))
        {
            foreach (var companyId in companies)
            {
                await using var upsert = new NpgsqlCommand(
                    "INSERT INTO tenant_transfer_freeze (job_id, company_id, generation, reason)" +
                    " VALUES (@job, @company, @generation, @reason)" +
                    " ON CONFLICT (job_id, company_id) DO UPDATE" +
                    " SET generation = EXCLUDED.generation, reason = EXCLUDED.reason, frozen_at = NOW()",
                    connection, transaction);
                upsert.Parameters.AddWithValue("job", jobId);
                upsert.Parameters.AddWithValue("company", companyId);
                upsert.Parameters.AddWithValue("generation", generation);
                upsert.Parameters.AddWithValue("reason", NpgsqlDbType.Text, (object?)reason ?? DBNull.Value);
                await upsert.ExecuteNonQueryAsync(ct);
            }

            await transaction.CommitAsync(ct);
        }

        await ReadFreezesAsync(ct, includeActive: true);
        await WaitDrainAsync(companies, started + _options.DrainTimeout, ct);

        var giveUp = started + _options.DrainTimeout + 2 * _options.FreezePollInterval;
        while (true)
        {
            var pending = await _store.PendingAsync(jobId, generation, InstanceId, ct);
            if (pending.Count == 0)
                return;
            if (_timeProvider.GetUtcNow() >= giveUp)
                throw new TimeoutException("Не подтвердили дренаж экземпляры: " + string.Join("; ",
                    pending.Select(instance => instance.Error is null ? instance.Host : $"{instance.Host} ({instance.Error})")));
            await Task.Delay(_options.FreezePollInterval, _timeProvider, ct);
        }
    }

    /// <summary>Компании, замороженные задачей.</summary>
    public async Task<IReadOnlyList<Guid>> GetFrozenByJobAsync(Guid jobId, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        await using var select = new NpgsqlCommand(
            "SELECT company_id FROM tenant_transfer_freeze WHERE job_id = @job ORDER BY company_id", connection);
        select.Parameters.AddWithValue("job", jobId);
        await using var reader = await select.ExecuteReaderAsync(ct);
        var companies = new List<Guid>();
        while (await reader.ReadAsync(ct))
            companies.Add(reader.GetGuid(0));
        return companies;
    }

    /// <summary>Снимает заморозку компаний задачи и её подтверждения, обновляет снимок.</summary>
    public async Task UnfreezeAsync(IReadOnlyCollection<Guid> companies, Guid jobId, CancellationToken ct)
    {
        await using (var connection = await OpenAsync(ct))
        await using (var delete = new NpgsqlCommand(
            "DELETE FROM tenant_transfer_freeze WHERE job_id = @job AND company_id = ANY(@companies);" +
            " DELETE FROM tenant_transfer_freeze_ack WHERE job_id = @job", connection))
        {
            delete.Parameters.AddWithValue("job", jobId);
            delete.Parameters.AddWithValue("companies", companies.ToArray());
            await delete.ExecuteNonQueryAsync(ct);
        }

        await ReadFreezesAsync(ct, includeActive: true);
    }

    // Caller holds _gate.
    private bool Refuses(Guid companyId) =>
        _stopped
        || (_heartbeatRequired && _timeProvider.GetUtcNow() - _heartbeatAt >= _options.InstanceTtl)
        || _frozen.Contains(AllCompanies)
        || _frozen.Contains(companyId)
        || (companyId == AllCompanies && _frozen.Count > 0);

    private async Task<NpgsqlConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new NpgsqlConnection(_options.ConnectionString);
        await connection.OpenAsync(ct);
        return connection;
    }

    private sealed class Write(TenantFreeze freeze, Guid companyId) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;
            lock (freeze._gate)
            {
                if (--freeze._writes[companyId] == 0)
                    freeze._writes.Remove(companyId);
            }
        }
    }
}
