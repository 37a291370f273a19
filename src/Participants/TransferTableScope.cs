namespace Elladex.TenantTransfer.Participants;

/// <summary>Область действия таблицы при переносе.</summary>
public enum TransferTableScope
{
    /// <summary>
    /// Company tables are filtered by the company being transferred.
    /// </summary>
    Company,
    Global,
    PurgeOnly
}
