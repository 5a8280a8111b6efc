/*
 * Carries the outcome of processing one mailbox file: its identity, the number of records imported
 * and the optional main-table update result.
 */
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.DTO;
using AlveTro.Models;

namespace AlveTro.Helper
{
    public class ProcessMailboxFileResult
    {
        /// <summary>
        /// Read straight from the identity on each access, so it reflects whatever the identity
        /// holds at that moment.
        /// </summary>
        public DRAVEZAMailboxItem? DRAVEZAMailboxItem => DRAVEZAMailboxFileIdentity.DRAVEZAMailboxItem;

        public ProcessMailboxFileResult(DRAVEZAMailboxFileIdentity dravezaMailboxFileIdentity)
        {
            DRAVEZAMailboxFileIdentity = dravezaMailboxFileIdentity;
        }

        public DRAVEZAMailboxFileIdentity DRAVEZAMailboxFileIdentity { get; }

        public int RecordsImported { get; set; }

        public DRAVEZAMailboxUpdateMainTableFromImportResult? DRAVEZAMailboxUpdateMainTableFromImportResult { get; set; }
    }
}
