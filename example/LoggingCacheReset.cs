/*
 * Fills the cache reset hook of the example with a single log entry and clears nothing.
 */
using Elladex.TenantTransfer.Freeze;
using Microsoft.Extensions.Logging;

namespace Elladex.TenantTransfer.Example;

/// <summary>Сброс кешей примера: только пишет в лог.</summary>
public sealed class LoggingCacheReset(ILogger<LoggingCacheReset> logger) : ITransferCacheReset
{
    public Task ResetAsync(IReadOnlyCollection<Guid> companyIds, bool allCompanies, CancellationToken ct)
    {
        logger.LogInformation("Сброс кешей: компании {CompanyIds}, все компании: {AllCompanies}", companyIds, allCompanies);
        // Completes at once, so the caller never waits on this reset.
        return Task.CompletedTask;
    }
}
