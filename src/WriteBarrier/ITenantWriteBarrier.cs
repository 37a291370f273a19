namespace Elladex.TenantTransfer.WriteBarrier;

/// <summary>
/// Барьер записи для кода сервиса: запись данных компании разрешена, только пока компания не
/// заморожена на время переноса.
/// </summary>
public interface ITenantWriteBarrier
{
    /// <summary>Метка заморозки всего сервиса, а не отдельной компании.</summary>
    static readonly Guid AllCompanies = new("ffffffff-ffff-ffff-ffff-ffffffffffff");

    /// <summary>Заморожена ли компания.</summary>
    ValueTask<bool> IsFrozenAsync(Guid companyId, CancellationToken ct = default);

    /// <summary>Бросает TenantFrozenException, если компания заморожена.</summary>
    Task EnsureNotFrozenAsync(Guid companyId, CancellationToken ct = default);

    /// <summary>Начинает запись по компании или бросает TenantFrozenException.</summary>
    ValueTask<IDisposable> BeginWriteAsync(Guid companyId, CancellationToken ct = default);

    /// <summary>Начинает запись по компании; null — компания заморожена.</summary>
    ValueTask<IDisposable> TryBeginWriteAsync(Guid companyId, CancellationToken ct = default);

    /// <summary>Начинает запись по всем компаниям или ни по одной, бросая TenantFrozenException.</summary>
    ValueTask<IDisposable> BeginWriteManyAsync(IEnumerable<Guid> companyIds, CancellationToken ct = default);

    /// <summary>Начинает запись по всем компаниям или ни по одной; null — одна из них заморожена.</summary>
    ValueTask<IDisposable> TryBeginWriteManyAsync(IEnumerable<Guid> companyIds, CancellationToken ct = default);

    /// <summary>Замороженные компании из перечня.</summary>
    Task<IReadOnlySet<Guid>> FrozenAmongAsync(IEnumerable<Guid> companyIds, CancellationToken ct = default);

    /// <summary>Компании перечня без замороженных и повторов.</summary>
    Task<IReadOnlyList<Guid>> FilterNotFrozenAsync(IEnumerable<Guid> companyIds, CancellationToken ct = default);
}
