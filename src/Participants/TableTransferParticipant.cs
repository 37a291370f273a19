/*
 * Runs each phase of a tenant transfer over a declared list of tables, handing row counting,
 * copying and deleting to the shared copier. Preflight opens the databases, records whether each
 * is reachable, checks that source and target differ and share migration history, and checks that
 * the selected companies have data. Prepare and verify compare per-table row counts. Copy walks
 * the copy tables in order and reuses steps already in the journal, so a rerun resumes. Purge
 * deletes the purge tables in reverse order on one side. Each phase first asks Participates and
 * returns an empty result when the host is excluded.
 */
using System.Data.Common;
using Npgsql;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.Messaging.TenantOps.Models;
using Elladex.TenantTransfer.Database;
using Elladex.TenantTransfer.Persistence;

namespace Elladex.TenantTransfer.Participants;

/// <summary>Участник на базе табличного <see cref="TransferTableCopier"/>.</summary>
public abstract class TableTransferParticipant : ITransferParticipant
{
    protected TableTransferParticipant(ITransferConnectionFactory connections, TransferTableCopier copier)
    {
        Connections = connections;
        Copier = copier;
    }

    protected ITransferConnectionFactory Connections { get; }

    protected TransferTableCopier Copier { get; }

    /// <summary>
    /// The order is significant: prepare, copy and verify follow it forwards, while purge follows
    /// it backwards.
    /// </summary>
    public abstract IReadOnlyList<TransferTable> Tables { get; }

    public abstract IReadOnlyDictionary<string, string> SkippedTables { get; }

    /// <summary>Участвует ли хост в этой операции (правила ролей хостов).</summary>
    protected virtual bool Participates(TransferJobContext job) => true;

    public virtual async Task<PreflightReport> PreflightAsync(TransferExecutionContext context, CancellationToken ct)
    {
        var job = context.Job;

        if (!Participates(job))
            return new PreflightReport { Participates = false };

        var checks = new List<PreflightCheck>();

        // A failed open returns null and adds an Error check instead of throwing, so preflight
        // still runs the checks that remain and reports every problem in one pass.
        await using var source = await TryOpenAsync(job.Source.Profile, "source_available", "источника", checks, ct);
        // With no target, no target_available check is added and the checks that need both sides
        // are skipped.
        await using var target = job.Target == null
            ? null
            : await TryOpenAsync(job.Target.Profile, "target_available", "цели", checks, ct);

        if (source != null && target != null)
        {
            await CheckDistinctAsync(source, target, checks, ct);
            await CheckMigrationsAsync(source, target, checks, ct);
        }

        // Only source is needed here, and the check runs only when at least one company-scoped
        // table is declared.
        if (source != null && Tables.Any(table => table.Scope == TransferTableScope.Company))
            await CheckCompanyDataAsync(source, context.Filter, checks, ct);

        return new PreflightReport { Participates = true, Checks = checks };
    }

    public virtual async Task<PrepareReport> PrepareAsync(
        TransferExecutionContext context,
        PrepareCommand command,
        CancellationToken ct)
    {
        if (!Participates(context.Job))
            return new PrepareReport();

        // Unlike preflight, these opens are not wrapped, so an unreachable database throws out of
        // prepare.
        await using var source = await Connections.OpenAsync(context.Job.Source.Profile, ct);
        await using var target = context.Job.Target == null
            ? null
            : await Connections.OpenAsync(context.Job.Target.Profile, ct);

        var steps = new List<StepEstimate>();

        foreach (var table in CopyTables(context.Job))
        {
            // When the job has no target, TargetExistingRows is reported as 0 rather than counted.
            steps.Add(new StepEstimate
            {
                Step = table.Name,
                SourceRows = await Copier.CountAsync(source, table, context.Filter, ct),
                TargetExistingRows = target == null
                    ? 0
                    : await Copier.CountAsync(target, table, context.Filter, ct),
            });
        }

        return new PrepareReport { Steps = steps };
    }

    public virtual async Task<CopyResult> CopyAsync(
        TransferExecutionContext context,
        CopyCommand command,
        CancellationToken ct)
    {
        var job = context.Job;

        if (!Participates(job))
            return new CopyResult();

        if (job.Target == null)
            throw new InvalidOperationException("Copy без цели");

        await using var source = await Connections.OpenAsync(job.Source.Profile, ct);
        await using var target = await Connections.OpenAsync(job.Target.Profile, ct);

        var results = new List<StepResult>();

        foreach (var table in CopyTables(job))
        {
            ct.ThrowIfCancellationRequested();

            // A table that already has a completed journal entry is not copied again. Its stored
            // counts are recorded and reported again, so a rerun after a failure continues from
            // the first table that did not finish.
            var entry = await context.FindCompletedStepAsync(table.Name, ct)
                ?? await CopyTableAsync(context, source, target, table, command, ct);

            await context.RecordStepAsync(table.Name, entry, ct);
            // Processed is the sum of the three counters, e.g. 10 inserted + 2 updated + 3 skipped
            // reports 15.
            await context.ReportProgressAsync(table.Name, entry.Inserted + entry.Updated + entry.Skipped, ct: ct);

            results.Add(new StepResult
            {
                Step = table.Name,
                Inserted = entry.Inserted,
                Updated = entry.Updated,
                Skipped = entry.Skipped,
            });
        }

        return new CopyResult { Steps = results, ManualActions = ManualActions(job) };
    }

    public virtual async Task<VerifyReport> VerifyAsync(
        TransferExecutionContext context,
        VerifyCommand command,
        CancellationToken ct)
    {
        var job = context.Job;
        var steps = new List<StepVerification>();

        if (!Participates(job))
            return new VerifyReport();

        // Purge verification opens only the source profile and passes a table when no rows match
        // the job filter.
        if (job.Mode == TransferMode.Purge)
        {
            await using var target = await Connections.OpenAsync(job.Source.Profile, ct);

            foreach (var table in PurgeTables(job))
            {
                var remaining = await Copier.CountAsync(target, table, context.Filter, ct);

                steps.Add(new StepVerification
                {
                    Step = table.Name,
                    TargetRows = remaining,
                    Matches = remaining == 0,
                });
            }

            return new VerifyReport { Steps = steps };
        }

        // sync/migrate: количество строк выбранных компаний в цели должно быть не меньше источника.
        // Меньше — значит копирование неполное; больше — в цели уже были свои данные.
        await using var sourceSide = await Connections.OpenAsync(job.Source.Profile, ct);
        // Non-purge verification dereferences the target, so it requires the job to have one.
        await using var targetSide = await Connections.OpenAsync(job.Target!.Profile, ct);

        foreach (var table in CopyTables(job))
        {
            var sourceRows = await Copier.CountAsync(sourceSide, table, context.Filter, ct);
            var targetRows = await Copier.CountAsync(targetSide, table, context.Filter, ct);

            // Extra target rows still pass: 100 source and 120 target matches, while 100 source
            // and 90 target does not.
            steps.Add(new StepVerification
            {
                Step = table.Name,
                TargetRows = targetRows,
                SourceRows = sourceRows,
                Matches = targetRows >= sourceRows,
            });
        }

        return new VerifyReport { Steps = steps };
    }

    public virtual async Task PurgeAsync(
        TransferExecutionContext context,
        PurgeCommand command,
        CancellationToken ct)
    {
        var job = context.Job;

        // A host that does not participate, or one with no purge tables, does nothing, even when
        // the command names a side that lacks a target.
        if (!Participates(job) || !PurgeTables(job).Any())
            return;

        // очищается только указанный purge_side; у sync эта задача доходит сюда дважды, по одной на сторону
        var profile = command.Side != PurgeSide.Target
            ? job.Source.Profile
            : job.Target?.Profile ?? throw new InvalidOperationException("Purge цели без цели");

        await using var connection = await Connections.OpenAsync(profile, ct);

        // Deleting in reverse declaration order means tables [A, B, C] are cleared as C, B, A.
        foreach (var table in PurgeTables(job).Reverse())
        {
            ct.ThrowIfCancellationRequested();

            // от чистки цели since ничего не отрезает — перенос компании целиком заменяет прежние данные.
            // Вообще в области задачи, не только выбранные компании — у clear_all это вся область.
            var deleted = await Copier.DeleteAsync(connection, table, context.Filter with { Since = null }, ct);
            // Progress for each table is the number of rows that delete removed.
            await context.ReportProgressAsync(table.Name, processed: deleted, ct: ct);
        }
    }

    /// <summary>Копирование одной таблицы; частная реализация переопределяет шаг целиком.</summary>
    protected virtual async Task<StepJournalEntry> CopyTableAsync(
        TransferExecutionContext context,
        NpgsqlConnection source,
        NpgsqlConnection target,
        TransferTable table,
        CopyCommand command,
        CancellationToken ct)
    {
        // Progress at 0 is reported before the copy starts, so the table appears as begun even
        // when the copy takes long or fails.
        await context.ReportProgressAsync(table.Name, 0, ct: ct);

        // The conflict policy comes from the job options and the user id map comes from the copy
        // command, so the same table copies differently per job and per command.
        return await Copier.CopyAsync(
            source,
            target,
            table,
            context.Filter,
            context.Job.Options.ConflictPolicy,
            command.UserIdMap,
            ct);
    }

    /// <summary>
    /// By default there are no manual follow-up actions.
    /// </summary>
    protected virtual IReadOnlyCollection<string> ManualActions(TransferJobContext job) => [];

    protected virtual async Task<long> CountCompanyDataAsync(
        NpgsqlConnection source,
        TableFilterContext filter,
        CancellationToken ct)
    {
        // Only the first enabled company-scoped table in declaration order is counted. When there
        // is none, the result is 0 and preflight raises the warning.
        var table = Tables.FirstOrDefault(table => table.Scope == TransferTableScope.Company
            && table.IsEnabled(filter.Job));

        return table == null ? 0 : await Copier.CountAsync(source, table, filter, ct);
    }

    /// <summary>
    /// PurgeOnly tables never take part in copy, prepare or verify, and disabled tables are left
    /// out.
    /// </summary>
    protected IEnumerable<TransferTable> CopyTables(TransferJobContext job)
        => Tables.Where(table => table.Scope != TransferTableScope.PurgeOnly && table.IsEnabled(job));

    /// <summary>Таблицы полной очистки — вся область задачи, без фильтра по компаниям: clear_all сбрасывает всё целиком.</summary>
    protected IEnumerable<TransferTable> PurgeTables(TransferJobContext job)
        => Tables.Where(table => table.Scope != TransferTableScope.Global
            && (table.Scope == TransferTableScope.PurgeOnly || table.IsEnabled(job)));

    /// <summary>
    /// Failures are recorded under the given check code, and side only feeds the message text.
    /// </summary>
    private async Task<NpgsqlConnection?> TryOpenAsync(
        string profile,
        string code,
        string side,
        List<PreflightCheck> checks,
        CancellationToken ct)
    {
        try
        {
            var connection = await Connections.OpenAsync(profile, ct);
            checks.Add(Ok(code, $"БД {side} «{profile}» доступна"));

            return connection;
        }
        catch (Exception exception) when (
            exception is NpgsqlException or TimeoutException or InvalidOperationException ||
            (exception is OperationCanceledException && !ct.IsCancellationRequested))
        {
            checks.Add(Error(code, $"БД {side} «{profile}» недоступна: {exception.Message}"));
            return null;
        }
    }

    private static async Task CheckDistinctAsync(
        NpgsqlConnection source,
        NpgsqlConnection target,
        List<PreflightCheck> checks,
        CancellationToken ct)
    {
        // Equal fingerprints mean both profiles reach the same database, which is reported as an
        // Error.
        var same = await DatabaseInspector.GetFingerprintAsync(source, ct)
            == await DatabaseInspector.GetFingerprintAsync(target, ct);

        checks.Add(same
            ? Error("distinct_databases", "Источник и цель — одна и та же БД")
            : Ok("distinct_databases", "Источник и цель — разные БД"));
    }

    private static async Task CheckMigrationsAsync(
        NpgsqlConnection source,
        NpgsqlConnection target,
        List<PreflightCheck> checks,
        CancellationToken ct)
    {
        var sourceMigrations = await DatabaseInspector.GetMigrationsAsync(source, ct);
        var targetMigrations = await DatabaseInspector.GetMigrationsAsync(target, ct);

        // The fast path requires the same migrations in the same order.
        if (sourceMigrations.SequenceEqual(targetMigrations, StringComparer.Ordinal))
        {
            checks.Add(Ok("migrations_match", $"Миграции совпадают ({sourceMigrations.Count})"));
            return;
        }

        // У более новой БД история может быть схлопнута в baseline-сборку — в этом случае сверяется
        // общий хвост. Миграции расходятся там, где они есть на обеих сторонах сверху общей границы.
        var anchor = sourceMigrations.Intersect(targetMigrations, StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal)
            .FirstOrDefault();

        // The anchor is the ordinally smallest migration both sides share. For example, source [A,
        // B, C, D] and target [C, D] give anchor C, both tails become [C, D], and the check passes
        // with collapsed history.
        if (anchor != null)
        {
            // Tails keep their stored order, so the same names in a different order still fail.
            var sourceTail = sourceMigrations.Where(x => string.CompareOrdinal(x, anchor) >= 0).ToList();
            var targetTail = targetMigrations.Where(x => string.CompareOrdinal(x, anchor) >= 0).ToList();

            if (sourceTail.SequenceEqual(targetTail, StringComparer.Ordinal))
            {
                checks.Add(Ok(
                    "migrations_match",
                    $"Миграции совпадают начиная с {anchor} ({sourceTail.Count}); более ранняя история схлопнута в baseline"));

                return;
            }
        }

        // These lists hold only the names missing from one side. If the two sides have the same
        // set in a different order, both lists come out empty.
        var onlySource = sourceMigrations.Except(targetMigrations, StringComparer.Ordinal).ToList();
        var onlyTarget = targetMigrations.Except(sourceMigrations, StringComparer.Ordinal).ToList();

        checks.Add(Error(
            "migrations_match",
            $"Миграции различаются: только в источнике [{string.Join(", ", onlySource)}], " +
            $"только в цели [{string.Join(", ", onlyTarget)}]"));
    }

    private async Task CheckCompanyDataAsync(
        NpgsqlConnection source,
        TableFilterContext filter,
        List<PreflightCheck> checks,
        CancellationToken ct)
    {
        var count = await CountCompanyDataAsync(source, filter, ct);

        // A zero or negative count gives a Warning rather than an Error.
        checks.Add(count <= 0
            ? new PreflightCheck { Code = "company_data_exists", Severity = CheckSeverity.Warning, Message = "Данных выбранных компаний в источнике нет" }
            : Ok("company_data_exists", $"Данные компаний в источнике есть ({count})"));
    }

    private static PreflightCheck Ok(string code, string message) => new()
    {
        Code = code,
        Severity = CheckSeverity.Ok,
        Message = message,
    };

    private static PreflightCheck Error(string code, string message) => new()
    {
        Code = code,
        Severity = CheckSeverity.Error,
        Message = message,
    };
}
