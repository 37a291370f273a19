using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Npgsql;

namespace Elladex.TenantTransfer.Persistence;

/// <summary>
/// Применяет SQL-миграции перед запуском микросервиса: таблица журнала
/// создаётся первой, затем отсутствующие миграции — по порядку имени
/// ресурса.
/// </summary>
internal sealed class TenantTransferMigrator : IHostedService
{
    private const string ResourcePrefix = "Elladex.TenantTransfer.Persistence.Migrations.";
    private const string VersionsTable = "tenant_transfer_schema_migrations";
    private readonly IOptions<TenantTransferOptions> _options;
    private readonly ILogger<TenantTransferMigrator> _logger;

    public TenantTransferMigrator(IOptions<TenantTransferOptions> options,
        ILogger<TenantTransferMigrator> logger)
    {
        _options = options;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(_options.Value.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // The journal table is created before it is read, so a fresh database starts with an empty
        // applied set and runs every migration.
        await using (var create = new NpgsqlCommand(
            "CREATE TABLE IF NOT EXISTS " + VersionsTable +
            " (version TEXT PRIMARY KEY, applied_at TIMESTAMPTZ NOT NULL DEFAULT NOW())", connection))
        {
            await create.ExecuteNonQueryAsync(cancellationToken);
        }

        // Ordinal comparison matches the ordinal filter and sort below, so a version read back
        // from the table equals the name derived from the resource.
        var applied = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        await using (var select = new NpgsqlCommand("SELECT version FROM " + VersionsTable, connection))
        await using (var reader = await select.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                applied.Add(reader.GetString(0));
            }
        }

        var assembly = Assembly.GetExecutingAssembly();
        // Resource names are sorted ordinally, so numeric prefixes must be zero-padded: "10_x"
        // sorts before "2_x".
        var migrations = assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                && name.EndsWith(".sql", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .Select(name => (Version: name[ResourcePrefix.Length..^".sql".Length], Name: name))
            .Where(migration => !applied.Contains(migration.Version));

        foreach (var (version, name) in migrations)
        {
            await using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("Не найден ресурс миграции " + name);
            using var reader = new StreamReader(stream);
            var sql = await reader.ReadToEndAsync(cancellationToken);

            // Each migration runs in its own transaction together with its journal row, so a
            // failing script leaves neither schema changes nor a version record, and later
            // migrations are not attempted.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            await using (var migration = new NpgsqlCommand(sql, connection, transaction))
            {
                await migration.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var journal = new NpgsqlCommand("INSERT INTO " + VersionsTable +
                " (version) VALUES (@version) ON CONFLICT DO NOTHING", connection, transaction))
            {
                journal.Parameters.AddWithValue("version", version);
                await journal.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
            _logger.LogInformation("TenantTransfer: применена миграция {Version}", version);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
