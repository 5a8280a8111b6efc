/*
 * Declares builders that return SQL text for selecting, updating and filtering main tables,
 * including a step query from a filter dictionary and a future-price condition.
 */
using System.Collections.Generic;

namespace AlveTro.Services
{
    using Common.Models;
    using Common.Models.EntitiesOld;
    using Common.Enums;

    public interface ISelectionService
    {
        /// <summary>
        /// Unlike the other builders, this returns Result&lt;string&gt; rather than a plain string;
        /// marginSnapshotRequest is optional.
        /// </summary>
        Result<string> GetFuturePriceEqualsSQL(string mainTableName, List<string> futurePriceActionList, string plusMinusAction, bool noDecreases, PointOfSaleSystemTypeEnum pointOfSaleSystemType, MarginSnapshotRequest marginSnapshotRequest = null);
        string Select_MainTableSQL(string mainTableName, List<string> fields = null);
        string StepQuerySQL(Dictionary<string, List<string>> filterListDictionary, string filterKey, System.Type filterType, string tableNameOrAlias);
        string UpdateTableSQL(string tableName);
        string WhereMainTableSQL(Dictionary<string, List<string>> inFilterList, string tableNameOrAlias = "");
    }
}
