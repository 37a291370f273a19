using System.Collections.Immutable;

namespace Elladex.TenantTransfer.WriteBarrier;

/// <summary>
/// Компании, запись которых уже удерживает текущий запрос: повторный захват внутри запроса не
/// нужен и не блокируется заморозкой.
/// </summary>
public static class RequestWriteContext
{
    private static readonly AsyncLocal<ImmutableHashSet<Guid>?> Held = new();

    /// <summary>Удерживает ли текущий запрос запись компании.</summary>
    public static bool IsHeld(Guid companyId) => Held.Value?.Contains(companyId) == true;

    /// <summary>
    /// Отмечает компанию удерживаемой текущим запросом (после начала его записи); Dispose снимает
    /// отметку.
    /// </summary>
    public static IDisposable Hold(Guid companyId)
    {
        var previous = Held.Value;
        Held.Value = (previous ?? []).Add(companyId);
        return new Release(previous);
    }

    private sealed class Release(ImmutableHashSet<Guid>? previous) : IDisposable
    {
        public void Dispose() => Held.Value = previous;
    }
}
