/*
 * Declares the example service's tables for the TableTransferParticipant base, each with its own
 * settings, and names one table that is left out together with its reason text.
 */
using Elladex.TenantTransfer.Database;
using Elladex.TenantTransfer.Participants;

namespace Elladex.TenantTransfer.Example;

/// <summary>Участник переноса примера: таблицы из schema.sql.</summary>
public class ExampleParticipant(ITransferConnectionFactory connections, TransferTableCopier copier)
    : TableTransferParticipant(connections, copier)
{
    /// <summary>
    /// Each entry carries only the settings it needs, for example notes with a user id column and a
    /// since column, and currencies with a key column.
    /// </summary>
    public override IReadOnlyList<TransferTable> Tables { get; } =
    [
        new() { Name = "departments" },
        new() { Name = "notes", UserIdColumns = ["author_id"], SinceColumn = "created_at" },
        new() { Name = "currencies", Scope = TransferTableScope.Global, KeyColumns = ["code"] },
        new() { Name = "audit_log", Scope = TransferTableScope.PurgeOnly },
    ];

    /// <summary>
    /// The value is the reason text for the skipped table; sessions does not appear in Tables.
    /// </summary>
    public override IReadOnlyDictionary<string, string> SkippedTables { get; } =
        new Dictionary<string, string> { ["sessions"] = "Сессии входа не переносятся" };
}
