/*
 * Setup tests: concurrent schema migration, resolving endpoint profiles and opening connections,
 * and the coverage check between a database model and a participant's tables. Two hosts started
 * together on one database must apply the schema once. The resolver caches profile answers until a
 * profile-changed message arrives, and a profile marked current connects to the host's own
 * database. Coverage needs no database, so it is tested on a participant built directly.
 */
using Elladex.Messaging.TenantOps.Requests;
using Elladex.Nats;
using Elladex.TenantTransfer.Coverage;
using Elladex.TenantTransfer.Database;
using Elladex.TenantTransfer.Participants;
using Elladex.Messaging.TenantOps;
using Npgsql;
using static Elladex.TenantTransfer.Tests.TransferFixture;

namespace Elladex.TenantTransfer.Tests;

[Collection(nameof(TransferFixture))]
public sealed class SetupTests(TransferFixture fixture)
{
    [Fact]
    public async Task TwoInstancesStartingTogetherApplyTheSchemaOnce()
    {
        var database = await fixture.DatabaseAsync();
        var hosts = await Task.WhenAll(fixture.HostAsync(database, start: false), fixture.HostAsync(database, start: false));
        await Task.WhenAll(hosts.Select(host => host.Host.StartAsync()));

        // The two hosts start at the same time, yet only one migration record is written.
        Assert.Equal(1L, await ScalarAsync<long>(database, "SELECT count(*) FROM tenant_transfer_schema_migrations WHERE version = '0001_initial'"));
        // The underscores are escaped so LIKE matches them literally. Six transfer tables, besides
        // the migrations table, must exist.
        Assert.Equal(6L, await ScalarAsync<long>(database,
            "SELECT count(*) FROM information_schema.tables WHERE table_name LIKE 'tenant\\_transfer\\_%' AND table_name <> 'tenant_transfer_schema_migrations'"));
        foreach (var host in hosts)
            await host.DisposeAsync();
    }

    [Fact]
    public async Task EndpointsAreCachedDroppedOnProfileChangeAndCurrentStandUsesOwnConnection()
    {
        await using var host = await fixture.HostAsync();
        var resolver = host.Get<ITransferEndpointResolver>();
        var profile = "p" + Guid.NewGuid().ToString("N");
        fixture.Profiles[profile] = new GetTransferEndpointResponse { ConnectionString = "Host=first", CacheSeconds = 60 };
        Assert.Equal("Host=first", (await resolver.ResolveAsync(profile, default)).ConnectionString);
        fixture.Profiles[profile] = new GetTransferEndpointResponse { ConnectionString = "Host=second", CacheSeconds = 60 };
        // CacheSeconds is 60, so the changed answer is not seen yet and the cached first value is
        // returned.
        Assert.Equal("Host=first", (await resolver.ResolveAsync(profile, default)).ConnectionString);

        // A ProfileChanged message drops the cached entry, and the next resolve fetches the second
        // connection string.
        await fixture.Nats.PublishAsync(TenantOpsNatsSubjects.ProfileChanged.Subject,
            NssWire.Serialize(new ProfileChangedMessage { Profile = profile }), headers: NssWire.Headers<ProfileChangedMessage>());
        await FreezeTests.WaitAsync(async () => (await resolver.ResolveAsync(profile, default)).ConnectionString == "Host=second");

        // A profile marked IsCurrent has no connection string. Opening it connects to the host's
        // own database.
        fixture.Profiles[profile + "-current"] = new GetTransferEndpointResponse { IsCurrent = true };
        await using (var connection = await host.Get<ITransferConnectionFactory>().OpenAsync(profile + "-current", default))
        {
            Assert.Equal(Profile(host.Database), connection.Database);
            var settings = new NpgsqlConnectionStringBuilder(connection.ConnectionString);
            Assert.True(settings.NoResetOnClose);
            Assert.Equal(0, settings.MaxAutoPrepare);
            Assert.Equal(60, settings.CommandTimeout);
        }

        // An unknown profile makes the resolve throw, and the message carries the profile server's
        // not-found text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => resolver.ResolveAsync("unknown-" + profile, default));
        Assert.Contains("не найден", error.Message);
    }

    [Fact]
    public void CoverageFindsModelTablesNotCoveredAndParticipantTablesNotInModel()
    {
        // Coverage only reads the participant's table list, so no connection factory is passed.
        var participant = new TestParticipant(null!, new TransferTableCopier());

        // Of the model tables, only users is uncovered, and it is reported once despite being
        // listed twice. The participant accounts for sessions.
        Assert.Equal(["users"], TransferCoverage.FindUncovered(["notes", "users", "sessions", "users", "departments"], participant));
        // The participant's own tables that are missing from the model are reported. The extra
        // list below excludes audit_log from that report.
        Assert.Equal(["audit_log", "currencies"], TransferCoverage.FindUnknown(["departments", "notes", "sessions"], participant));
        Assert.Equal(["currencies"], TransferCoverage.FindUnknown(["departments", "notes", "sessions"], participant, ["audit_log"]));
    }
}
