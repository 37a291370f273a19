namespace Elladex.TenantTransfer.Persistence;

/// <summary>
/// Запись журнала пройденных шагов: число вставленных, обновлённых и
/// пропущенных строк; ключ — command_id и имя шага.
/// </summary>
public sealed record StepJournalEntry(long Inserted, long Updated, long Skipped);
