/*
 * Builds the WHERE text and the quoted column list for export queries, writing company ids and the
 * since bound into the SQL as literals.
 */
using System.Globalization;
using Elladex.TenantTransfer.Participants;

namespace Elladex.TenantTransfer.Database;

/// <summary>
/// WHERE для выгрузки. Фильтр по компаниям выполняется в SQL, а не после чтения строк:
/// иначе выгружались бы все компании исходной базы.
/// </summary>
internal static class TransferSql
{
    public static string Where(TransferTable table, TableFilterContext filter)
    {
        var clauses = new List<string>();

        // Global tables and all-company jobs skip this; otherwise the {companies} placeholder
        // becomes an array literal.
        if (table.Scope != TransferTableScope.Global && !filter.Job.Scope.AllCompanies)
        {
            var expression = table.CompanyFilter.Replace("{companies}", CompaniesLiteral(filter.Job.Scope.CompanyIds), StringComparison.Ordinal);
            clauses.Add($"({expression})");
        }

        if (table.SinceColumn is { } since && filter.Since is { } value)
        {
            // The bound is written in UTC to microseconds with an explicit +00 offset, so the
            // session time zone cannot shift it.
            clauses.Add($"{DatabaseInspector.Quote(since)} >= '{value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)}+00'::timestamptz");
        }

        return clauses.Count == 0 ? "TRUE" : string.Join(" AND ", clauses);
    }

    public static string CompaniesLiteral(IEnumerable<Guid> companyIds)
    {
        var quoted = companyIds.Select(id => $"'{id:D}'").ToList();
        // Two ids give ARRAY['…','…']::uuid[], and the cast keeps an empty list a typed empty
        // array.
        return quoted.Count == 0 ? "ARRAY[]::uuid[]" : $"ARRAY[{string.Join(",", quoted)}]::uuid[]";
    }

    public static string ColumnList(IEnumerable<string> columns)
    {
        return string.Join(", ", columns.Select(DatabaseInspector.Quote));
    }
}
