/*
 * Builds a CREATE TABLE statement from a DataTable's schema. Each column becomes one bracketed
 * line with its mapped SQL type and its nullability.
 */
using System;
using System.Data;
using System.Text;

namespace AlveTro.Helper;

public static class DataTableSQLHelper
{
    public static string GenerateCreateTableSql(DataTable table)
    {
        StringBuilder sb = new StringBuilder();
        // The table name is inserted as it is, without brackets, while column names get brackets.
        sb.AppendLine($"CREATE TABLE {table.TableName} (");

        for (int i = 0; i < table.Columns.Count; i++)
        {
            DataColumn column = table.Columns[i];
            sb.Append($"    [{column.ColumnName}] {GetSqlType(column.DataType)}");

            if (!column.AllowDBNull)
            {
                sb.Append(" NOT NULL");
            }
            else
            {
                sb.Append(" NULL");
            }

            // Every column except the last gets a trailing comma, so the column list ends cleanly
            // before ");".
            if (i < table.Columns.Count - 1)
            {
                sb.Append(",");
            }

            sb.AppendLine();
        }

        sb.AppendLine(");");
        return sb.ToString();
    }
    /// <summary>
    /// Any type not listed throws ArgumentException, for example Guid or Char. Int16 maps to INT,
    /// and Single and Double map to DECIMAL(18,2), so values with more than two decimal places lose
    /// precision.
    /// </summary>
    private static string GetSqlType(Type type)
    {
        return Type.GetTypeCode(type) switch
        {
            TypeCode.Boolean => "BIT",
            TypeCode.Byte => "TINYINT",
            TypeCode.Int16 => "INT",
            TypeCode.Int32 => "INT",
            TypeCode.Int64 => "BIGINT",
            TypeCode.Single => "DECIMAL(18,2)",
            TypeCode.Double => "DECIMAL(18,2)",
            TypeCode.Decimal => "DECIMAL(18,2)",
            TypeCode.DateTime => "DATETIME",
            TypeCode.String => "NVARCHAR(MAX)",
            _ => throw new ArgumentException($"Unsupported data type: {type}")
        };
    }

}
