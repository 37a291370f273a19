/*
 * Stores incoming transfer commands in a PostgreSQL inbox table keyed by command_id and hands them
 * to workers one at a time. A per-job fence row sets whether a new command is stored as pending or
 * as rejected. FenceAsync moves or cancels that fence and rejects pending commands it now covers.
 * A worker calls TakeNextAsync, then TouchAsync while working to keep its claim fresh, and ends
 * with CompleteAsync or FailAsync. Step journal rows keep per-step row counts for a command,
 * written once and read back by command_id and step. Each method opens and disposes its own
 * connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Options;

using Npgsql;

using NpgsqlTypes;

namespace Elladex.TenantTransfer.Persistence;

/// <summary>
/// Точная дедупликация входящих командных событий: одна таблица с
/// однозначным ключом command_id служит и приёмом, и очередью; выборка
/// работником — race-free, через FOR UPDATE SKIP LOCKED.
/// Статусы: pending (ждёт обработки) → running (взята работником) → done /
/// failed; rejected — отброшена по поколению. Повтор с command_id, уже
/// попавшим в таблицу, к новой записи не приводит. Поколение —
/// монотонно возрастающая запись на задачу: команда с меньшим
/// поколением, как и команда отменённого поколения, отбрасывается.
/// </summary>
internal sealed class TransferInboxStore
{
    /// <summary>
    /// TakeNextAsync, TouchAsync and FenceAsync write 'pending', 'running' and 'rejected' as
    /// literals in their SQL, so changing one of these values means changing those queries too.
    /// </summary>
    private const string Pending = "pending";
    private const string Running = "running";
    private const string Done = "done";
    private const string Failed = "failed";
    private const string Rejected = "rejected";
    private readonly string _connectionString;

    public TransferInboxStore(IOptions<TenantTransferOptions> options)
    {
        // Only the connection string is kept; each call below opens a new connection from it.
        _connectionString = options.Value.ConnectionString;
    }

    /// <summary>
    /// Принять команду в таблицу входящих. Возвращает true — команда
    /// принята к обработке, false — отброшена по поколению.
    /// </summary>
    public async Task<bool> AcceptAsync(Guid commandId, Guid jobId, int generation,
        string commandType, string payload, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        // The fence result picks the status written below. A fenced command is still inserted, so
        // its command_id is recorded and a later duplicate hits the conflict clause.
        var fenced = await IsFencedAsync(connection, transaction, jobId, generation, ct);
        // On a duplicate command_id the existing row, including its status, stays unchanged. The
        // method then returns only the fence result, so a repeat of an accepted command returns
        // true without adding a row.
        await using var insert = new NpgsqlCommand(
            "INSERT INTO tenant_transfer_inbox (command_id, job_id, generation, command_type, payload, status)" +
            " VALUES (@command_id, @job_id, @generation, @command_type, @payload, @status)" +
            " ON CONFLICT (command_id) DO NOTHING", connection, transaction);
        insert.Parameters.AddWithValue("command_id", commandId);
        insert.Parameters.AddWithValue("job_id", jobId);
        insert.Parameters.AddWithValue("generation", generation);
        insert.Parameters.AddWithValue("command_type", commandType);
        insert.Parameters.AddWithValue("payload", NpgsqlDbType.Jsonb, payload);
        insert.Parameters.AddWithValue("status", fenced ? Rejected : Pending);
        await insert.ExecuteNonQueryAsync(ct);
        await transaction.CommitAsync(ct);
        return !fenced;
    }

    /// <summary>Взять следующую команду; брошенные в работе долее пяти минут возвращаются в работу.</summary>
    public async Task<InboxCommand?> TakeNextAsync(CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        // Takes the oldest row by received_at that is pending, or running with a started_at older
        // than the stale limit. For example, a row started at 10:00 is taken again at 10:06 but
        // not at 10:04. SKIP LOCKED passes over rows locked by another worker's open transaction,
        // so two workers do not block each other or claim the same row.
        await using var select = new NpgsqlCommand(
            "SELECT command_id, job_id, generation, command_type, payload::text" +
            " FROM tenant_transfer_inbox" +
            " WHERE status = 'pending' OR (status = 'running' AND started_at < NOW() - INTERVAL '1 minute' * @stale_minutes)" +
            " ORDER BY received_at" +
            " LIMIT 1" +
            " FOR UPDATE SKIP LOCKED", connection, transaction);
        // A worker must call TouchAsync more often than this or its command can be taken by
        // another worker.
        select.Parameters.AddWithValue("stale_minutes", 5);
        InboxCommand? command = null;
        await using (var reader = await select.ExecuteReaderAsync(ct))
        {
            if (await reader.ReadAsync(ct))
            {
                command = new InboxCommand(reader.GetGuid(0), reader.GetGuid(1),
                    reader.GetInt32(2), reader.GetString(3), reader.GetString(4));
            }
        }

        // The status change happens in the same transaction that holds the row lock. No other
        // worker can select the row before it becomes running with a fresh started_at.
        if (command is not null)
        {
            await using var update = new NpgsqlCommand(
                "UPDATE tenant_transfer_inbox SET status = @status, started_at = NOW() WHERE command_id = @command_id",
                connection, transaction);
            update.Parameters.AddWithValue("status", Running);
            update.Parameters.AddWithValue("command_id", command.CommandId);
            await update.ExecuteNonQueryAsync(ct);
        }

        await transaction.CommitAsync(ct);
        return command;
    }

    /// <summary>
    /// Refreshes started_at so a long-running command is not seen as stale. Rows that are no longer
    /// running are not changed.
    /// </summary>
    public Task TouchAsync(Guid commandId, CancellationToken ct) => ExecuteAsync(
        "UPDATE tenant_transfer_inbox SET started_at = NOW() WHERE command_id = @command_id AND status = 'running'",
        command => command.Parameters.AddWithValue("command_id", commandId), ct);

    /// <summary>
    /// The result is stored as jsonb using TransferJson.Options, and a null result becomes SQL
    /// NULL. No status condition is checked, so the row becomes done whatever its current status.
    /// </summary>
    public Task CompleteAsync(Guid commandId, object? result, CancellationToken ct) => ExecuteAsync(
        "UPDATE tenant_transfer_inbox SET status = @status, finished_at = NOW(), result = @result WHERE command_id = @command_id",
        command =>
        {
            command.Parameters.AddWithValue("status", Done);
            command.Parameters.AddWithValue("result", NpgsqlDbType.Jsonb,
                result is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(result, TransferJson.Options));
            command.Parameters.AddWithValue("command_id", commandId);
        }, ct);

    /// <summary>
    /// Like CompleteAsync, this overwrites the status without checking it and stores the error
    /// text.
    /// </summary>
    public Task FailAsync(Guid commandId, string error, CancellationToken ct) => ExecuteAsync(
        "UPDATE tenant_transfer_inbox SET status = @status, finished_at = NOW(), error = @error WHERE command_id = @command_id",
        command =>
        {
            command.Parameters.AddWithValue("status", Failed);
            command.Parameters.AddWithValue("error", error);
            command.Parameters.AddWithValue("command_id", commandId);
        }, ct);

    /// <summary>
    /// Зафиксировать поколение задачи. При отмене ожидающие команды этого и
    /// прежних поколений отбрасываются в той же транзакции.
    /// </summary>
    public async Task FenceAsync(Guid jobId, int generation, bool cancel, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        // The stored generation never decreases. The cancelled flag follows whichever side has the
        // higher generation. Stored 3 and cancel at 3 gives cancelled. Stored 3 cancelled, then 4
        // without cancel, gives 4 and not cancelled. Stored 5 not cancelled, then cancel at 4,
        // gives 5 and not cancelled, so an old cancel cannot cancel a newer generation.
        await using var upsert = new NpgsqlCommand(
            "INSERT INTO tenant_transfer_fence (job_id, generation, cancelled) VALUES (@job_id, @generation, @cancelled)" +
            " ON CONFLICT (job_id) DO UPDATE" +
            "     SET generation = GREATEST(tenant_transfer_fence.generation, EXCLUDED.generation)," +
            "         cancelled = (EXCLUDED.cancelled AND EXCLUDED.generation >= tenant_transfer_fence.generation) OR (tenant_transfer_fence.cancelled AND tenant_transfer_fence.generation >= EXCLUDED.generation)," +
            "         updated_at = NOW()", connection, transaction);
        upsert.Parameters.AddWithValue("job_id", jobId);
        upsert.Parameters.AddWithValue("generation", generation);
        upsert.Parameters.AddWithValue("cancelled", cancel);
        await upsert.ExecuteNonQueryAsync(ct);

        // Only pending rows are rejected. Running, done and failed rows of the cancelled
        // generations are left as they are.
        if (cancel)
        {
            await using var reject = new NpgsqlCommand(
                "UPDATE tenant_transfer_inbox SET status = 'rejected', finished_at = NOW()" +
                " WHERE job_id = @job_id AND generation <= @generation AND status = 'pending'", connection, transaction);
            reject.Parameters.AddWithValue("job_id", jobId);
            reject.Parameters.AddWithValue("generation", generation);
            await reject.ExecuteNonQueryAsync(ct);
        }

        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Checks the fence on its own connection, outside any transaction.
    /// </summary>
    public async Task<bool> IsFencedAsync(Guid jobId, int generation, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        return await IsFencedAsync(connection, null, jobId, generation, ct);
    }

    /// <summary>
    /// Returns null when no counts have been recorded for this command and step.
    /// </summary>
    public async Task<StepJournalEntry?> FindStepAsync(Guid commandId, string step, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        await using var select = new NpgsqlCommand(
            "SELECT inserted, updated, skipped FROM tenant_transfer_steps WHERE command_id = @command_id AND step = @step", connection);
        select.Parameters.AddWithValue("command_id", commandId);
        select.Parameters.AddWithValue("step", step);
        await using var reader = await select.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct)
            ? new StepJournalEntry(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2))
            : null;
    }

    /// <summary>
    /// The first counts recorded for a command and step are kept. A later call for the same pair is
    /// ignored, not merged.
    /// </summary>
    public Task RecordStepAsync(Guid commandId, string step, StepJournalEntry entry, CancellationToken ct) => ExecuteAsync(
        "INSERT INTO tenant_transfer_steps (command_id, step, inserted, updated, skipped)" +
        " VALUES (@command_id, @step, @inserted, @updated, @skipped)" +
        " ON CONFLICT (command_id, step) DO NOTHING",
        command =>
        {
            command.Parameters.AddWithValue("command_id", commandId);
            command.Parameters.AddWithValue("step", step);
            command.Parameters.AddWithValue("inserted", entry.Inserted);
            command.Parameters.AddWithValue("updated", entry.Updated);
            command.Parameters.AddWithValue("skipped", entry.Skipped);
        }, ct);

    private static async Task<bool> IsFencedAsync(NpgsqlConnection connection,
        NpgsqlTransaction? transaction, Guid jobId, int generation, CancellationToken ct)
    {
        await using var select = new NpgsqlCommand(
            "SELECT generation, cancelled FROM tenant_transfer_fence WHERE job_id = @job_id", connection, transaction);
        select.Parameters.AddWithValue("job_id", jobId);
        await using var reader = await select.ExecuteReaderAsync(ct);
        // A job with no fence row accepts every generation.
        if (!await reader.ReadAsync(ct))
        {
            return false;
        }

        var fenceGeneration = reader.GetInt32(0);
        var cancelled = reader.GetBoolean(1);
        // With fence generation 4 and no cancel, generation 3 is fenced while 4 and 5 are
        // accepted. If generation 4 is cancelled, generation 4 is also fenced and 5 is still
        // accepted.
        return generation < fenceGeneration || (cancelled && generation == fenceGeneration);
    }

    /// <summary>
    /// Runs one statement without an explicit transaction. The bind callback must add every
    /// parameter the SQL names.
    /// </summary>
    private async Task ExecuteAsync(string sql, Action<NpgsqlCommand> bind, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        await using var command = new NpgsqlCommand(sql, connection);
        bind(command);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The caller owns the opened connection and must dispose it, which each caller here does with
    /// await using.
    /// </summary>
    private async Task<NpgsqlConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        return connection;
    }
}

/// <summary>
/// Команда из таблицы входящих; payload — необработанный JSON в виде текста.
/// </summary>
internal sealed record InboxCommand(Guid CommandId, Guid JobId, int Generation,
    string CommandType, string Payload);
