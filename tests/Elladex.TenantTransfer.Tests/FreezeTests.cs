/*
 * Tests for the per-company write freeze: the write barrier that callers use, the instance service
 * that heartbeats and polls freeze rows, and Freeze and Unfreeze commands sent on the control
 * subject. An instance must be registered through a heartbeat before it allows writes. Freeze rows
 * are polled, open writes are drained, and each instance writes an acknowledgement, an error if
 * draining times out. A freeze command fails while any registered instance never acknowledges. The
 * helpers Release and WaitAsync let tests poll until the host is ready; CommandTests uses
 * WaitAsync as well.
 */
using Elladex.ErrorHandling.Exceptions;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.TenantTransfer.Freeze;
using Elladex.TenantTransfer.WriteBarrier;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static Elladex.TenantTransfer.Tests.TransferFixture;

namespace Elladex.TenantTransfer.Tests;

[Collection(nameof(TransferFixture))]
public sealed class FreezeTests(TransferFixture fixture)
{
    /// <summary>
    /// Random per run, so freeze rows and caches from other tests in the shared collection cannot
    /// match these companies.
    /// </summary>
    private static readonly Guid CompanyA = Guid.NewGuid(), CompanyB = Guid.NewGuid();

    [Fact]
    public async Task FreezeOnControlSubjectRefusesWritesAndFailsOnInstanceThatNeverAcknowledges()
    {
        await using var host = await fixture.HostAsync();
        var barrier = host.Get<ITenantWriteBarrier>();
        // Polls until a write for B can begin, which means this instance is registered and
        // accepting writes. Each trial write is released at once.
        await WaitAsync(async () => await barrier.TryBeginWriteAsync(CompanyB) is { } write && Release(write));

        var freeze = new FreezeCommand { CommandId = Guid.NewGuid(), Job = Job(host.Database, companies: [CompanyA]), Reason = "перенос" };
        var done = await host.SendAsync(freeze, control: true);

        Assert.True(done.Succeeded, done.Error);
        Assert.Equal(1L, await ScalarAsync<long>(host.Database,
            $"SELECT count(*) FROM tenant_transfer_freeze WHERE job_id = '{freeze.Job.JobId}' AND company_id = '{CompanyA}' AND reason = 'перенос'"));
        Assert.Null(await barrier.TryBeginWriteAsync(CompanyA));
        using (var other = await barrier.TryBeginWriteAsync(CompanyB))
            Assert.NotNull(other);

        // A registered instance that never heartbeats or acknowledges, so the next freeze cannot
        // collect every acknowledgement.
        await ExecAsync(host.Database, "INSERT INTO tenant_transfer_instances (instance_id, host) VALUES (gen_random_uuid(), 'silent-host')");
        var failed = await host.SendAsync(new FreezeCommand { CommandId = Guid.NewGuid(), Job = Job(host.Database, companies: [CompanyB]) }, control: true);

        Assert.False(failed.Succeeded);
        Assert.Contains("silent-host", failed.Error);
    }

    [Fact]
    public async Task InstanceServiceHeartbeatsDrainsOnceAcknowledgesTimeoutsAndLeavesOnStop()
    {
        // The host is built but not started. Only the first hosted service is started below, and
        // the test calls HeartbeatAsync and PollAsync itself.
        await using var host = await fixture.HostAsync(start: false);
        var hosted = host.Host.Services.GetServices<IHostedService>().ToList();
        await hosted[0].StartAsync(default);
        var service = hosted.OfType<TenantTransferInstanceService>().Single();
        var freeze = host.Get<TenantFreeze>();
        var clock = (TestClock)host.Get<TimeProvider>();

        // Before its first heartbeat, the instance refuses every write.
        Assert.Null(await freeze.TryBeginWriteAsync(CompanyA));
        await service.HeartbeatAsync(default);
        Assert.Equal(1L, await ScalarAsync<long>(host.Database,
            $"SELECT count(*) FROM tenant_transfer_instances WHERE instance_id = '{freeze.InstanceId}'"));

        var writing = await freeze.TryBeginWriteAsync(CompanyA);
        // The write for B is deliberately left open so that draining B times out.
        var stuck = await freeze.TryBeginWriteAsync(CompanyB);
        Assert.NotNull(writing);
        var jobA = Guid.NewGuid();
        var jobB = Guid.NewGuid();
        await ExecAsync(host.Database, "INSERT INTO tenant_transfer_freeze (job_id, company_id, generation) VALUES " +
            $"('{jobA}', '{CompanyA}', 3), ('{jobB}', '{CompanyB}', 1)");
        // One poll picks up both freeze rows. A's write is then refused, and draining starts for
        // each job.
        await service.PollAsync(default);
        Assert.Null(await freeze.TryBeginWriteAsync(CompanyA));
        writing!.Dispose();
        // Disposing twice must release the write only once, or the drain count for A would go
        // wrong.
        writing.Dispose();

        const string acks = "SELECT count(*) FROM tenant_transfer_freeze_ack WHERE ";
        // A drains as soon as its write is released, and its acknowledgement carries generation 3
        // and no error.
        await WaitAsync(async () => await ScalarAsync<long>(host.Database, acks + $"job_id = '{jobA}' AND generation = 3 AND error IS NULL") == 1);
        // B's write is still open, so its acknowledgement records an error naming the company once
        // the drain timeout ends.
        await WaitAsync(async () => await ScalarAsync<long>(host.Database, acks + $"job_id = '{jobB}' AND error LIKE '%{CompanyB}%'") == 1);
        // A second poll must not acknowledge the same freeze rows again, so the total stays at 2.
        await service.PollAsync(default);
        Assert.Equal(2L, await ScalarAsync<long>(host.Database, acks + "TRUE"));
        stuck!.Dispose();

        // 11 seconds is past the 10-second InstanceTtl. Seen from that clock, the last heartbeat
        // has lapsed and every company counts as frozen.
        clock.Offset = TimeSpan.FromSeconds(11);
        Assert.True(await freeze.IsFrozenAsync(Guid.NewGuid()));
        clock.Offset = TimeSpan.Zero;
        // A fresh heartbeat at the real time unfreezes again.
        await service.HeartbeatAsync(default);
        Assert.False(await freeze.IsFrozenAsync(Guid.NewGuid()));

        // After stopping, the instance refuses writes and its registration row is deleted.
        await service.StopAsync(default);
        Assert.Null(await freeze.TryBeginWriteAsync(Guid.NewGuid()));
        Assert.Equal(0L, await ScalarAsync<long>(host.Database,
            $"SELECT count(*) FROM tenant_transfer_instances WHERE instance_id = '{freeze.InstanceId}'"));
    }

    [Fact]
    public async Task UnfreezeReleasesRowsAndResetsCachesOfRealCompaniesAndAllCompanies()
    {
        await using var host = await fixture.HostAsync();
        var barrier = host.Get<ITenantWriteBarrier>();
        var companies = new FreezeCommand { CommandId = Guid.NewGuid(), Job = Job(host.Database, companies: [CompanyA, CompanyB]) };
        // Job without companies gives an all-companies scope, so any company id, even a random
        // one, becomes frozen.
        var all = new FreezeCommand { CommandId = Guid.NewGuid(), Job = Job(host.Database) };
        Assert.True((await host.SendAsync(companies, control: true)).Succeeded);
        Assert.True((await host.SendAsync(all, control: true)).Succeeded);
        Assert.True(await barrier.IsFrozenAsync(Guid.NewGuid()));

        Assert.True((await host.SendAsync(new UnfreezeCommand { CommandId = Guid.NewGuid(), Job = all.Job }, control: true)).Succeeded);
        // Lifting the all-companies freeze leaves the company freeze in place.
        Assert.False(await barrier.IsFrozenAsync(Guid.NewGuid()));
        Assert.True(await barrier.IsFrozenAsync(CompanyA));
        Assert.True((await host.SendAsync(new UnfreezeCommand { CommandId = Guid.NewGuid(), Job = companies.Job }, control: true)).Succeeded);

        Assert.Equal(0L, await ScalarAsync<long>(host.Database, "SELECT count(*) FROM tenant_transfer_freeze"));
        using (var write = await barrier.TryBeginWriteAsync(CompanyA))
            Assert.NotNull(write);
        // One cache reset per unfreeze: first an empty list with AllCompanies set, then A and B.
        // They are compared sorted because their order is not fixed.
        var calls = host.Get<RecordingCacheReset>().Calls;
        Assert.Equal(2, calls.Count);
        Assert.Equal((Array.Empty<Guid>(), true), (calls[0].Companies, calls[0].AllCompanies));
        Assert.Equal(new[] { CompanyA, CompanyB }.Order(), calls[1].Companies.Order());
        Assert.False(calls[1].AllCompanies);
    }

    [Fact]
    public async Task WriteBarrierIsAllOrNothingFiltersFrozenAndLetsTheHoldingRequestReenter()
    {
        await using var host = await fixture.HostAsync();
        var barrier = host.Get<ITenantWriteBarrier>();
        var freeze = host.Get<TenantFreeze>();
        await WaitAsync(async () => await barrier.TryBeginWriteAsync(CompanyB) is { } write && Release(write));
        // Freezes A directly with generation 1, bypassing the command path.
        await freeze.FreezeAsync([CompanyA], Guid.NewGuid(), 1, null, default);

        // A batch is all or nothing: because A is frozen, nothing is begun for B either. The drain
        // of B that follows returns, so no B write was left open.
        Assert.Null(await barrier.TryBeginWriteManyAsync([CompanyB, CompanyA]));
        await freeze.WaitDrainAsync([CompanyB], DateTimeOffset.UtcNow, default);
        // The throwing variant reports the frozen company, A, not the first one in the list.
        Assert.Equal(CompanyA, (await Assert.ThrowsAsync<TenantFrozenException>(() => barrier.BeginWriteManyAsync([CompanyB, CompanyA]).AsTask())).CompanyId);
        await Assert.ThrowsAsync<TenantFrozenException>(() => barrier.EnsureNotFrozenAsync(CompanyA));
        await barrier.EnsureNotFrozenAsync(CompanyB);
        // The frozen company is removed and the duplicate B appears only once.
        Assert.Equal([CompanyB], await barrier.FilterNotFrozenAsync([CompanyA, CompanyB, CompanyB]));
        // A batch containing the AllCompanies marker is refused here, where A is the only frozen
        // company.
        Assert.Null(await barrier.TryBeginWriteManyAsync([CompanyB, ITenantWriteBarrier.AllCompanies]));

        // While this request holds A, it may enter writes on A again, alone or in a batch, despite
        // the freeze.
        using (RequestWriteContext.Hold(CompanyA))
        {
            using var inner = await barrier.BeginWriteAsync(CompanyA);
            using var many = await barrier.BeginWriteManyAsync([CompanyA, CompanyB]);
        }

        // Once the hold is disposed, A's freeze applies again.
        await Assert.ThrowsAsync<TenantFrozenException>(() => barrier.BeginWriteAsync(CompanyA).AsTask());
    }

    /// <summary>
    /// Disposes the write and returns true, so a successful trial write can end a WaitAsync
    /// condition in one expression.
    /// </summary>
    private static bool Release(IDisposable write)
    {
        write.Dispose();
        return true;
    }

    /// <summary>
    /// Polls up to 100 times, 100 ms apart, for about 10 seconds. It then asserts the condition
    /// once more so a timeout fails the test.
    /// </summary>
    internal static async Task WaitAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100 && !await condition(); i++)
            await Task.Delay(100);
        Assert.True(await condition());
    }
}
