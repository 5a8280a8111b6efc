/*
 * Tallies the output of a merge. Each SQLMergeQueryResult pairs an action name with its row count,
 * and SQLMergeQueryResults reads off the counts for DELETE, INSERT and UPDATE.
 */
using System.Collections.Generic;
using System.Linq;


using Newtonsoft.Json;

using AlveTro.Common.Helper;

namespace AlveTro.Helper;

public class SQLMergeQueryResult
{
    #region Properties

    public int CountPerChange { get; set; }

    public string Change { get; set; } = string.Empty;

    #endregion Properties
}

public class SQLMergeQueryResults
{
    #region Properties

    public int Deleted
    {
        get
        {
            return GetResultValue("DELETE");
        }
    }

    public int Inserted
    {
        get
        {
            return GetResultValue("INSERT");
        }
    }

    public List<SQLMergeQueryResult> Results { get; set; }

    public int Updateded
    {
        get
        {
            return GetResultValue("UPDATE");
        }
    }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Returns the count of the first entry whose Change equals the action exactly, with case
    /// mattering, and a null list or no match gives 0. For example, Results holding only INSERT=4
    /// gives Deleted 0 and Inserted 4.
    /// </summary>
    private int GetResultValue(string RESULT)
    {
        if (Results != null)
        {
            SQLMergeQueryResult? SQL = Results.Where(x => x.Change == RESULT).FirstOrDefault();
            if (SQL != null)
            {
                return SQL.CountPerChange;
            }
        }
        return 0;
    }

    #endregion Methods
}
