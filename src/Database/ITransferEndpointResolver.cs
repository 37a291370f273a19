namespace Elladex.TenantTransfer.Database;

/// <summary>Разрешает логический профиль в подключаемый адрес *-pg.</summary>
public interface ITransferEndpointResolver
{
    /// <summary>Возвращает актуальный адрес для профиля.</summary>
    Task<ResolvedEndpoint> ResolveAsync(string profile, CancellationToken ct);

    /// <summary>Сбрасывает кэш адреса профиля.</summary>
    void Invalidate(string profile);
}
