/*
 * Collects one entry per main table saying whether a target SKU was found there and how many SKUs
 * were updated, then derives totals and a one-line log message from those entries. Callers add
 * entries through SetTargetSkuFound or SetSkuNotFound. Every derived property is recomputed from
 * the list on each read, so nothing is cached and later additions show up at once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlveTro.Common.Models
{
    public class ApplyFuturePriceSetToSkuResult
    {
        /// <summary>
        /// Entries are only appended, never merged: reporting the same table twice gives two
        /// entries, and the name appears twice in the message.
        /// </summary>
        public List<SetToSkuMainTableResult> SetToSkuMainTableResults { get; set; }
           = new List<SetToSkuMainTableResult>();

        private readonly string targetSku;
        public ApplyFuturePriceSetToSkuResult(string targetSku)
        { 
            this.targetSku = targetSku;
        }

        public string TargetSku
        {
            get { return targetSku; }
        }


        /// <summary>
        /// Example: tables A and B found and C not found give "Sku X was Found in [A, B],Not Found
        /// in [C]"; with no entries the result is an empty string.
        /// </summary>
        public string LogMessage
        {
            get
            {
                var sb = new StringBuilder();

                // Add "Found in [Table1,Table2,...]" if there are tables where the target SKU was found
                if (!string.IsNullOrEmpty(foundInTables))
                {
                    sb.Append($"Found in [{foundInTables}]");
                }

                // Add "Not Found in [Table3,Table4,...]" if there are tables where the target SKU wasn't found
                if (!string.IsNullOrEmpty(notFoundInTables))
                {
                    if (sb.Length > 0) sb.Append(",");
                    sb.Append($"Not Found in [{notFoundInTables}]");
                }

                // Combine everything into the final log message
                if (sb.Length > 0)
                {
                    return $"Sku {targetSku} was {sb}";
                }

                return string.Empty;  // Fallback in case there are no tables with results
            }
        }

        private string foundInTables
        {
            get
            {
                return string.Join(", ", SetToSkuMainTableResults
                    .Where(x => x.TargetSkuFound)
                    .Select(x => x.mainTableName)
                    .ToList());
            }
        }

        private string notFoundInTables
        {
            get
            {
                return string.Join(", ", SetToSkuMainTableResults
                    .Where(x => !x.TargetSkuFound)
                    .Select(x => x.mainTableName)
                    .ToList());
            }
        }

        /// <summary>
        /// Only entries marked as found are summed; for example, found entries with 3 and 5 updates
        /// plus one not-found entry give 8.
        /// </summary>
        public int SkusUpdated
        { 
            get
            {
                return SetToSkuMainTableResults
                    .Where(x => x.TargetSkuFound)
                    .Sum(x => x.SkusUpdated);
            }
        
        }

        /// <summary>
        /// False when the list is empty or when every table reported not found.
        /// </summary>
        public bool TargetSkuFound
        { 
            get
            {
                return SetToSkuMainTableResults.Any(x => x.TargetSkuFound);
            }
        }


        public void SetSkuNotFound(string mainTableName)
        {
            SetToSkuMainTableResults.Add(new SetToSkuMainTableResult()
            {
                mainTableName = mainTableName,
                TargetSkuFound = false
            });
        }


        public void SetTargetSkuFound(string mainTableName, int recordsUpdated)
        {
            SetToSkuMainTableResults.Add(new SetToSkuMainTableResult()
            {
                mainTableName = mainTableName,
                SkusUpdated = recordsUpdated,
                TargetSkuFound = true
            });
        }
    }
}
