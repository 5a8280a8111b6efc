// Stand-in for Dapper.FastCrud, not the real library: the statement option builders AlveTro names,
// with only the members it calls (Where and WithParameters on the ranged select builder; the
// standard builder is only passed through, so it has no members).
namespace Dapper.FastCrud.Configuration.StatementOptions.Builders;

/// <summary>Options for single-entity statements (insert, update, delete).</summary>
public interface IStandardSqlStatementOptionsBuilder<TEntity>
{
}

/// <summary>Options for a select of many rows.</summary>
public interface IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>
{
    /// <summary>
    /// SQL placed after WHERE, e.g. <c>$"GroupID = {id}"</c>. Every interpolated value is sent as
    /// a parameter, never written into the SQL text.
    /// </summary>
    IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity> Where(FormattableString whereClause);

    /// <summary>Values for the @names used in the WHERE clause (an anonymous object or DynamicParameters).</summary>
    IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity> WithParameters(object parameters);
}
