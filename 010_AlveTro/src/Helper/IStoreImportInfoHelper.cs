/*
 * Describes one store's import state as settable counters, dates, names and flags, with the
 * nullable PriorLastUpdateInSql allowing no prior value, plus callbacks for each processed block,
 * an exception, or an informational message.
 */
using AlveTro.Common.Models;

namespace AlveTro.Helper;

public interface IStoreImportInfoHelper
{
    int BlocksToProcess { get; set; }
    bool Excluded { get; set; }
    string FileName { get; set; }
    bool ImportINSuccess { get; set; }
    DateTime LastDateUpdated { get; set; }
    DateTime? PriorLastUpdateInSql { get; set; }
    bool ProcessDeletedItems { get; set; }
    string StoreMySqlTableName { get; set; }
    string StoreNumber { get; set; }
    MySqlStoreDetail MySqlStoreDetail { get; set; }
    int SkusToProcessCount { get; set; }
    void BlockProcessed(int block, int count, TimeSpan elapsed, DateTime maxDate);
    void Exception(Exception ex);
    void LogInformation(string message);
}
