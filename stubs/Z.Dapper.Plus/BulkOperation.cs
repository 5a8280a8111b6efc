// Stand-in for Z.BulkOperations (ZZZ Projects), not the real library. The real package is not
// served here. This file holds BulkOperation and BulkOperation<T> with only the members AlveTro
// calls. It does the real work on Microsoft.Data.SqlClient:
//   - BulkInsert: SqlBulkCopy straight into the destination table.
//   - BulkMerge: SqlBulkCopy into a session temp table shaped like the destination, then one MERGE
//     on the key columns (update the matched rows, insert the rest).
// Identifiers are quoted with [ ]; no value is ever written into SQL text.
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Data.SqlClient;

namespace Z.BulkOperations;

/// <summary>
/// Bulk insert or merge of a DataTable, a sequence of DataRows or a sequence of entities into one
/// SQL Server table. Without ColumnMappings, source names are matched to destination columns by
/// name (case-insensitive) and source members with no matching column are left out.
/// </summary>
public class BulkOperation : IDisposable
{
    private readonly DbConnection connection;

    public BulkOperation(DbConnection connection)
    {
        this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
    }

    public string DestinationTableName { get; set; } = string.Empty;

    /// <summary>Rows sent per batch; 0 sends the whole source as one batch.</summary>
    public int BatchSize { get; set; }

    /// <summary>Seconds for each bulk copy and for the MERGE; 0 or less keeps the driver's default.</summary>
    public int BatchTimeout { get; set; }

    /// <summary>Milliseconds to wait between two batches.</summary>
    public int BatchDelayInterval { get; set; }

    /// <summary>Merge only: when false, a source holding the same key twice fails; when true, the last row for a key wins.</summary>
    public bool AllowDuplicateKeys { get; set; }

    /// <summary>Merge only: when false, primary key columns that are not merge keys are not updated.</summary>
    public bool AllowUpdatePrimaryKeys { get; set; }

    /// <summary>Merge key as source names, separated by ';' or ','.</summary>
    public string? AutoMapKeyName { get; set; }

    public ColumnMappingCollection ColumnMappings { get; } = new ColumnMappingCollection();

    /// <summary>Merge key as destination column names; takes precedence over the other key settings.</summary>
    public List<string>? ColumnPrimaryKeyNames { get; set; }

    public DbTransaction? Transaction { get; set; }

    /// <summary>Merge only: when false, the temp table gets a clustered index on the key columns before the MERGE.</summary>
    public bool DisableTemporaryTableClusteredIndex { get; set; }

    /// <summary>Insert: source values go into identity columns.</summary>
    public bool InsertKeepIdentity { get; set; }

    /// <summary>Merge: inserted rows keep the source values of identity columns.</summary>
    public bool MergeKeepIdentity { get; set; }

    /// <summary>Accepts a DataTable, a sequence of DataRows or a sequence of entities.</summary>
    public Task BulkInsertAsync(object dataSource)
        => new BulkWriter(this).InsertAsync(BulkSource.From(dataSource));

    /// <summary>Accepts a DataTable, a sequence of DataRows or a sequence of entities.</summary>
    public Task BulkMergeAsync(object dataSource)
        => new BulkWriter(this).MergeAsync(BulkSource.From(dataSource), KeySourceNames());

    /// <summary>Merge key as source names, from AutoMapKeyName.</summary>
    internal virtual IReadOnlyList<string> KeySourceNames()
        => string.IsNullOrWhiteSpace(AutoMapKeyName)
            ? Array.Empty<string>()
            : AutoMapKeyName.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    internal DbConnection Connection => connection;

    public void Dispose()
    {
        // The connection and transaction belong to the caller, so nothing is released here.
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Typed bulk operation over entities of type T (public readable properties are the source
/// members).
/// </summary>
public class BulkOperation<T> : BulkOperation
{
    public BulkOperation(DbConnection connection) : base(connection)
    {
    }

    /// <summary>Merge key, e.g. <c>x => new { x.Store, x.Sku }</c> or <c>x => x.Id</c>.</summary>
    public Expression<Func<T, object>>? AutoMapKeyExpression { get; set; }

    public Task BulkInsertAsync(IEnumerable<T> items)
        => new BulkWriter(this).InsertAsync(BulkSource.FromEntities(typeof(T), items));

    /// <summary>Synchronous insert; runs the same work off the calling thread's context and waits for it.</summary>
    public void BulkInsert(IEnumerable<T> items)
        => Task.Run(() => BulkInsertAsync(items)).GetAwaiter().GetResult();

    public Task BulkMergeAsync(IEnumerable<T> items)
        => new BulkWriter(this).MergeAsync(BulkSource.FromEntities(typeof(T), items), KeySourceNames());

    internal override IReadOnlyList<string> KeySourceNames()
        => AutoMapKeyExpression == null ? base.KeySourceNames() : MemberNames(AutoMapKeyExpression.Body);

    private static IReadOnlyList<string> MemberNames(Expression body)
    {
        body = StripConvert(body);
        if (body is NewExpression newExpression)
        {
            // new { a = x.A, x.B }: the source member of each argument names the key; an argument
            // that is not a plain member falls back to the anonymous member's name.
            var names = new List<string>();
            for (int i = 0; i < newExpression.Arguments.Count; i++)
            {
                if (StripConvert(newExpression.Arguments[i]) is MemberExpression member)
                    names.Add(member.Member.Name);
                else if (newExpression.Members != null)
                    names.Add(newExpression.Members[i].Name);
            }
            return names;
        }
        if (body is MemberExpression single)
            return new[] { single.Member.Name };
        throw new NotSupportedException("AutoMapKeyExpression must select members, e.g. x => new { x.A, x.B }.");
    }

    private static Expression StripConvert(Expression expression)
    {
        while (expression is UnaryExpression unary && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
            expression = unary.Operand;
        return expression;
    }
}

/// <summary>Explicit source-to-destination column mappings.</summary>
public sealed class ColumnMappingCollection
{
    private readonly List<(string Source, string Destination)> items = new();

    public void Add(string sourceName, string destinationName)
    {
        items.Add((sourceName, destinationName));
    }

    internal IReadOnlyList<(string Source, string Destination)> Items => items;
}

/// <summary>
/// The rows of a source as values ready for SqlBulkCopy, with their names and column types.
/// </summary>
internal sealed class BulkSource
{
    public required IReadOnlyList<string> Names { get; init; }
    public required IReadOnlyList<Type> Types { get; init; }
    public required IEnumerable<object?[]> Rows { get; init; }

    public static BulkSource From(object dataSource)
    {
        switch (dataSource)
        {
            case null:
                throw new ArgumentNullException(nameof(dataSource));
            case DataTable table:
                return FromRows(table.Columns, table.Rows.Cast<DataRow>());
            case IEnumerable<DataRow> rows:
                {
                    var list = rows as IReadOnlyList<DataRow> ?? rows.ToList();
                    return list.Count == 0
                        ? new BulkSource { Names = Array.Empty<string>(), Types = Array.Empty<Type>(), Rows = Array.Empty<object?[]>() }
                        : FromRows(list[0].Table.Columns, list);
                }
        }

        var elementType = dataSource.GetType().GetInterfaces()
            .Append(dataSource.GetType())
            .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            .Select(i => i.GetGenericArguments()[0])
            .FirstOrDefault()
            ?? throw new NotSupportedException($"Bulk source of type {dataSource.GetType()} is not supported.");
        return FromEntities(elementType, (System.Collections.IEnumerable)dataSource);
    }

    private static BulkSource FromRows(DataColumnCollection columns, IEnumerable<DataRow> rows)
    {
        var dataColumns = columns.Cast<DataColumn>().ToArray();
        return new BulkSource
        {
            Names = dataColumns.Select(c => c.ColumnName).ToArray(),
            Types = dataColumns.Select(c => c.DataType).ToArray(),
            Rows = rows.Select(r => dataColumns.Select(c => (object?)r[c]).ToArray()),
        };
    }

    public static BulkSource FromEntities(Type entityType, System.Collections.IEnumerable items)
    {
        var properties = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .ToArray();
        var getters = properties.Select(Getter).ToArray();
        return new BulkSource
        {
            Names = properties.Select(p => p.Name).ToArray(),
            Types = properties.Select(p => BulkValues.ColumnType(p.PropertyType)).ToArray(),
            Rows = items.Cast<object?>().Select(item =>
            {
                var values = new object?[getters.Length];
                for (int i = 0; i < getters.Length; i++)
                    values[i] = BulkValues.ToBulkValue(item == null ? null : getters[i](item), properties[i].PropertyType);
                return values;
            }),
        };
    }

    private static Func<object, object?> Getter(PropertyInfo property)
    {
        var instance = Expression.Parameter(typeof(object), "x");
        var body = Expression.Convert(Expression.Property(Expression.Convert(instance, property.DeclaringType!), property), typeof(object));
        return Expression.Lambda<Func<object, object?>>(body, instance).Compile();
    }
}

/// <summary>Turns member values into values SqlBulkCopy accepts.</summary>
internal static class BulkValues
{
    private static readonly HashSet<Type> Simple = new()
    {
        typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
        typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal), typeof(string),
        typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(byte[]),
    };

    public static Type ColumnType(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t.IsEnum) return Enum.GetUnderlyingType(t);
        if (t == typeof(char)) return typeof(string);
        return Simple.Contains(t) ? t : typeof(object);
    }

    public static object ToBulkValue(object? value, Type declaredType)
    {
        if (value == null || value is DBNull) return DBNull.Value;
        var t = value.GetType();
        if (t.IsEnum) return Convert.ChangeType(value, Enum.GetUnderlyingType(t));
        if (value is char c) return c.ToString();
        if (Simple.Contains(t)) return value;
        if (global::Dapper.SqlMapper.HasTypeHandler(t) || global::Dapper.SqlMapper.HasTypeHandler(declaredType))
        {
            // A type Dapper writes through a registered handler is written the same way here.
#pragma warning disable CS0618
            global::Dapper.SqlMapper.LookupDbType(global::Dapper.SqlMapper.HasTypeHandler(t) ? t : declaredType, "bulk", false, out var handler);
#pragma warning restore CS0618
            if (handler != null)
            {
                var parameter = new SqlParameter();
                handler.SetValue(parameter, value);
                return parameter.Value ?? DBNull.Value;
            }
        }
        return value.ToString() ?? (object)DBNull.Value;
    }
}
