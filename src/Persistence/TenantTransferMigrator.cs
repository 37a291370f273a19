/*
 * On host startup, applies SQL scripts embedded as assembly resources to a PostgreSQL database and
 * records each applied version in a tracking table. StartAsync opens one connection, creates the
 * tracking table if needed, reads the recorded versions, then takes resources under the migrations
 * prefix ending in ".sql", sorts them ordinally and drops those already recorded. Each remaining
 * script runs in its own transaction that locks the tracking table, checks the version again, runs
 * the script and records the version. StopAsync does nothing.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Elladex.TenantTransfer.Persistence;

internal sealed class TenantTransferMigrator : IHostedService
{
    /// <summary>
    /// Resource names must start with this prefix, and the text between it and ".sql" becomes the
    /// version key stored in the table.
    /// </summary>
    private const string ResourcePrefix = "Elladex.TenantTransfer.Persistence.Migrations.";
    private const string VersionsTable = "tenant_transfer_schema_migrations";

    private readonly IOptions<TenantTransferOptions> _options;
    private readonly ILogger<TenantTransferMigrator> _logger;

    public TenantTransferMigrator(IOptions<TenantTransferOptions> options, ILogger<TenantTransferMigrator> logger)
    {
        _options = options;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(_options.Value.ConnectionString);
        await connection.OpenAsync(cancellationToken);

        await using (var command = new NpgsqlCommand(
                         $"CREATE TABLE IF NOT EXISTS {VersionsTable} (version TEXT PRIMARY KEY, applied_at TIMESTAMPTZ NOT NULL DEFAULT NOW())",
                         connection))
        {
            // Another instance may create the table concurrently (unique_violation / duplicate_table).
            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (PostgresException ex) when (ex.SqlState is PostgresErrorCodes.UniqueViolation or PostgresErrorCodes.DuplicateTable)
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        // Versions are read once, before the loop, so this set is only a first filter; another
        // instance may record versions after this read, which is why each transaction checks again
        // under the lock.
        var applied = new HashSet<string>(StringComparer.Ordinal);
        await using (var command = new NpgsqlCommand($"SELECT version FROM {VersionsTable}", connection))
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken)) applied.Add(reader.GetString(0));
        }

        var assembly = Assembly.GetExecutingAssembly();
        var migrations = assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal) && name.EndsWith(".sql", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .Select(name =>
            {
                // Strips the prefix and extension, e.g.
                // "Elladex.TenantTransfer.Persistence.Migrations.0002_add_index.sql" gives
                // "0002_add_index".
                var version = name[ResourcePrefix.Length..^".sql".Length];
                return (Version: version, ResourceName: name);
            })
            .Where(migration => !applied.Contains(migration.Version));

        foreach (var (version, resourceName) in migrations)
        {
            await using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"Не найден ресурс миграции {resourceName}");
            using var streamReader = new StreamReader(stream);
            var sql = await streamReader.ReadToEndAsync(cancellationToken);

            // The lock, check, script and insert share one transaction, so if the script fails its
            // version is not recorded, the exception leaves StartAsync, and the later scripts are
            // not run.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

            // EXCLUSIVE mode conflicts with itself, so a second instance waits here until this
            // transaction commits, which serializes the check, run and record steps across
            // processes.
            await using (var serializeCommand = new NpgsqlCommand(
                             $"LOCK TABLE {VersionsTable} IN EXCLUSIVE MODE", connection, transaction))
                await serializeCommand.ExecuteNonQueryAsync(cancellationToken);

            await using (var exists = new NpgsqlCommand(
                             $"SELECT EXISTS (SELECT 1 FROM {VersionsTable} WHERE version = @version)",
                             connection, transaction))
            {
                exists.Parameters.AddWithValue("version", version);
                var alreadyApplied = (bool)(await exists.ExecuteScalarAsync(cancellationToken))!;
                // Another instance recorded this version after the initial read, so the commit
                // here only releases the lock before moving to the next script.
                if (alreadyApplied)
                {
                    await transaction.CommitAsync(cancellationToken);
                    continue;
                }
            }

            await using (var execute = new NpgsqlCommand(sql, connection, transaction))
                await execute.ExecuteNonQueryAsync(cancellationToken);

            // ON CONFLICT DO NOTHING keeps the insert from failing if a row for this version
            // already exists.
            await using (var insert = new NpgsqlCommand(
                             $"INSERT INTO {VersionsTable} (version) VALUES (@version) ON CONFLICT DO NOTHING",
                             connection, transaction))
            {
                insert.Parameters.AddWithValue("version", version);
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
            _logger.LogInformation("TenantTransfer: применена миграция {Version}", version);
        }
    }

    /// <summary>
    /// Migrations run only during startup, so shutdown has no work.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
