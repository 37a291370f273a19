using Npgsql;

namespace Elladex.TenantTransfer.Database;

/// <summary>
/// Интроспекция базы для проверки совместимости: отпечаток базы, применённые миграции
/// и имена колонок таблиц.
/// </summary>
public static class DatabaseInspector
{
    /// <summary>
    /// Отпечаток базы для подтверждения катовера.
    /// Время старта сервера, oid базы и её имя не меняются от записи в базу.
    /// </summary>
    public static async Task<string> GetFingerprintAsync(
        NpgsqlConnection connection,
        CancellationToken ct)
    {
        // The concatenation yields a text like "<server start time>/<oid>/<name>"; a server
        // restart or a recreated database with the same name changes it, so a matching value means
        // the same instance.
        const string sql =
            """
            SELECT pg_postmaster_start_time()::text || '/' || d.oid::text || '/' || current_database()
            FROM pg_database d WHERE d.datname = current_database()
            """;

        await using var command = new NpgsqlCommand(sql, connection);
        // The WHERE on current_database() always matches one row, so the scalar is never null
        // here.
        return (string)(await command.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Применённые миграции EF Core, отсортированные по идентификатору.
    /// Если таблицы истории миграций нет, возвращается пустой список.
    /// </summary>
    public static async Task<IReadOnlyList<string>> GetMigrationsAsync(
        NpgsqlConnection connection,
        CancellationToken ct)
    {
        // to_regclass returns NULL rather than failing when the relation is absent, so a database
        // without EF migrations gives false instead of an error.
        const string exists =
            "SELECT to_regclass('public.\"__EFMigrationsHistory\"') IS NOT NULL";

        await using var existsCommand = new NpgsqlCommand(exists, connection);
        var has = (bool)(await existsCommand.ExecuteScalarAsync(ct))!;
        if (!has)
        {
            // An empty list means no history table, not a failed query.
            return [];
        }

        // Ordinal sort of migration ids makes two lists comparable element by element.
        const string sql = "SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\" ORDER BY \"MigrationId\"";

        await using var command = new NpgsqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(ct);

        var result = new List<string>();
        while (await reader.ReadAsync(ct))
        {
            result.Add(reader.GetString(0));
        }

        return result;
    }

    /// <summary>
    /// Негенерируемые колонки таблицы схемы public в порядке объявления.
    /// </summary>
    public static async Task<IReadOnlyList<string>> GetColumnsAsync(
        NpgsqlConnection connection,
        string table,
        CancellationToken ct)
    {
        // Generated columns are excluded because COPY cannot write into them; ordinal order keeps
        // the list stable across calls.
        const string sql =
            """
            SELECT column_name FROM information_schema.columns
            WHERE table_schema = 'public' AND table_name = @table AND is_generated = 'NEVER'
            ORDER BY ordinal_position
            """;

        await using var command = new NpgsqlCommand(sql, connection);
        // The table name is passed as a parameter, so it is compared literally, case included; a
        // name that does not match exactly yields zero rows.
        command.Parameters.AddWithValue("table", table);

        var result = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(reader.GetString(0));
        }

        return result;
    }

    /// <summary>
    /// Общие колонки для COPY. Имена берутся явно, а не SELECT *: исходная и целевая версия схемы
    /// могут отличаться. Колонка, которой нет в одной из баз, — ошибка,
    /// а не молчаливый пропуск.
    /// </summary>
    public static async Task<IReadOnlyList<string>> GetMatchingColumnsAsync(
        NpgsqlConnection source,
        NpgsqlConnection target,
        string table,
        CancellationToken ct)
    {
        var sourceColumns = await GetColumnsAsync(source, table, ct);
        var targetColumns = await GetColumnsAsync(target, table, ct);

        // Zero columns is how a missing table shows up, since information_schema returns no rows
        // rather than an error.
        if (sourceColumns.Count == 0)
        {
            throw new InvalidOperationException($"Таблицы {table} нет в источнике");
        }

        if (targetColumns.Count == 0)
        {
            throw new InvalidOperationException($"Таблицы {table} нет в цели");
        }

        // Ordinal comparison is used because PostgreSQL identifiers are case-sensitive once
        // quoted.
        var onlyInSource = sourceColumns.Except(targetColumns, StringComparer.Ordinal).ToList();
        var onlyInTarget = targetColumns.Except(sourceColumns, StringComparer.Ordinal).ToList();

        if (onlyInSource.Count > 0 || onlyInTarget.Count > 0)
        {
            throw new InvalidOperationException(
                $"Колонки {table} в источнике и цели различаются: " +
                $"только в источнике [{string.Join(", ", onlyInSource)}], " +
                $"только в цели [{string.Join(", ", onlyInTarget)}]");
        }

        // The target order is returned; the sets are equal here, so both sides name the same
        // columns.
        return targetColumns;
    }

    /// <summary>
    /// Embedded double quotes are doubled, so a name like a"b becomes "a""b".
    /// </summary>
    public static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
