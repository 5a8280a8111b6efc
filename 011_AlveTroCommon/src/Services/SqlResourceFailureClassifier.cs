/*
 * Maps SQL Server error numbers to resource-failure kinds and searches an exception chain for the
 * first number that maps. Both the Find method and the exception overload of Classify rely on the
 * number table in the integer overload, so a number added there is recognised everywhere.
 */
namespace AlveTro.Common.Services;

public static class SqlResourceFailureClassifier
{
    public static SqlResourceFailureKind Classify(int sqlErrorNumber)
    {

        return sqlErrorNumber switch
        {
            701 or 802 or 8645 or 8651 => SqlResourceFailureKind.OutOfMemory,
            9002 => SqlResourceFailureKind.LogFull,
            1101 or 1105 => SqlResourceFailureKind.DataFileFull,
            1827 => SqlResourceFailureKind.ExpressSizeLimit,
            _ => SqlResourceFailureKind.None
        };
    }

    public static SqlResourceFailureKind Classify(Exception exception)
    {
        return Find(exception).Kind;
    }

    public static (SqlResourceFailureKind Kind, int SqlErrorNumber) Find(Exception exception)
    {

        // Walks from the outer exception inward through InnerException, and the first match other
        // than None is returned.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // Each aggregated exception is searched recursively in order, and a match returns
            // early; otherwise the walk goes on to the aggregate's own InnerException.
            if (current is AggregateException aggregateException)
            {
                foreach (var inner in aggregateException.InnerExceptions)
                {
                    var result = Find(inner);
                    if (result.Kind == SqlResourceFailureKind.None) continue;
                    return result;
                }
            }

            if (current is not Microsoft.Data.SqlClient.SqlException sqlException) continue;

            // Individual errors are checked before the exception's own Number, so errors 50000
            // then 9002 yield (LogFull, 9002).
            foreach (Microsoft.Data.SqlClient.SqlError sqlError in sqlException.Errors)
            {
                var sqlErrorKind = Classify(sqlError.Number);
                if (sqlErrorKind == SqlResourceFailureKind.None) continue;
                return (sqlErrorKind, sqlError.Number);
            }

            var kind = Classify(sqlException.Number);
            if (kind == SqlResourceFailureKind.None) continue;
            return (kind, sqlException.Number);
        }

        // The number 0 comes with None when nothing in the chain matched.
        return (SqlResourceFailureKind.None, 0);
    }
}
