/*
 * Keeps this instance registered and acknowledges the freeze snapshot it has drained. The
 * heartbeat loop re-reads the snapshot, writes a registry heartbeat and reports the time it was
 * sent to the shared TenantFreeze. The poll loop reads the snapshot, starts one drain per job and
 * generation, and stores an acknowledgement, with or without an error, once WaitDrainAsync returns
 * or times out. Drain tasks are kept in a dictionary so a running one is not started twice. On
 * stop, writes are blocked, the companies get one drain timeout, both loops end, and the instance
 * is removed from the store.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Elladex.TenantTransfer.Freeze;

/// <summary>
/// Фоновый цикл подтверждения зарегистрированного в передаче снимка.
/// </summary>
/// <remarks>
/// Цикл состоит из двух независимых петель. Heartbeat проверяет реестр и публикует момент проверки.
/// Polling раз в интервал читает снимок и запускает по процессу на поколение исполнителя. Процесс подтверждается раньше передачи владения, чтобы
/// еще зарегистрированный в реестре исполнитель не вернулся ни к одной транзакции обрабатываемой компании. Незавершенный процесс не выбирается
/// повторно.
/// </remarks>
public sealed class TenantTransferInstanceService : BackgroundService
{
    private readonly TenantTransferOptions _options;
    private readonly TenantFreeze _freeze;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<TenantTransferInstanceService> _logger;
    private readonly FreezeInstanceStore _store;
    /// <summary>
    /// Holds one drain per (JobId, Generation). Only the poll loop and its finally touch it, so it
    /// needs no lock. Finished entries are dropped on every poll, which lets an unacknowledged pair
    /// start again.
    /// </summary>
    private readonly Dictionary<(Guid JobId, int Generation), Task> _drains = [];

    /// <summary>
    /// Инициализирует экземпляр службы.
    /// </summary>
    /// <param name="options">Параметры передачи.</param>
    /// <param name="freeze">Состояние приема новых записей.</param>
    /// <param name="timeProvider">Абстракция UTC-времени.</param>
    /// <param name="logger">Логгер службы.</param>
    public TenantTransferInstanceService(
        IOptions<TenantTransferOptions> options,
        ITenantFreeze freeze,
        TimeProvider timeProvider,
        ILogger<TenantTransferInstanceService> logger)
    {
        _options = options.Value;
        // The cast needs the concrete type; any other ITenantFreeze implementation throws
        // InvalidCastException here.
        _freeze = (TenantFreeze)freeze;
        _timeProvider = timeProvider;
        _logger = logger;
        _store = new FreezeInstanceStore(_options);
        _freeze.RequireHeartbeat();
    }

    /// <inheritdoc />
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return Task.WhenAll(HeartbeatLoopAsync(stoppingToken), PollLoopAsync(stoppingToken));
    }

    internal async Task HeartbeatAsync(CancellationToken ct)
    {
        await _freeze.ReadFreezesAsync(ct, includeActive: true);
        // sentAt is taken after the first read succeeds and before the registry write, so the
        // reported time does not overstate how recent the heartbeat is.
        var sentAt = _timeProvider.GetUtcNow();
        await _store.HeartbeatAsync(_freeze.InstanceId, _freeze.Host, ct);
        // Свежий слепок доказывает неразрывность снимка и регистрации.
        await _freeze.ReadFreezesAsync(ct, includeActive: true);
        // This line runs only if both reads and the write succeed; any failure skips it and goes
        // to the loop's handlers.
        _freeze.HeartbeatSucceeded(sentAt);
    }

    internal async Task PollAsync(CancellationToken ct)
    {
        var rows = await _freeze.ReadFreezesAsync(ct, includeActive: true);
        // For example, rows (job A, gen 1, company X), (A, 1, Y) and (B, 2, X) give two drains:
        // one for X and Y of A/1, and one for X of B/2.
        foreach (var group in rows.GroupBy(row => (row.JobId, row.Generation)))
        {
            var key = group.Key;
            if (_drains.TryGetValue(key, out var running) && !running.IsCompleted)
                continue;
            // An acknowledgement this instance has already stored means there is nothing to drain,
            // even when its task was already removed from the dictionary.
            if (await _store.HasAckAsync(key.JobId, key.Generation, _freeze.InstanceId, ct))
                continue;
            // The drain is started but not awaited, so polling keeps its interval while slow
            // companies drain.
            _drains[key] = DrainAsync(group.ToArray(), ct);
        }

        // Завершенный дренаж больше не занимает слот.
        foreach (var key in _drains.Where(pair => pair.Value.IsCompleted).Select(pair => pair.Key).ToArray())
            _drains.Remove(key);
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await HeartbeatAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception) when (exception is NpgsqlException or TimeoutException)
            {
                LogUnavailable(exception);
            }
            // The delay throws on cancellation, which ends the loop. Exceptions other than the two
            // logged types also end it, and with it ExecuteAsync.
            await Task.Delay(_options.HeartbeatInterval, _timeProvider, ct);
        }
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await PollAsync(ct);
                }
                catch (Exception exception) when (exception is NpgsqlException or TimeoutException)
                {
                    LogUnavailable(exception);
                }
                // Cancellation here or inside PollAsync leaves through the finally, which still
                // awaits every tracked drain.
                await Task.Delay(_options.FreezePollInterval, _timeProvider, ct);
            }
        }
        finally
        {
            // Остановка ждет незавершенные дренажи.
            await Task.WhenAll(_drains.Values);
        }
    }

    private async Task DrainAsync(TenantFreeze.FreezeRow[] rows, CancellationToken ct)
    {
        try
        {
            string? error = null;
            try
            {
                // A timeout is not fatal. Its message becomes the error stored with the
                // acknowledgement, so the job still gets an answer from this instance.
                await _freeze.WaitDrainAsync(
                    rows.Select(row => row.CompanyId).ToArray(),
                    _timeProvider.GetUtcNow() + _options.DrainTimeout,
                    ct);
            }
            catch (TimeoutException exception)
            {
                error = exception.Message;
            }
            // A TimeoutException caught by the outer handler comes from this call, not from the
            // wait. The acknowledgement is then missing, and the next poll starts this pair again.
            await _store.AcknowledgeAsync(rows, _freeze.InstanceId, error, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Незавершенный дренаж без подтверждения останется следующему размещению.
        }
        catch (Exception exception) when (exception is NpgsqlException or TimeoutException)
        {
            LogUnavailable(exception);
        }
    }

    /// <inheritdoc />
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Writes are blocked before the wait over every company. base.StopAsync runs even if the
        // wait throws, but RemoveAsync is then skipped.
        _freeze.StopWrites();
        try
        {
            await _freeze.WaitDrainAsync(
                [TenantFreeze.AllCompanies],
                _timeProvider.GetUtcNow() + _options.DrainTimeout,
                cancellationToken);
        }
        finally
        {
            await base.StopAsync(cancellationToken);
        }

        try
        {
            // This comes after base.StopAsync has cancelled both loops, so the heartbeat loop
            // sends nothing new after the removal.
            await _store.RemoveAsync(_freeze.InstanceId, cancellationToken);
        }
        catch (Exception exception) when (exception is NpgsqlException or TimeoutException)
        {
            LogUnavailable(exception);
        }
    }

    private void LogUnavailable(Exception exception)
    {
        // Таблица реестра еще не создана: это ожидаемый режим до появления схемы.
        if (exception is PostgresException { SqlState: PostgresErrorCodes.UndefinedTable })
        {
            _logger.LogDebug("TenantTransfer: ожидаем схему исполнителя команд");
            return;
        }

        // All other database and timeout errors, including failed acknowledgements, are logged as
        // warnings with the exception attached.
        _logger.LogWarning(exception, "TenantTransfer: ошибка обновления реестра процессов или подтверждения дренажа");
    }
}
