namespace Elladex.TenantTransfer.Freeze;

/// <summary>Признак и механизм заморозки отдельной компании.</summary>
public interface ITenantFreeze
{
    /// <summary>Определяет, заморожена ли компания для записи.</summary>
    ValueTask<bool> IsFrozenAsync(Guid companyId, CancellationToken ct = default);

    /// <summary>Пытается начать запись по компании; освобождается через Dispose.</summary>
    ValueTask<IDisposable> TryBeginWriteAsync(Guid companyId, CancellationToken ct = default);
}
