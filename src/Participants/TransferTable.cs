using Elladex.Messaging.TenantOps.Models;

namespace Elladex.TenantTransfer.Participants;

/// <summary>
/// Одна таблица переноса: как её отбирать по компаниям и учёту, какие у неё ключи и какие
/// колонки ссылаются на пользователя. Это данные, а не код — новая таблица
/// добавляется строкой в перечне.
/// </summary>
public sealed class TransferTable
{
    /// <summary>Полное имя таблицы, с префиксом схемы, если не public.</summary>
    public required string Name { get; init; }

    /// <summary>Область, к которой относится таблица.</summary>
    public TransferTableScope Scope { get; init; }

    /// <summary>
    /// Условие отбора по компании. Компании передаются в параметре <c>{companies}</c>.
    /// </summary>
    public string CompanyFilter { get; init; } = "company_id = ANY({companies})";

    /// <summary>
    /// Колонка времени учёта для окна отбора. Задаётся только у таблиц, которые его поддерживают.
    /// </summary>
    public string? SinceColumn { get; init; }

    /// <summary>
    /// Условие переноса в зависимости от задачи. Когда условия нет, общие таблицы переносятся
    /// лишь при переносе всех компаний.
    /// </summary>
    public Func<TransferJobContext, bool>? When { get; init; }

    /// <summary>
    /// Переносится ли таблица в эту задачу. Если условия нет, общие таблицы переносятся лишь
    /// при переносе всех компаний, остальные — всегда.
    /// </summary>
    internal bool IsEnabled(TransferJobContext job) =>
        When?.Invoke(job) ?? (Scope != TransferTableScope.Global || job.Scope.AllCompanies);

    /// <summary>Состав первичного ключа.</summary>
    public IReadOnlyList<string> KeyColumns { get; init; } = ["id"];

    /// <summary>Колонки-ссылки на пользователя.</summary>
    public IReadOnlyList<string> UserIdColumns { get; init; } = [];
}

/// <summary>
/// Отбор строк переноса: задача и окно по времени учёта.
/// </summary>
/// <param name="Job">Задача переноса.</param>
/// <param name="Since">Начало окна по времени учёта или null, если окна нет.</param>
public sealed record TableFilterContext(TransferJobContext Job, DateTimeOffset? Since);
