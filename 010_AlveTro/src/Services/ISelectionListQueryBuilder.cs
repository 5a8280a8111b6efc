/*
 * Builds SQL text: a union query for one field across main tables, and a merge of a select into a
 * named selection list.
 */
using System.Collections.Generic;

namespace AlveTro.Services
{
    public interface ISelectionListQueryBuilder
    {
        string BuildUnionQuery(List<string> mainTableNames, string fieldName, SelectionListQueryOptions options);
        string BuildMergeQuery(string selectSql, string selectionListName);
    }
}
