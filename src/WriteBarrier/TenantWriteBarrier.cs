/*
 * Gates writes to a company's data on the freeze state from ITenantFreeze, either as a plain check
 * or as a disposable write scope the caller holds while writing. Single-company methods delegate
 * to freeze.TryBeginWriteAsync, and return a no-op scope when RequestWriteContext already reports
 * the company as held. The throwing variants turn a null scope into TenantFrozenException.
 * Multi-company methods go through OpenManyAsync, which takes every scope or none and wraps them
 * in one composite. The filtering helpers query IsFrozenAsync for each distinct id and log the
 * frozen ones.
 */
using Microsoft.Extensions.Logging;
using Elladex.ErrorHandling.Exceptions;
using Elladex.TenantTransfer.Freeze;

namespace Elladex.TenantTransfer.WriteBarrier;

// Барьер записи: запись данных компании разрешена только когда компания не заморожена
// на время переноса. Построен поверх ITenantFreeze.

internal sealed class TenantWriteBarrier : ITenantWriteBarrier
{
    private readonly ITenantFreeze freeze;
    private readonly ILogger<TenantWriteBarrier> logger;

    public TenantWriteBarrier(ITenantFreeze freeze, ILogger<TenantWriteBarrier> logger)
    {
        this.freeze = freeze;
        this.logger = logger;
    }

    public ValueTask<bool> IsFrozenAsync(Guid companyId, CancellationToken ct = default) =>
        freeze.IsFrozenAsync(companyId, ct);

    /// <summary>
    /// This only checks at the moment of the call and takes no write scope, so it does not stop a
    /// freeze from starting afterwards.
    /// </summary>
    public async Task EnsureNotFrozenAsync(Guid companyId, CancellationToken ct = default)
    {
        if (await freeze.IsFrozenAsync(companyId, ct))
        {
            logger.LogInformation(
                "Работа по компании {CompanyId} отложена: компания заморожена на время переноса",
                companyId);
            throw new TenantFrozenException(companyId);
        }
    }

    public async ValueTask<IDisposable> BeginWriteAsync(Guid companyId, CancellationToken ct = default)
    {
        return await TryBeginWriteAsync(companyId, ct) ?? throw new TenantFrozenException(companyId);
    }

    public async ValueTask<IDisposable> TryBeginWriteAsync(Guid companyId, CancellationToken ct = default)
    {
        // Если текущий заход уже удерживает запись этой компании, повторный захват не нужен.
        if (RequestWriteContext.IsHeld(companyId))
        {
            // Disposing the shared no-op instance does nothing, so the scope that is already held
            // stays with its outer owner.
            return NoopWrite.Instance;
        }

        var write = await freeze.TryBeginWriteAsync(companyId, ct);
        if (write is null)
        {
            logger.LogInformation(
                "Запись данных компании {CompanyId} не выполнена: компания заморожена на время переноса",
                companyId);
        }

        // Null here means the company is frozen; callers of this Try variant must handle it,
        // unlike callers of BeginWriteAsync.
        return write;
    }

    public async ValueTask<IDisposable> BeginWriteManyAsync(
        IEnumerable<Guid> companyIds, CancellationToken ct = default)
    {
        var (write, frozenCompanyId) = await OpenManyAsync(companyIds, ct);
        return write ?? throw new TenantFrozenException(frozenCompanyId);
    }

    public async ValueTask<IDisposable> TryBeginWriteManyAsync(
        IEnumerable<Guid> companyIds, CancellationToken ct = default)
    {
        var (write, _) = await OpenManyAsync(companyIds, ct);
        return write;
    }

    public async Task<IReadOnlySet<Guid>> FrozenAmongAsync(
        IEnumerable<Guid> companyIds, CancellationToken ct = default)
    {
        var frozen = new HashSet<Guid>();
        // Ids are checked one at a time after Distinct, and the frozen set is logged once as a
        // whole.
        foreach (var companyId in companyIds.Distinct())
        {
            if (await freeze.IsFrozenAsync(companyId, ct))
            {
                frozen.Add(companyId);
            }
        }

        if (frozen.Count > 0)
        {
            logger.LogInformation(
                "Фоновая работа пропускает замороженные на время переноса компании {CompanyIds}", frozen);
        }

        return frozen;
    }

    public async Task<IReadOnlyList<Guid>> FilterNotFrozenAsync(
        IEnumerable<Guid> companyIds, CancellationToken ct = default)
    {
        var distinct = companyIds.Distinct().ToList();
        var frozen = await FrozenAmongAsync(distinct, ct);
        // When nothing is frozen, the deduplicated list itself is returned; otherwise first-seen
        // order is kept, so [A, B, A, C] with B frozen gives [A, C].
        return frozen.Count == 0 ? distinct : distinct.Where(companyId => !frozen.Contains(companyId)).ToList();
    }

    // Захватывает скоп записи для каждой компании, кроме удерживаемой текущим заходом
    // (см. RequestWriteContext), всё или ничего: при первой замороженной компании уже
    // взятые скопы освобождаются.
    private async ValueTask<(IDisposable write, Guid frozenCompanyId)> OpenManyAsync(
        IEnumerable<Guid> companyIds, CancellationToken ct)
    {
        var writes = new List<IDisposable>();
        try
        {
            // The sort key is false only for AllCompanies, and false sorts first, so its scope is
            // taken before any single company; ids [A, AllCompanies, A] are processed as
            // AllCompanies, then A.
            foreach (var companyId in companyIds
                         .Distinct()
                         .OrderBy(companyId => companyId != ITenantWriteBarrier.AllCompanies))
            {
                if (RequestWriteContext.IsHeld(companyId))
                {
                    // A held company gets no new scope and is left out of the composite.
                    continue;
                }

                var write = await freeze.TryBeginWriteAsync(companyId, ct);
                if (write is null)
                {
                    logger.LogInformation(
                        "Запись данных нескольких компаний не выполнена: компания {CompanyId} заморожена на время переноса",
                        companyId);
                    DisposeAll(writes);
                    // The null scope tells a Try caller that the whole batch failed, and the id
                    // feeds the exception thrown in BeginWriteManyAsync.
                    return (null!, companyId);
                }

                writes.Add(write);
            }

            return (new CompositeWrite(writes), Guid.Empty);
        }
        catch
        {
            // Any failure, including cancellation through ct, releases the scopes taken so far
            // before the exception is rethrown.
            DisposeAll(writes);
            throw;
        }
    }

    private static void DisposeAll(List<IDisposable> writes)
    {
        foreach (var write in writes)
        {
            write.Dispose();
        }

        // Clearing the list means a second call, such as a repeated CompositeWrite.Dispose,
        // releases nothing twice.
        writes.Clear();
    }

    private sealed class CompositeWrite : IDisposable
    {
        /// <summary>
        /// This is the same list built by OpenManyAsync, which hands over ownership of its scopes.
        /// </summary>
        private List<IDisposable> writes;

        public CompositeWrite(List<IDisposable> writes) => this.writes = writes;

        public void Dispose() => DisposeAll(writes);
    }

    private sealed class NoopWrite : IDisposable
    {
        public static readonly NoopWrite Instance = new();

        public void Dispose()
        {
        }
    }
}
