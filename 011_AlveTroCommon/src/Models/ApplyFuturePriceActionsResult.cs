/*
 * Outcome of applying future price actions: an update count, an exception slot, a
 * target-SKU-missing flag and a second record counter.
 */
using System;

namespace AlveTro.Common.Models
{
    public class ApplyFuturePriceActionsResult
    {
        public int RecordsUpdated { get; set; } = 0;

        public Exception Exception { get; set; } = null;
        public bool TargetSkuNotFound { get; set; } = false;
        public int RecordWithFPChangeFromCP { get; set; } = 0;
    }
}
