using Elladex.Messaging.TenantOps.Commands;
using Elladex.Messaging.TenantOps.Models;

namespace Elladex.TenantTransfer.Participants;

/// <summary>Сервис, вносящий свой вклад в перенос компании.</summary>
public interface ITransferParticipant
{
    /// <summary>Выполняет предварительную проверку переноса.</summary>
    Task<PreflightReport> PreflightAsync(TransferExecutionContext context, CancellationToken ct);

    /// <summary>Готовит приём данных по команде подготовки.</summary>
    Task<PrepareReport> PrepareAsync(TransferExecutionContext context, PrepareCommand command, CancellationToken ct);

    /// <summary>Копирует данные по команде копирования.</summary>
    Task<CopyResult> CopyAsync(TransferExecutionContext context, CopyCommand command, CancellationToken ct);

    /// <summary>Сверяет перенесённое на цели с источником.</summary>
    Task<VerifyReport> VerifyAsync(TransferExecutionContext context, VerifyCommand command, CancellationToken ct);

    /// <summary>Очищает перенесённые данные по команде очистки.</summary>
    Task PurgeAsync(TransferExecutionContext context, PurgeCommand command, CancellationToken ct);
}
