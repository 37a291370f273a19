using Elladex.TenantTransfer.Participants;

namespace Elladex.TenantTransfer.Coverage;

/// <summary>
/// Сверяет таблицы модели данных и таблицы участника переноса.
/// </summary>
public static class TransferCoverage
{
    /// <summary>Возвращает таблицы модели, которые участник ни переносит, ни пропускает.</summary>
    public static IReadOnlyList<string> FindUncovered(
        IEnumerable<string> modelTables,
        TableTransferParticipant participant)
    {
        var covered = participant.Tables
            .Select(table => table.Name)
            .Concat(participant.SkippedTables.Keys)
            .ToHashSet(StringComparer.Ordinal);

        // Null names are dropped and the list is deduplicated and sorted by ordinal order, so the
        // output is stable.
        return
        [
            .. modelTables
                .OfType<string>()
                .Distinct(StringComparer.Ordinal)
                .Where(table => !covered.Contains(table))
                .Order(StringComparer.Ordinal)
        ];
    }

    /// <summary>
    /// Возвращает таблицы участника, которых нет ни в модели, ни среди дополнительно известных таблиц.
    /// </summary>
    public static IReadOnlyList<string> FindUnknown(
        IEnumerable<string> modelTables,
        TableTransferParticipant participant,
        IEnumerable<string> nonModelTables = null)
    {
        // A participant table counts as known if it is in the model or is listed among the extra
        // tables outside the model; a null extra list is treated as empty.
        var known = modelTables
            .OfType<string>()
            .Concat(nonModelTables ?? [])
            .ToHashSet(StringComparer.Ordinal);

        return
        [
            .. participant.Tables
                .Select(table => table.Name)
                .Concat(participant.SkippedTables.Keys)
                .Where(table => !known.Contains(table))
                .Order(StringComparer.Ordinal)
        ];
    }
}
