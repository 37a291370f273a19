/*
 * The shared fixture that runs local PostgreSQL and NATS, answers endpoint-profile requests from
 * an in-memory map, and builds service hosts. DatabaseAsync creates a throwaway database and
 * registers its name as a profile, so Job can refer to databases by name. HostAsync registers a
 * host with short intervals, a shiftable clock and a recording cache reset. TestHost then sends
 * commands and collects events. Profile servicing starts in InitializeAsync and stops in
 * DisposeAsync, before the NATS connection is closed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.Messaging.TenantOps.Events;
using Elladex.Messaging.TenantOps.Models;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.Nats;
using Elladex.TenantTransfer.Database;
using Elladex.TenantTransfer.Example;
using Elladex.TenantTransfer.Freeze;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using Npgsql;
using TenantOps;

namespace Elladex.TenantTransfer.Tests;

/// <summary>
/// Ties the collection name used by the test classes to a single shared fixture instance.
/// </summary>
[CollectionDefinition(nameof(TransferFixture))]
public sealed class TransferCollection : ICollectionFixture<TransferFixture>;

/// <summary>
/// PostgreSQL and nats-server on loopback (scripts/services.sh), the tenant-ops stand-in's profile server, and
/// hosts built the way a microservice builds them.
/// </summary>
public sealed class TransferFixture : IAsyncLifetime
{
    /// <summary>
    /// Environment variables can override both endpoints. The default PostgreSQL connection has no
    /// database, and DatabaseAsync appends one.
    /// </summary>
    public static readonly string Pg = Environment.GetEnvironmentVariable("ELLADEX_TT_PG")
        ?? "Host=127.0.0.1;Port=55432;Username=postgres";

    /// <summary>
    /// Read from the test output directory. It holds the example tables the tests seed and count.
    /// </summary>
    public static readonly string Schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));

    /// <summary>
    /// Cancelled in DisposeAsync to stop the profile server loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    public NatsConnection Nats { get; } = new(NatsOpts.Default with
    {
        Url = Environment.GetEnvironmentVariable("ELLADEX_TT_NATS") ?? "nats://127.0.0.1:4222"
    });

    /// <summary>
    /// The answers the profile server gives, keyed by profile name. Tests may add or replace
    /// entries while hosts are running.
    /// </summary>
    public ConcurrentDictionary<string, GetTransferEndpointResponse> Profiles { get; } = new();

    public async Task InitializeAsync() => await ProfileServer.StartAsync(Nats, Profiles, _stop.Token);

    public async Task DisposeAsync()
    {
        // The profile server is stopped before the connection it uses is disposed.
        await _stop.CancelAsync();
        await Nats.DisposeAsync();
    }

    /// <summary>A fresh database, with the given SQL run in it; also served as a profile of its own name.</summary>
    public async Task<string> DatabaseAsync(string? sql = null)
    {
        // 16 lowercase hex characters after 'tt_' make a name that works unquoted in CREATE
        // DATABASE.
        var name = "tt_" + Guid.NewGuid().ToString("N")[..16];
        await ExecAsync(Pg, $"CREATE DATABASE {name}");
        var connectionString = $"{Pg};Database={name}";
        if (sql is not null)
            await ExecAsync(connectionString, sql);
        Profiles[name] = new GetTransferEndpointResponse { ConnectionString = connectionString, CacheSeconds = 60 };
        return connectionString;
    }

    /// <summary>
    /// The database name doubles as the profile name that DatabaseAsync registered.
    /// </summary>
    public static string Profile(string connectionString) => new NpgsqlConnectionStringBuilder(connectionString).Database!;

    public static async Task ExecAsync(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    public static async Task<T> ScalarAsync<T>(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        // An unboxing cast, so T must match the type Npgsql returns. count(*) comes back as long,
        // which is why callers pass 1L. A SQL NULL gives null for string and throws for value
        // types.
        return (T)(await command.ExecuteScalarAsync())!;
    }

    /// <summary>A host of a fresh service on its own database (or the given one), started unless told not to.</summary>
    public async Task<TestHost> HostAsync(string? database = null, Action<IServiceCollection>? services = null,
        bool start = true)
    {
        database ??= await DatabaseAsync();
        // A unique service name gives every host its own command subjects, so hosts sharing one
        // NATS server do not receive each other's commands.
        var service = "svc" + Guid.NewGuid().ToString("N")[..10];
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Short intervals keep the tests fast. FreezeTests relies on the 10-second InstanceTtl and
        // the 2-second DrainTimeout, and CommandTests relies on the one-minute CommandTimeout
        // being shorter than its 10-minute stale start.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["TenantTransfer:ConnectionString"] = database,
            ["TenantTransfer:Service"] = service,
            ["TenantTransfer:CommandTimeout"] = "00:01:00",
            ["TenantTransfer:InstanceTtl"] = "00:00:10",
            ["TenantTransfer:HeartbeatInterval"] = "00:00:00.5",
            ["TenantTransfer:FreezePollInterval"] = "00:00:00.2",
            ["TenantTransfer:DrainTimeout"] = "00:00:02",
        });
        builder.Services.AddNss(Nats.Opts.Url);
        builder.Services.AddTenantTransfer<TestParticipant>(builder.Configuration);
        // Registered after AddTenantTransfer, so GetRequiredService resolves the shiftable
        // TestClock.
        builder.Services.AddSingleton<TimeProvider, TestClock>();
        builder.Services.AddSingleton<RecordingCacheReset>();
        // The interface is mapped to the same singleton, so tests can read the recorded calls
        // through RecordingCacheReset.
        builder.Services.AddSingleton<ITransferCacheReset>(provider => provider.GetRequiredService<RecordingCacheReset>());
        // Runs last, so a test's own registrations override the ones above.
        services?.Invoke(builder.Services);
        var host = new TestHost(builder.Build(), service, database, this);
        if (start)
            await host.Host.StartAsync();
        return host;
    }

    /// <summary>
    /// With no companies, the scope covers all companies. With no target, the job names only the
    /// source, as Purge-mode Verify and freeze jobs need. Endpoints are referred to by database
    /// name.
    /// </summary>
    public static TransferJobContext Job(string source, string? target = null, Guid[]? companies = null,
        Guid? jobId = null, int generation = 1, TransferMode mode = TransferMode.Migrate,
        TransferJobOptions? options = null) => new()
    {
        JobId = jobId ?? Guid.NewGuid(),
        Generation = generation,
        Mode = mode,
        Scope = new TransferScope { AllCompanies = companies is null, CompanyIds = companies ?? [] },
        Source = new TransferEndpointRef { Profile = Profile(source) },
        Target = target is null ? null : new TransferEndpointRef { Profile = Profile(target) },
        Options = options ?? new TransferJobOptions(),
    };
}

public sealed class TestHost(IHost host, string service, string database, TransferFixture fixture) : IAsyncDisposable
{
    public IHost Host { get; } = host;

    public string Service { get; } = service;

    public string Database { get; } = database;

    /// <summary>
    /// Each event line received while sending a command, in arrival order. It is appended under a
    /// lock on the list.
    /// </summary>
    public List<string> Events { get; } = [];

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>Sends the command with the tenant-ops stand-in and returns its completed event.</summary>
    public async Task<CommandCompletedEvent> SendAsync(TransferCommandBase command, bool control = false)
    {
        // The service reads the command's type from a 'type' property added to the JSON.
        var json = JsonSerializer.SerializeToNode(command, command.GetType(), NssWire.Json)!.AsObject();
        json["type"] = command.GetType().Name;
        // The timeout stops a command that never completes from hanging the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        return await CommandSender.SendAsync(fixture.Nats, Service, json, control, line =>
        {
            lock (Events) Events.Add(line);
        }, timeout.Token);
    }

    public async ValueTask DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
    }
}

/// <summary>The example service's participant; a copy can be held until cancelled, and the host can be left out.</summary>
public sealed class TestParticipant(ITransferConnectionFactory connections, TransferTableCopier copier)
    : ExampleParticipant(connections, copier)
{
    /// <summary>
    /// When set, the next table copy completes this source and then blocks until the command is
    /// cancelled.
    /// </summary>
    public TaskCompletionSource? Held { get; set; }

    /// <summary>
    /// Read by Participates, so a test can switch the participant out of a running host.
    /// </summary>
    public bool Participating { get; set; } = true;

    protected override bool Participates(TransferJobContext job) => Participating;

    protected override async Task<Persistence.StepJournalEntry> CopyTableAsync(
        Participants.TransferExecutionContext context, NpgsqlConnection source, NpgsqlConnection target,
        Participants.TransferTable table, CopyCommand command, CancellationToken ct)
    {
        // Task.Delay with an infinite timeout ends only when ct is cancelled, and then it throws,
        // so the copy finishes as cancelled.
        if (Held is { } held)
        {
            held.TrySetResult();
            await Task.Delay(Timeout.Infinite, ct);
        }

        return await base.CopyTableAsync(context, source, target, table, command, ct);
    }
}

/// <summary>
/// Adds Offset to the real UTC time, letting tests age heartbeats without waiting.
/// </summary>
public sealed class TestClock : TimeProvider
{
    public TimeSpan Offset { get; set; }

    public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Offset;
}

public sealed class RecordingCacheReset : ITransferCacheReset
{
    /// <summary>
    /// One entry per reset, in call order. The company ids are copied into an array when recorded.
    /// </summary>
    public List<(Guid[] Companies, bool AllCompanies)> Calls { get; } = [];

    public Task ResetAsync(IReadOnlyCollection<Guid> companyIds, bool allCompanies, CancellationToken ct)
    {
        Calls.Add((companyIds.ToArray(), allCompanies));
        return Task.CompletedTask;
    }
}
