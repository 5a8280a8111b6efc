/*
 * Holds a key, a task id, a row key and a report date; the task id is a string, so equality
 * compares exact text, case included.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class cmp_prev_reported
    {
        public int cmppr_key { get; set; }
        public string cmppr_task_guid { get; set; }
        public string cmppr_row_key { get; set; }
        public NullableDateTime cmppr_date_reported { get; set; }
    }
}
