/*
 * Integration tests that drive the transfer service's Copy, Preflight, Prepare, Verify, Purge,
 * Cancel and Unfreeze commands over NATS against real PostgreSQL databases. StandsAsync builds a
 * seeded source database and a target database, and Job names both by profile. Each test sends
 * commands through TestHost.SendAsync and gets back the completed event. It then checks the JSON
 * result, the target tables and the host's tenant_transfer_inbox journal. PublishAsync skips the
 * reply wait and puts a raw command on JetStream, so tests can queue work or send duplicates and
 * then watch the inbox rows directly.
 */
using System.Text.Json;
using Elladex.Messaging.TenantOps;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.Messaging.TenantOps.Events;
using Elladex.Messaging.TenantOps.Models;
using Elladex.Nats;
using Elladex.TenantTransfer.Participants;
using NATS.Client.JetStream;
using static Elladex.TenantTransfer.Tests.TransferFixture;

namespace Elladex.TenantTransfer.Tests;

/// <summary>
/// Tests in this collection share one TransferFixture, and xUnit runs them one after another, so
/// they share the NATS connection and the profile map.
/// </summary>
[Collection(nameof(TransferFixture))]
public sealed class CommandTests(TransferFixture fixture)
{
    /// <summary>
    /// The ids are static and random, so every run seeds fresh companies and the interpolated Seed
    /// below can use them. C is never put in a job scope, so its rows act as out-of-scope data.
    /// </summary>
    private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid();
    /// <summary>
    /// UserA writes every seeded note. UserB exists only as the target of the user-id override in
    /// the conflict-policy test.
    /// </summary>
    private static readonly Guid UserA = Guid.NewGuid(), UserB = Guid.NewGuid();

    /// <summary>
    /// A gets two departments and two notes: one note dated 2020 and one dated now. B gets one
    /// department and no notes, and C gets one department and one note. The currencies row has no
    /// company column. The audit_log rows are split between A and B. Several assertions below check
    /// counts that follow from this exact layout.
    /// </summary>
    private static readonly string Seed = $"""
        INSERT INTO departments (company_id, code, name) VALUES
            ('{A}', 'a1', 'A1'), ('{A}', 'a2', 'A2'), ('{B}', 'b1', 'B1'), ('{C}', 'c1', 'C1');
        INSERT INTO notes (company_id, author_id, body, created_at) VALUES
            ('{A}', '{UserA}', 'old', '2020-01-01'), ('{A}', '{UserA}', 'new', NOW()), ('{C}', '{UserA}', 'c', NOW());
        INSERT INTO currencies VALUES ('RUB', 'Рубль');
        INSERT INTO audit_log (company_id, message) VALUES ('{A}', 'a'), ('{B}', 'b');
        """;

    /// <summary>
    /// Gives a source with Schema plus Seed and a target with Schema plus any extra SQL.
    /// DatabaseAsync also registers each database as a profile under its own name.
    /// </summary>
    private async Task<(string Source, string Target)> StandsAsync(string targetSql = "") =>
        (await fixture.DatabaseAsync(Schema + Seed), await fixture.DatabaseAsync(Schema + targetSql));

    [Fact]
    public async Task CopyMovesSelectedCompaniesAndARepeatedRunReusesJournaledSteps()
    {
        var (source, target) = await StandsAsync();
        await using var host = await fixture.HostAsync();
        // The scope is A and B, so a1, a2 and b1 should be copied, along with A's two notes. B has
        // no notes.
        var copy = new CopyCommand { CommandId = Guid.NewGuid(), Job = Job(source, target, [A, B]) };

        var done = await host.SendAsync(copy);

        Assert.True(done.Succeeded, done.Error);
        // Steps prints inserted/updated/skipped for each step. Here that is 3 department inserts
        // (a1, a2, b1) and 2 note inserts (A's old and new notes).
        Assert.Equal("departments:3/0/0 notes:2/0/0", Steps(done.Result!.Value));
        Assert.Equal("a1,a2,b1", await ScalarAsync<string>(target, "SELECT string_agg(code, ',' ORDER BY code) FROM departments"));
        Assert.Contains(host.Events, line => line.StartsWith("StepProgressEvent") && line.Contains("\"processedRows\":3"));

        // Adding a3 to the source after the first run shows whether a rerun copies again or reuses
        // the journal.
        await ExecAsync(source, $"INSERT INTO departments (company_id, code, name) VALUES ('{A}', 'a3', 'A3')");
        // Sets the inbox row back to running with no result and a start time 10 minutes ago. That
        // is well past the one-minute TenantTransfer:CommandTimeout set in HostAsync, and the
        // service then picks the command up again on its own.
        await ExecAsync(host.Database, "UPDATE tenant_transfer_inbox SET status = 'running', result = NULL," +
            $" started_at = NOW() - INTERVAL '10 minutes' WHERE command_id = '{copy.CommandId}'");
        await FreezeTests.WaitAsync(async () => await ScalarAsync<string>(host.Database,
            $"SELECT status FROM tenant_transfer_inbox WHERE command_id = '{copy.CommandId}'") == "done");

        // The rerun result still shows 3 departments, and the target still holds 3 rather than 4.
        // So the journaled step results were reused and a3 was not copied.
        var rerun = await ScalarAsync<string>(host.Database, $"SELECT result::text FROM tenant_transfer_inbox WHERE command_id = '{copy.CommandId}'");
        Assert.Equal("departments:3/0/0 notes:2/0/0", Steps(JsonDocument.Parse(rerun).RootElement));
        Assert.Equal(3L, await ScalarAsync<long>(target, "SELECT count(*) FROM departments"));
    }

    [Fact]
    public async Task CopyAppliesConflictPolicyUserMapSinceWindowSequencesAndExplainsUniqueViolations()
    {
        // The target already has department id 1 (company A, code a1, name 'old'). The positional
        // INSERT fills id, company_id, code and name.
        var (source, target) = await StandsAsync($"INSERT INTO departments VALUES (1, '{A}', 'a1', 'old');");
        await using var host = await fixture.HostAsync();
        // Each call builds a fresh command id with the given policy. The one-day
        // TechMonitoringSince window leaves out A's note dated 2020, and the override remaps
        // UserA's notes to UserB.
        CopyCommand Copy(ConflictPolicy policy) => new()
        {
            CommandId = Guid.NewGuid(),
            Job = Job(source, target, [A], options: new TransferJobOptions
            {
                ConflictPolicy = policy, CopyTechMonitoring = true, TechMonitoringSince = DateTimeOffset.UtcNow.AddDays(-1)
            }),
            UserIdMap = new UserIdMap { Overrides = new Dictionary<Guid, Guid> { [UserA] = UserB } },
        };

        // Skip: a1 clashes with the existing row and is skipped, a2 is inserted, and only the
        // recent note is copied. That gives departments 1/0/1 and notes 1/0/0.
        var skipped = await host.SendAsync(Copy(ConflictPolicy.Skip));
        Assert.Equal("departments:1/0/1 notes:1/0/0", Steps(skipped.Result!.Value));
        Assert.Equal("old", await ScalarAsync<string>(target, "SELECT name FROM departments WHERE id = 1"));
        Assert.Equal($"new:{UserB}", await ScalarAsync<string>(target, "SELECT string_agg(body || ':' || author_id, ',') FROM notes"));
        // Source ids 1 and 2 belong to A. With 1 and 2 now in the target, nextval returning 3
        // shows the target sequence was moved past the highest copied id.
        Assert.Equal(3L, await ScalarAsync<long>(target, "SELECT nextval('departments_id_seq')"));

        // Overwrite: both departments now exist and are updated (0/2/0), and the single recent
        // note is updated too.
        var overwritten = await host.SendAsync(Copy(ConflictPolicy.Overwrite));
        Assert.Equal("departments:0/2/0 notes:0/1/0", Steps(overwritten.Result!.Value));
        Assert.Equal("A1", await ScalarAsync<string>(target, "SELECT name FROM departments WHERE id = 1"));

        // Target row 10 (company B) and source row 11 (company A) share the code 'clash'. The
        // clash is on departments_code_key, not on the primary key, so the conflict policy does
        // not cover it.
        await ExecAsync(target, $"INSERT INTO departments VALUES (10, '{B}', 'clash', 'B')");
        await ExecAsync(source, $"INSERT INTO departments VALUES (11, '{A}', 'clash', 'A')");
        var failed = await host.SendAsync(Copy(ConflictPolicy.Skip));
        Assert.False(failed.Succeeded);
        // The error names the step and the unique constraint, and row 11 is absent from the target
        // afterwards.
        Assert.Contains("departments: строка источника совпала со строкой цели по уникальному ключу departments_code_key", failed.Error);
        Assert.Equal(0L, await ScalarAsync<long>(target, "SELECT count(*) FROM departments WHERE id = 11"));
    }

    [Fact]
    public async Task PreflightReportsDistinctnessReachabilityBaselineMigrationsAndMissingData()
    {
        // The SQL that creates an __EFMigrationsHistory table and opens an INSERT. Each caller
        // appends its own list of migration ids.
        const string history = """CREATE TABLE "__EFMigrationsHistory" ("MigrationId" TEXT PRIMARY KEY); INSERT INTO "__EFMigrationsHistory" VALUES """;
        // The target lists only 0003_c and 0004_d, and the source lists 0001 through 0004.
        // migrations_match still reports Ok below.
        var (source, target) = await StandsAsync(history + "('0003_c'), ('0004_d');");
        await ExecAsync(source, history + "('0001_a'), ('0002_b'), ('0003_c'), ('0004_d');");
        await using var host = await fixture.HostAsync();

        // A random company has no rows in the source, so company_data_exists is only a Warning,
        // and every other check passes.
        var noData = await ChecksAsync(host, Job(source, target, [Guid.NewGuid()]));
        Assert.Equal("source_available:Ok target_available:Ok distinct_databases:Ok migrations_match:Ok company_data_exists:Warning", noData);
        // Using the source as the target makes distinct_databases an Error, but the remaining
        // checks still run and pass.
        var same = await ChecksAsync(host, Job(source, source, [A]));
        Assert.Contains("distinct_databases:Error", same);
        Assert.Contains("migrations_match:Ok company_data_exists:Ok", same);
        var unknown = Job(source, companies: [A]);
        // The target profile 'nowhere' is not in the fixture's profile map, so it cannot be
        // resolved.
        var unreachable = await ChecksAsync(host, new TransferJobContext
        {
            JobId = unknown.JobId, Source = unknown.Source, Scope = unknown.Scope, Target = new TransferEndpointRef { Profile = "nowhere" }
        });
        // With the target unreachable, the report carries no distinct_databases or
        // migrations_match entries. Only the source-side checks appear after target_available.
        Assert.Equal("source_available:Ok target_available:Error company_data_exists:Ok", unreachable);
    }

    [Fact]
    public async Task PrepareVerifyAndPurgeCountAndDeleteTheScopedRows()
    {
        // The target starts with a1 for company A, so Prepare sees one of the two source
        // departments already present.
        var (source, target) = await StandsAsync($"INSERT INTO departments VALUES (1, '{A}', 'a1', 'A1');");
        await using var host = await fixture.HostAsync();
        var job = Job(source, target, [A]);

        var prepared = await host.SendAsync(new PrepareCommand { CommandId = Guid.NewGuid(), Job = job });
        // Prepare reports source rows and existing target rows: departments 2/1 and notes 2/0.
        // Both notes count here because this job has no since window.
        Assert.Equal("departments:2/1 notes:2/0", Steps(prepared.Result!.Value, "sourceRows", "targetExistingRows"));
        // Verify prints source/target/match per step, sorted by step name. Before the copy,
        // departments are 2/1 and do not match.
        Assert.Equal("departments:2/1/False notes:2/0/False", await VerifyAsync(host, job));
        Assert.True((await host.SendAsync(new CopyCommand { CommandId = Guid.NewGuid(), Job = job })).Succeeded);
        Assert.Equal("departments:2/2/True notes:2/2/True", await VerifyAsync(host, job));

        // Adds rows the purge must keep (B's audit entry and a currency with no company) next to
        // A's audit entry, which it must remove.
        await ExecAsync(target, $"INSERT INTO audit_log (company_id, message) VALUES ('{A}', 'a'), ('{B}', 'b'); INSERT INTO currencies VALUES ('EUR', 'Евро')");
        var participant = (TestParticipant)host.Get<ITransferParticipant>();
        // While the participant reports it does not take part, the purge still succeeds but
        // deletes nothing, and both departments remain.
        participant.Participating = false;
        Assert.True((await host.SendAsync(new PurgeCommand { CommandId = Guid.NewGuid(), Job = job, Side = PurgeSide.Target })).Succeeded);
        Assert.Equal(2L, await ScalarAsync<long>(target, "SELECT count(*) FROM departments"));
        participant.Participating = true;
        var purged = await host.SendAsync(new PurgeCommand { CommandId = Guid.NewGuid(), Job = job, Side = PurgeSide.Target });
        Assert.True(purged.Succeeded, purged.Error);
        // After a purge that does take part, A's departments, notes and audit_log rows are all
        // gone from the target.
        Assert.Equal(0L, await ScalarAsync<long>(target, $"SELECT (SELECT count(*) FROM departments) + (SELECT count(*) FROM notes) + (SELECT count(*) FROM audit_log WHERE company_id = '{A}')"));
        // B's audit entry and the EUR currency survive: 1 + 1 = 2.
        Assert.Equal(2L, await ScalarAsync<long>(target, $"SELECT (SELECT count(*) FROM audit_log WHERE company_id = '{B}') + (SELECT count(*) FROM currencies)"));

        // In Purge mode, Verify checks one database for leftover scoped rows. It also covers
        // audit_log, which the copy steps do not include.
        var purgeMode = Job(target, companies: [A], mode: TransferMode.Purge);
        Assert.Equal("audit_log:0/0/True departments:0/0/True notes:0/0/True", await VerifyAsync(host, purgeMode));
        // The source still holds A's rows (1 audit entry, 2 departments, 2 notes), so the same
        // Purge-mode check reports a mismatch for every step.
        Assert.Equal("audit_log:0/1/False departments:0/2/False notes:0/2/False", await VerifyAsync(host, Job(source, companies: [A], mode: TransferMode.Purge)));
    }

    [Fact]
    public async Task IntakeJournalsACommandIdOnceAndRejectsFencedGenerations()
    {
        var (source, target) = await StandsAsync();
        await using var host = await fixture.HostAsync();
        // Generation 2 is used so that a cancel for this job fences generation 2, and a later
        // generation 3 can still run.
        var prepare = new PrepareCommand { CommandId = Guid.NewGuid(), Job = Job(source, target, [A], generation: 2) };
        Assert.True((await host.SendAsync(prepare)).Succeeded);
        // Republishing the same command id must not create a second inbox row, as checked at the
        // end.
        await PublishAsync(host, prepare);
        Assert.True((await host.SendAsync(new CancelCommand { CommandId = Guid.NewGuid(), Job = prepare.Job }, control: true)).Succeeded);
        // This copy reaches the inbox after the generation-2 cancel, so it is journaled as
        // rejected and never copies anything.
        var stale = new CopyCommand { CommandId = Guid.NewGuid(), Job = prepare.Job };
        await PublishAsync(host, stale);
        // The same job id at generation 3 is not covered by the earlier cancel.
        var next = Job(source, target, [A], jobId: prepare.Job.JobId, generation: 3);
        Assert.True((await host.SendAsync(new PrepareCommand { CommandId = Guid.NewGuid(), Job = next })).Succeeded);
        // A second cancel aimed at generation 2 leaves generation 3 runnable, so the prepare after
        // it still succeeds.
        Assert.True((await host.SendAsync(new CancelCommand { CommandId = Guid.NewGuid(), Job = prepare.Job }, control: true)).Succeeded);
        Assert.True((await host.SendAsync(new PrepareCommand { CommandId = Guid.NewGuid(), Job = next })).Succeeded);

        Assert.Equal(1L, await ScalarAsync<long>(host.Database, $"SELECT count(*) FROM tenant_transfer_inbox WHERE command_id = '{prepare.CommandId}'"));
        Assert.Equal("rejected", await ScalarAsync<string>(host.Database, $"SELECT status FROM tenant_transfer_inbox WHERE command_id = '{stale.CommandId}'"));
        // No copy ever ran, so the target departments table stays empty.
        Assert.Equal(0L, await ScalarAsync<long>(target, "SELECT count(*) FROM departments"));
    }

    [Fact]
    public async Task CancelAndForcedUnfreezeStopTheRunningCommandAndRejectPendingOnes()
    {
        var (source, target) = await StandsAsync();
        await using var host = await fixture.HostAsync();
        var participant = (TestParticipant)host.Get<ITransferParticipant>();
        // The same scenario runs once with a cancel and once with a forced unfreeze.
        foreach (var stop in new Func<TransferJobContext, TransferCommandBase>[]
        {
            job => new CancelCommand { CommandId = Guid.NewGuid(), Job = job },
            job => new UnfreezeCommand { CommandId = Guid.NewGuid(), Job = job, Force = true },
        })
        {
            // A fresh Held makes the next table copy signal this source and then block until its
            // token is cancelled.
            participant.Held = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var job = Job(source, target, [A], generation: 2);
            var copy = new CopyCommand { CommandId = Guid.NewGuid(), Job = job };
            var running = host.SendAsync(copy);
            // Waits until the copy is actually inside CopyTableAsync. Held is then cleared so
            // later copies no longer block.
            await participant.Held.Task.WaitAsync(TimeSpan.FromSeconds(30));
            participant.Held = null;
            var pending = new CopyCommand { CommandId = Guid.NewGuid(), Job = job };
            // The second copy is published without waiting, and the wait below makes sure it is
            // journaled in the inbox before the stop is sent.
            await PublishAsync(host, pending);
            await FreezeTests.WaitAsync(async () => await ScalarAsync<long>(host.Database,
                $"SELECT count(*) FROM tenant_transfer_inbox WHERE command_id = '{pending.CommandId}'") == 1);

            // This stop has the same job id but generation 1, which is older than the running
            // generation 2. It succeeds, yet the copy keeps running.
            Assert.True((await host.SendAsync(stop(Job(source, target, [A], jobId: job.JobId)), control: true)).Succeeded);
            Assert.Equal("running", await ScalarAsync<string>(host.Database, $"SELECT status FROM tenant_transfer_inbox WHERE command_id = '{copy.CommandId}'"));

            // The stop for generation 2 cancels the held copy, which completes with the
            // cancellation error, and the pending copy is journaled as rejected.
            var stopped = await host.SendAsync(stop(job), control: true);

            Assert.True(stopped.Succeeded, stopped.Error);
            Assert.Equal("Исполнение команды отменено", (await running).Error);
            Assert.Equal("rejected", await ScalarAsync<string>(host.Database, $"SELECT status FROM tenant_transfer_inbox WHERE command_id = '{pending.CommandId}'"));
        }
    }

    /// <summary>
    /// Publishes straight to the service's JetStream command subject and adds the type-name header.
    /// It does not wait for completion, and EnsureSuccess only checks the publish acknowledgement.
    /// </summary>
    private async Task PublishAsync(TestHost host, TransferCommandBase command) =>
        (await new NatsJSContext(fixture.Nats).PublishAsync(TenantOpsJetStreamSubjects.Commands(host.Service).Subject,
            JsonSerializer.SerializeToUtf8Bytes(command, command.GetType(), NssWire.Json),
            headers: new() { [NssWire.TypeHeader] = command.GetType().Name })).EnsureSuccess();

    /// <summary>
    /// Flattens the preflight report into 'code:severity' pairs in report order, so tests can
    /// compare one string.
    /// </summary>
    private static async Task<string> ChecksAsync(TestHost host, TransferJobContext job)
    {
        var done = await host.SendAsync(new PreflightCommand { CommandId = Guid.NewGuid(), Job = job });
        var report = done.Result!.Value.Deserialize<PreflightReport>(NssWire.Json)!;
        return string.Join(" ", report.Checks.Select(check => $"{check.Code}:{check.Severity}"));
    }

    private static async Task<string> VerifyAsync(TestHost host, TransferJobContext job)
    {
        var done = await host.SendAsync(new VerifyCommand { CommandId = Guid.NewGuid(), Job = job });
        var report = done.Result!.Value.Deserialize<VerifyReport>(NssWire.Json)!;
        // Steps are sorted by name so the string does not depend on the order the report lists
        // them.
        return string.Join(" ", report.Steps.OrderBy(step => step.Step).Select(step => $"{step.Step}:{step.SourceRows}/{step.TargetRows}/{step.Matches}"));
    }

    /// <summary>
    /// Reads the 'steps' array in result order and prints the chosen counters joined by '/'. By
    /// default these are inserted/updated/skipped, so a step with 3 inserts prints
    /// 'departments:3/0/0'.
    /// </summary>
    private static string Steps(JsonElement result, params string[] counts)
    {
        counts = counts.Length > 0 ? counts : ["inserted", "updated", "skipped"];
        return string.Join(" ", result.GetProperty("steps").EnumerateArray().Select(step =>
            step.GetProperty("step").GetString() + ":" + string.Join("/", counts.Select(count => step.GetProperty(count).GetInt64()))));
    }
}
