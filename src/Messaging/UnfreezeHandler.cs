/*
 * Lifts the freeze a job placed. On a forced request it first fences the job's generation and
 * stops its run. It then unfreezes every company recorded as frozen by the job, has each cache
 * reset handler clear caches for them, and reports completion.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Elladex.Messaging.Services;
using Elladex.Messaging.TenantOps.Commands;
using Elladex.Nats.Models;
using Elladex.TenantTransfer.Execution;
using Elladex.TenantTransfer.Freeze;
using Elladex.TenantTransfer.Persistence;

namespace Elladex.TenantTransfer.Messaging;

/// <summary>Исполнение решения координатора о снятии блокировки данных переноса.</summary>
internal sealed class UnfreezeHandler(
    TenantFreeze freeze,
    TransferInboxStore store,
    TransferRunRegistry registry,
    TransferEventPublisher publisher,
    IEnumerable<ITransferCacheReset> cacheResets,
    IOptions<TenantTransferOptions> options,
    ILogger<JetStreamHandlerBase<UnfreezeCommand>> logger) : JetStreamHandlerBase<UnfreezeCommand>(logger)
{
    protected override async Task<HandleResult> ProcessAsync(BaseMessage<UnfreezeCommand> context,
        CancellationToken ct = default)
    {
        var command = context.Content;
        var job = command.Job;
        // Принудительное снятие: поколение задачи отсекается, её исполнение останавливается.
        if (command.Force)
        {
            await store.FenceAsync(job.JobId, job.Generation, cancel: true, ct);
            // The stop result is ignored, so a forced unfreeze continues even if the run did not
            // stop within DrainTimeout.
            await registry.CancelJobAsync(job.JobId, job.Generation, options.Value.DrainTimeout);
            Logger.LogWarning("TenantTransfer: ручное снятие блокировки задачи {JobId}", job.JobId);
        }
        // Companies come from the job's freeze records, not from the command's scope, so the list
        // may contain the TenantFreeze.AllCompanies marker.
        var companies = await freeze.GetFrozenByJobAsync(job.JobId, ct);
        await freeze.UnfreezeAsync(companies, job.JobId, ct);
        // После снятия блокировки кеши сбрасываются по компаниям задачи.
        var realCompanies = companies.Where(companyId => companyId != TenantFreeze.AllCompanies).ToList();
        // Each reset receives the real company ids without the marker, plus a flag that is true
        // when the marker was among the frozen entries.
        foreach (var cacheReset in cacheResets)
            await cacheReset.ResetAsync(realCompanies,
                companies.Contains(TenantFreeze.AllCompanies), ct);
        await publisher.CompletedAsync(command, null, ct);
        return HandleResult.Ack;
    }
}
