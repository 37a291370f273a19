using Elladex.Messaging.TenantOps.Commands;
using Elladex.Messaging.TenantOps.Models;
using Elladex.TenantTransfer.Persistence;

namespace Elladex.TenantTransfer.Participants;

/// <summary>
/// Состояние участника во время своего шага: команда с её задачей и окно по времени учёта,
/// вместе с журналом шагов и отчётом о ходе, которые нужны любому участнику.
/// </summary>
public sealed class TransferExecutionContext
{
    /// <summary>
    /// Journal access goes through this context so every step lookup and record is keyed by the
    /// command's own CommandId, never another command's.
    /// </summary>
    private readonly TransferInboxStore _store;
    /// <summary>
    /// Arguments are step name, processed rows and total rows; total is null when the count is not
    /// known.
    /// </summary>
    private readonly Func<string, long, long?, CancellationToken, Task> _reportProgress;

    internal TransferExecutionContext(TransferCommandBase command, TransferInboxStore store,
        Func<string, long, long?, CancellationToken, Task> reportProgress)
    {
        // Job, Since and Filter are all computed from Command on each read, so they always reflect
        // this one command.
        Command = command;
        _store = store;
        _reportProgress = reportProgress;
    }

    /// <summary>Команда, с которой шаг получил участник.</summary>
    public TransferCommandBase Command { get; }

    /// <summary>Задача переноса из команды.</summary>
    public TransferJobContext Job => Command.Job;

    /// <summary>
    /// Окно по времени учёта: часть данных копируется не вся, а начиная с этого момента. Когда
    /// учёт не переносится вовсе, окна нет.
    /// </summary>
    public DateTimeOffset? Since => Job.Options.CopyTechMonitoring
        ? Job.Options.TechMonitoringSince
        : null;

    /// <summary>Отбор строк: компании задачи и окно по времени учёта сведены в одно.</summary>
    public TableFilterContext Filter => new(Job, Since);

    /// <summary>Сообщить о ходе шага.</summary>
    public Task ReportProgressAsync(string step, long processed, long? totalRows = null,
        CancellationToken ct = default) =>
        _reportProgress(step, processed, totalRows, ct);

    /// <summary>
    /// Уже сделанный шаг этой команды в журнале или null, если шаг ещё не записан.
    /// </summary>
    public Task<StepJournalEntry?> FindCompletedStepAsync(string step, CancellationToken ct) =>
        _store.FindStepAsync(Command.CommandId, step, ct);

    /// <summary>Записать сделанный шаг этой команды в журнал.</summary>
    public Task RecordStepAsync(string step, StepJournalEntry entry, CancellationToken ct) =>
        _store.RecordStepAsync(Command.CommandId, step, entry, ct);
}
