// Stand-in for Dapper.FastCrud, not the real library: the CRUD extension methods AlveTro calls on a
// connection (Insert, Update, Delete, Find and their async forms), doing the real work on Dapper
// for SQL Server. Table name: [Table] (with its Schema) or the class name. Key: the [Key]
// properties. [DatabaseGenerated(Identity)] properties are left out of INSERT and read back after
// it; [DatabaseGenerated(Computed)] and [NotMapped] properties are never written. Identifiers are
// quoted with [ ]; entity values and WHERE values are always parameters.
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Globalization;
using System.Reflection;
using Dapper.FastCrud.Configuration.StatementOptions.Builders;

namespace Dapper.FastCrud;

public static class DapperExtensions
{
    /// <summary>Inserts the entity; a database-generated identity key is written back to it.</summary>
    public static void Insert<TEntity>(this IDbConnection connection, TEntity entityToInsert, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
    {
        // statementOptions is never invoked in this stub's Insert, Update or Delete, unlike
        // Dapper.FastCrud, which applies options such as an attached transaction or a command
        // timeout.
        var map = EntityMap.For(typeof(TEntity));
        var (sql, hasIdentity) = map.InsertSql();
        if (hasIdentity)
            map.SetIdentity(entityToInsert!, connection.ExecuteScalar(sql, entityToInsert));
        else
            connection.Execute(sql, entityToInsert);
    }

    public static async Task InsertAsync<TEntity>(this IDbConnection connection, TEntity entityToInsert, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
    {
        var map = EntityMap.For(typeof(TEntity));
        var (sql, hasIdentity) = map.InsertSql();
        if (hasIdentity)
            map.SetIdentity(entityToInsert!, await connection.ExecuteScalarAsync(sql, entityToInsert).ConfigureAwait(false));
        else
            await connection.ExecuteAsync(sql, entityToInsert).ConfigureAwait(false);
    }

    /// <summary>Updates the row with the entity's key; false when no row has that key.</summary>
    public static bool Update<TEntity>(this IDbConnection connection, TEntity entityToUpdate, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
        => connection.Execute(EntityMap.For(typeof(TEntity)).UpdateSql(), entityToUpdate) > 0;

    public static async Task<bool> UpdateAsync<TEntity>(this IDbConnection connection, TEntity entityToUpdate, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
        => await connection.ExecuteAsync(EntityMap.For(typeof(TEntity)).UpdateSql(), entityToUpdate).ConfigureAwait(false) > 0;

    /// <summary>Deletes the rows with the entity's key; false when none had it.</summary>
    public static bool Delete<TEntity>(this IDbConnection connection, TEntity entityToDelete, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
        => connection.Execute(EntityMap.For(typeof(TEntity)).DeleteSql(), entityToDelete) > 0;

    public static async Task<bool> DeleteAsync<TEntity>(this IDbConnection connection, TEntity entityToDelete, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
        => await connection.ExecuteAsync(EntityMap.For(typeof(TEntity)).DeleteSql(), entityToDelete).ConfigureAwait(false) > 0;

    /// <summary>All rows of the entity's table, or those the Where option selects; fully read before returning.</summary>
    public static IEnumerable<TEntity> Find<TEntity>(this IDbConnection connection, Action<IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>>? statementOptions = null)
    {
        var (sql, parameters) = SelectOptions<TEntity>.Build(statementOptions);
        return connection.Query<TEntity>(sql, parameters, buffered: true);
    }

    public static async Task<IEnumerable<TEntity>> FindAsync<TEntity>(this IDbConnection connection, Action<IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>>? statementOptions = null)
    {
        var (sql, parameters) = SelectOptions<TEntity>.Build(statementOptions);
        return (await connection.QueryAsync<TEntity>(sql, parameters).ConfigureAwait(false)).AsList();
    }
}

/// <summary>The select options a Find call collects.</summary>
internal sealed class SelectOptions<TEntity> : IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>
{
    private FormattableString? where;
    private object? parameters;

    public IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity> Where(FormattableString whereClause)
    {
        where = whereClause;
        return this;
    }

    public IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity> WithParameters(object parameters)
    {
        this.parameters = parameters;
        return this;
    }

    public static (string Sql, DynamicParameters Parameters) Build(Action<IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>>? statementOptions)
    {
        var options = new SelectOptions<TEntity>();
        statementOptions?.Invoke(options);

        var dynamicParameters = new DynamicParameters();
        if (options.parameters != null)
            dynamicParameters.AddDynamicParams(options.parameters);

        var sql = EntityMap.For(typeof(TEntity)).SelectSql();
        if (options.where != null)
        {
            // Each interpolated value becomes a parameter of its own (@__fc0, @__fc1, ...).
            var names = new object[options.where.ArgumentCount];
            for (int i = 0; i < names.Length; i++)
            {
                var name = "__fc" + i.ToString(CultureInfo.InvariantCulture);
                // Every interpolated value becomes a parameter here, and format specifiers are
                // dropped. Dapper.FastCrud instead resolves {nameof(X):C} to the quoted column
                // name.
                dynamicParameters.Add(name, options.where.GetArgument(i));
                names[i] = "@" + name;
            }
            var clause = string.Format(CultureInfo.InvariantCulture, options.where.Format, names);
            if (!string.IsNullOrWhiteSpace(clause))
                sql += " WHERE " + clause;
        }
        return (sql, dynamicParameters);
    }
}

/// <summary>How an entity type maps to its table, read once per type from its attributes.</summary>
internal sealed class EntityMap
{
    private static readonly ConcurrentDictionary<Type, EntityMap> Cache = new();

    private sealed record Column(PropertyInfo Property, string Name, bool IsKey, bool IsIdentity, bool IsComputed);

    private readonly Type type;
    private readonly string table;
    private readonly List<Column> columns;
    private string? insertSql, updateSql, deleteSql, selectSql;

    private EntityMap(Type type)
    {
        this.type = type;
        var tableAttribute = type.GetCustomAttribute<TableAttribute>();
        table = tableAttribute == null
            ? Quote(type.Name)
            : (string.IsNullOrEmpty(tableAttribute.Schema) ? "" : Quote(tableAttribute.Schema) + ".") + Quote(tableAttribute.Name);

        columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .Where(p => p.GetCustomAttribute<NotMappedAttribute>() == null && IsColumnType(p.PropertyType))
            .Select(p =>
            {
                var generated = p.GetCustomAttribute<DatabaseGeneratedAttribute>()?.DatabaseGeneratedOption;
                return new Column(p,
                    p.GetCustomAttribute<ColumnAttribute>()?.Name ?? p.Name,
                    p.GetCustomAttribute<KeyAttribute>() != null,
                    generated == DatabaseGeneratedOption.Identity,
                    generated == DatabaseGeneratedOption.Computed);
            })
            .ToList();
    }

    public static EntityMap For(Type type) => Cache.GetOrAdd(type, t => new EntityMap(t));

    public (string Sql, bool HasIdentity) InsertSql()
    {
        var identity = columns.FirstOrDefault(c => c.IsIdentity);
        insertSql ??= BuildInsert(identity);
        return (insertSql, identity != null);
    }

    private string BuildInsert(Column? identity)
    {
        var written = columns.Where(c => !c.IsIdentity && !c.IsComputed).ToList();
        var sql = written.Count == 0
            ? $"INSERT INTO {table} DEFAULT VALUES"
            : $"INSERT INTO {table} ({string.Join(", ", written.Select(c => Quote(c.Name)))}) VALUES ({string.Join(", ", written.Select(c => "@" + c.Property.Name))})";
        return identity == null ? sql : sql + "; SELECT SCOPE_IDENTITY()";
    }

    public void SetIdentity(object entity, object? value)
    {
        var identity = columns.First(c => c.IsIdentity);
        if (value == null || value is DBNull) return;
        var target = Nullable.GetUnderlyingType(identity.Property.PropertyType) ?? identity.Property.PropertyType;
        identity.Property.SetValue(entity, Convert.ChangeType(value, target, CultureInfo.InvariantCulture));
    }

    public string UpdateSql()
    {
        return updateSql ??= BuildUpdate();

        string BuildUpdate()
        {
            var set = columns.Where(c => !c.IsKey && !c.IsIdentity && !c.IsComputed).ToList();
            if (set.Count == 0)
                throw new InvalidOperationException($"Entity {type.Name} has no column to update.");
            return $"UPDATE {table} SET {string.Join(", ", set.Select(c => $"{Quote(c.Name)} = @{c.Property.Name}"))} WHERE {KeyCondition()}";
        }
    }

    public string DeleteSql() => deleteSql ??= $"DELETE FROM {table} WHERE {KeyCondition()}";

    public string SelectSql() => selectSql ??=
        $"SELECT {string.Join(", ", columns.Select(c => c.Name == c.Property.Name ? Quote(c.Name) : $"{Quote(c.Name)} AS {Quote(c.Property.Name)}"))} FROM {table}";

    private string KeyCondition()
    {
        var keys = columns.Where(c => c.IsKey).ToList();
        if (keys.Count == 0)
            throw new InvalidOperationException($"Entity {type.Name} has no [Key] property.");
        return string.Join(" AND ", keys.Select(c => $"{Quote(c.Name)} = @{c.Property.Name}"));
    }

    private static readonly HashSet<Type> SimpleTypes = new()
    {
        typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
        typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal), typeof(string), typeof(char),
        typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(byte[]),
        typeof(DateOnly), typeof(TimeOnly),
    };

    /// <summary>Plain values, enums and types Dapper has a handler for; other properties (navigations, lists) are not columns.</summary>
    private static bool IsColumnType(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t.IsEnum || SimpleTypes.Contains(t) || SqlMapper.HasTypeHandler(t);
    }

    private static string Quote(string identifier) => "[" + identifier.Replace("]", "]]") + "]";
}
