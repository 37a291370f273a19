/*
 * Copies one table's filtered rows from a source PostgreSQL database to a target inside a single
 * target transaction. CopyAsync takes the columns both sides share and streams the source COPY
 * BINARY output into a temp staging table. It can then rewrite user id columns through a temp map
 * table, insert from staging into the real table with an ON CONFLICT clause chosen by the policy,
 * move sequences up to the new values and commit. Both temp tables exist only inside that
 * transaction, so RemapUsersAsync, InsertAsync and SyncSequencesAsync must run after the stream
 * and before commit. CountAsync and DeleteAsync reuse the same row filter but take no transaction.
 */
using Npgsql;
using Elladex.Messaging.TenantOps.Models;
using Elladex.TenantTransfer.Participants;
using Elladex.TenantTransfer.Persistence;

namespace Elladex.TenantTransfer.Database;

/// <summary>
/// Переносит одну таблицу между БД двух стендов через COPY BINARY в temp-таблицу на target с
/// последующим INSERT ... ON CONFLICT. Строки не проходят через память .NET — только через
/// сокет; подмена пользовательских ссылок выполняется SQL UPDATE-ом перед записью.
/// </summary>
public sealed class TransferTableCopier
{
    /// <summary>Промежуточная таблица копирования в рамках транзакции target.</summary>
    private const string StagingTable = "tenant_transfer_staging";

    /// <summary>Временная таблица сопоставления пользователей в рамках транзакции target.</summary>
    private const string UserMapTable = "tenant_transfer_user_map";

    /// <summary>Копирует одну таблицу целиком и атомарно: либо все строки, либо ни одной.</summary>
    public async Task<StepJournalEntry> CopyAsync(
        NpgsqlConnection source,
        NpgsqlConnection target,
        TransferTable table,
        TableFilterContext filter,
        ConflictPolicy policy,
        UserIdMap userIdMap,
        CancellationToken ct)
    {
        // Only columns present on both sides are moved. The same ordered list drives the COPY out,
        // the COPY in, the INSERT and the sequence sync, which keeps the binary fields aligned.
        var columns = await DatabaseInspector.GetMatchingColumnsAsync(source, target, table.Name, ct);
        var quotedTable = "public." + DatabaseInspector.Quote(table.Name);
        var columnList = TransferSql.ColumnList(columns);
        var where = TransferSql.Where(table, filter);

        // If any step below throws, the finally disposes the transaction without a commit, which
        // rolls it back. The target table therefore gets either every staged row or none.
        var transaction = await target.BeginTransactionAsync(ct);
        try
        {
            await ExecuteAsync(target, transaction, "SET LOCAL effective_io_concurrency = 16", ct);
            // LIKE gives staging the target's column types and defaults. The table is dropped at
            // commit and discarded on rollback, so the fixed name is free again for the next call
            // on this connection.
            await ExecuteAsync(
                target,
                transaction,
                $"CREATE TEMP TABLE {StagingTable} (LIKE {quotedTable} INCLUDING DEFAULTS) ON COMMIT DROP",
                ct);

            // Raw binary bytes are piped from the source COPY into the target COPY without parsing
            // rows. This only works while both column lists match in order and type.
            var reader = await source.BeginRawBinaryCopyAsync(
                $"COPY (SELECT {columnList} FROM {quotedTable} WHERE {where}) TO STDOUT (FORMAT BINARY)",
                ct);
            await using (reader)
            {
                var writer = await target.BeginRawBinaryCopyAsync(
                    $"COPY {StagingTable} ({columnList}) FROM STDIN (FORMAT BINARY)",
                    ct);
                await using (writer)
                    await reader.CopyToAsync(writer, ct);
            }

            // The total staged count is kept to derive the skipped count after the insert.
            var staged = await ScalarAsync(target, transaction, $"SELECT count(*) FROM {StagingTable}", ct);

            // The remap runs only when the table has user id columns and the map is non-null with
            // overrides.
            if (table.UserIdColumns.Count > 0 && userIdMap?.Overrides is { Count: > 0 })
                await RemapUsersAsync(target, transaction, table, userIdMap, ct);

            var keyColumns = table.KeyColumns;
            // Key columns are excluded from the SET list. For example, with columns id, name and
            // owner_id and key id, only name and owner_id get updated.
            var updateColumns = columns
                .Where(column => !keyColumns.Contains(column, StringComparer.Ordinal))
                .ToList();
            // Overwrite yields DO UPDATE SET name = EXCLUDED.name and so on. Any other policy
            // falls back to DO NOTHING, and so does a table whose columns are all keys, since an
            // empty SET list is not valid SQL.
            var onConflict = "ON CONFLICT (" + TransferSql.ColumnList(keyColumns) + ") " +
                             (policy == ConflictPolicy.Overwrite && updateColumns.Count > 0
                                 ? "DO UPDATE SET " + string.Join(", ",
                                     updateColumns.Select(column => DatabaseInspector.Quote(column) + " = EXCLUDED." + DatabaseInspector.Quote(column)))
                                 : "DO NOTHING");

            var inserted = 0L;
            var updated = 0L;
            try
            {
                (inserted, updated) = await InsertAsync(target, transaction, quotedTable, columnList, onConflict, ct);
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
            {
                // ON CONFLICT only absorbs clashes on the key columns. A unique violation reaching
                // here came from another unique constraint, so it is rethrown with the constraint
                // name and the original as the inner exception.
                throw new InvalidOperationException(
                    table.Name + ": строка источника совпала со строкой цели по уникальному ключу " +
                    ex.ConstraintName + ", но с другим ключом записи. Нужно сопоставление " +
                    "(как UserIdMap) или очистка цели.", ex);
            }

            // Runs after the insert on the same transaction, so the max values include the rows
            // just written.
            await SyncSequencesAsync(target, transaction, table.Name, columns, ct);
            await transaction.CommitAsync(ct);

            // Rows dropped by DO NOTHING are the remainder. For example, 100 staged, 70 inserted
            // and 20 updated give 10 skipped.
            return new StepJournalEntry(inserted, updated, staged - inserted - updated);
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

    /// <summary>Вставляет строки из промежуточной таблицы и возвращает число вставленных и обновлённых.</summary>
    private static async Task<(long Inserted, long Updated)> InsertAsync(
        NpgsqlConnection target,
        NpgsqlTransaction transaction,
        string quotedTable,
        string columnList,
        string onConflict,
        CancellationToken ct)
    {
        var inserted = 0L;
        var updated = 0L;
        // OVERRIDING SYSTEM VALUE lets source identity values be stored as they are. A freshly
        // inserted row has xmax 0 and a row changed by DO UPDATE does not, while rows skipped by
        // DO NOTHING are not returned at all.
        await using var insert = new NpgsqlCommand(
            $"""
             WITH written AS (
                 INSERT INTO {quotedTable} ({columnList}) OVERRIDING SYSTEM VALUE
                 SELECT {columnList} FROM {StagingTable}
                 {onConflict}
                 RETURNING (xmax = 0) AS is_insert
             )
             SELECT count(*) FILTER (WHERE is_insert), count(*) FILTER (WHERE NOT is_insert) FROM written
             """,
            target,
            transaction);

        await using var result = await insert.ExecuteReaderAsync(ct);
        // An aggregate with no GROUP BY yields exactly one row, so both counts are read from it.
        if (await result.ReadAsync(ct))
        {
            inserted = result.GetInt64(0);
            updated = result.GetInt64(1);
        }
        return (inserted, updated);
    }

    /// <summary>Подсчитывает строки таблицы, попадающие в фильтр (для проверки).</summary>
    public Task<long> CountAsync(
        NpgsqlConnection connection,
        TransferTable table,
        TableFilterContext filter,
        CancellationToken ct)
        => ScalarAsync(
            connection,
            null,
            $"SELECT count(*) FROM public.{DatabaseInspector.Quote(table.Name)} WHERE {TransferSql.Where(table, filter)}",
            ct);

    /// <summary>Удаляет из таблицы строки, попадающие в фильтр (для реализации purge).</summary>
    public async Task<long> DeleteAsync(
        NpgsqlConnection connection,
        TransferTable table,
        TableFilterContext filter,
        CancellationToken ct)
    {
        await using var delete = new NpgsqlCommand(
            $"DELETE FROM public.{DatabaseInspector.Quote(table.Name)} WHERE {TransferSql.Where(table, filter)}",
            connection);
        // Returns the number of rows the DELETE removed.
        return await delete.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Подменяет пользовательские ссылки строк промежуточной таблицы по карте сопоставления.</summary>
    private static async Task RemapUsersAsync(
        NpgsqlConnection target,
        NpgsqlTransaction transaction,
        TransferTable table,
        UserIdMap userIdMap,
        CancellationToken ct)
    {
        // source_id is the primary key, so two overrides with the same source id would make the
        // import fail.
        await ExecuteAsync(
            target,
            transaction,
            $"CREATE TEMP TABLE {UserMapTable} (source_id uuid PRIMARY KEY, target_id uuid NOT NULL) ON COMMIT DROP",
            ct);

        var importer = await target.BeginBinaryImportAsync(
            $"COPY {UserMapTable} (source_id, target_id) FROM STDIN (FORMAT BINARY)",
            ct);
        await using (importer)
        {
            foreach (var (sourceId, targetId) in userIdMap.Overrides)
            {
                await importer.StartRowAsync(ct);
                await importer.WriteAsync(sourceId, NpgsqlTypes.NpgsqlDbType.Uuid, ct);
                await importer.WriteAsync(targetId, NpgsqlTypes.NpgsqlDbType.Uuid, ct);
            }
            await importer.CompleteAsync(ct);
        }

        foreach (var column in table.UserIdColumns)
        {
            var quotedColumn = DatabaseInspector.Quote(column);
            // One UPDATE runs per user id column. Rows whose value has no map entry, including
            // NULLs, keep their value.
            await ExecuteAsync(
                target,
                transaction,
                $"UPDATE {StagingTable} s SET {quotedColumn} = m.target_id FROM {UserMapTable} m WHERE s.{quotedColumn} = m.source_id",
                ct);
        }

        await ExecuteAsync(target, transaction, $"DROP TABLE {UserMapTable}", ct);
    }

    /// <summary>Подтягивает последовательности identity и serial до перенесённых значений.</summary>
    private static async Task SyncSequencesAsync(
        NpgsqlConnection target,
        NpgsqlTransaction transaction,
        string table,
        IEnumerable<string> columns,
        CancellationToken ct)
    {
        var quotedTable = "public." + DatabaseInspector.Quote(table);
        foreach (var column in columns)
        {
            await using var sequence = new NpgsqlCommand(
                "SELECT pg_get_serial_sequence(@table, @column)",
                target,
                transaction);
            sequence.Parameters.AddWithValue("table", quotedTable);
            sequence.Parameters.AddWithValue("column", column);

            // pg_get_serial_sequence returns NULL for a column with no owned sequence. That
            // arrives as DBNull, not a string, so the column is skipped.
            if (await sequence.ExecuteScalarAsync(ct) is not string sequenceName)
                continue;

            // setval marks the value as used, so nextval continues after it. If the max is 42, the
            // next id is 43. On an empty table GREATEST forces 1 and the next id is 2.
            await using var setval = new NpgsqlCommand(
                $"SELECT setval(@sequence, GREATEST((SELECT COALESCE(MAX({DatabaseInspector.Quote(column)}), 0) FROM {quotedTable}), 1))",
                target,
                transaction);
            setval.Parameters.AddWithValue("sequence", sequenceName);
            await setval.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>Выполняет SQL без результата.</summary>
    private static async Task ExecuteAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        CancellationToken ct)
    {
        await using var command = new NpgsqlCommand(sql, connection, transaction);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Выполняет SQL и возвращает один целочисленный результат.</summary>
    private static async Task<long> ScalarAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        CancellationToken ct)
    {
        await using var command = new NpgsqlCommand(sql, connection, transaction);
        // count(*) comes back as bigint, and Convert turns the boxed value into a long.
        return Convert.ToInt64(await command.ExecuteScalarAsync(ct));
    }
}
