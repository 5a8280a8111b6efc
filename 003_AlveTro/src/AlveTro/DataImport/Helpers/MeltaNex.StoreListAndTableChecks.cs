using System.Text;

namespace AlveTro.DataImport.Helpers;

public static partial class MeltaNex
{
    /// <summary>
    /// Distinct store numbers of an import table, one row per [Store] value (NULL included, which
    /// callers skip).
    /// </summary>
    public static string StoreListFromImportTableSQL(string tableName)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"SELECT [Store] FROM [{EscapeSqlIdentifier(tableName)}] ");
        sb.AppendLine("GROUP BY [Store] ");
        return sb.ToString();
    }

    /// <summary>
    /// Returns a single row: 1 when a user table of that name exists, else 0.
    /// </summary>
    public static string TableExistsEquals1SQL(string tableName)
    {
        // The name is a bracketed identifier inside an N'' literal: brackets are doubled for the
        // identifier, then quotes for the literal.
        return $"SELECT CASE WHEN OBJECT_ID(N'[{EscapeSqlLiteral(EscapeSqlIdentifier(tableName))}]', 'U') IS NOT NULL THEN 1 ELSE 0 END ";
    }

    /// <summary>
    /// Empties a user table when it exists; nothing happens when it does not.
    /// </summary>
    public static string TruncateTableIfExistsSQL(string tableName)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"IF OBJECT_ID(N'[{EscapeSqlLiteral(EscapeSqlIdentifier(tableName))}]', 'U') IS NOT NULL ");
        sb.AppendLine($"\tTRUNCATE TABLE [{EscapeSqlIdentifier(tableName)}]; ");
        return sb.ToString();
    }

    /// <summary>
    /// Records a store in the StoresToProcess queue, one row per store: an existing row gets the
    /// new mapping name and date, otherwise a row is added. The queue is created first if absent.
    /// Parameters: @StoreNumber, @MappingName, @CurrentDate.
    /// </summary>
    public static string UpdateStoresToProcessSQL()
    {
        StringBuilder sb = new StringBuilder(CreateStoresToProcessTable());
        sb.AppendLine("UPDATE [dbo].[StoresToProcess] ");
        sb.AppendLine("SET [MappingName] = @MappingName, ");
        sb.AppendLine("\t[CreateDate] = @CurrentDate ");
        sb.AppendLine("WHERE [StoreNumber] = @StoreNumber ");
        // @@ROWCOUNT must be read right after the UPDATE.
        sb.AppendLine("IF @@ROWCOUNT = 0 ");
        sb.AppendLine("BEGIN ");
        sb.AppendLine("\tINSERT INTO [dbo].[StoresToProcess] ([StoreNumber], [MappingName], [CreateDate]) ");
        sb.AppendLine("\tVALUES (@StoreNumber, @MappingName, @CurrentDate) ");
        sb.AppendLine("END ");
        return sb.ToString();
    }
}
