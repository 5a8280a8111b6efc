/*
 * Inspects an exception and its inner exceptions for errors from either of two MySQL client
 * libraries. It can return the first nonzero error number, whether any such exception is present,
 * or whether the failure is a command timeout.
 */
using MySql.Data.MySqlClient;

namespace AlveTro.Common.Helper;

public static class MySqlErrorHelper
{
    public static int GetErrorNumber(Exception ex)
    {
        // A MySQL exception whose Number is 0 does not end the search; recursion continues into
        // its inner exception, and 0 is returned when no exception carries a number.
        return ex switch
        {
            null => 0,
            MySql.Data.MySqlClient.MySqlException msEx when msEx.Number != 0 => msEx.Number,
            MySqlConnector.MySqlException msEx when msEx.Number != 0 => msEx.Number,

            _ => ex.InnerException != null ? GetErrorNumber(ex.InnerException) : 0
        };
    }

    public static bool IsMySqlException(Exception ex)
    {
        return ex switch
        {
            null => false,
            MySql.Data.MySqlClient.MySqlException => true,
            MySqlConnector.MySqlException => true,
            _ => ex.InnerException != null && IsMySqlException(ex.InnerException)
        };
    }

    /// <summary>
    /// True when the failure, or any exception inside it, is a command timeout.
    /// </summary>
    public static bool IsCommandTimeout(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException!)
        {
            if (current is TimeoutException)
            {
                return true;
            }

            if (current is MySqlConnector.MySqlException msex && (int)msex.ErrorCode == -1)
            {
                return true;
            }

            // A text match still catches a timeout that is wrapped in an exception of another
            // type.
            if (current.Message?.Contains("Command Timeout expired", StringComparison.OrdinalIgnoreCase) == true)
            {
                return true;
            }
        }

        return false;
    }
}
