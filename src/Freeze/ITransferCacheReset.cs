namespace Elladex.TenantTransfer.Freeze;

/// <summary>Сбрасывает кэши сервисов, зависящих от переноса.</summary>
public interface ITransferCacheReset
{
    /// <summary>Сбрасывает кэши для компаний или для всех компаний.</summary>
    Task ResetAsync(IReadOnlyCollection<Guid> companyIds, bool allCompanies, CancellationToken ct);
}
