/*
 * Holds one row of statement archive data as plain auto-properties, each named after a column
 * whose SQL type sits in its trailing comment. Date columns use NullableDateTime from the imported
 * namespace.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class ARCSTM
    {
        public string arcstmdb_customer { get; set; } // nvarchar(15)

        /// <summary>
        /// A non-nullable int, so an unset job number reads as 0 rather than null.
        /// </summary>
        public int arcstmdb_job_number { get; set; } // int

        public NullableDateTime arcstmdb_statement_date { get; set; } // date

        public string arcstmdb_archive_type { get; set; } // nvarchar(30)
        public string arcstmdb_archive_uuid { get; set; } // binary(16)
        /// <summary>
        /// numeric(20,2) allows 18 digits before the point and 2 after.
        /// </summary>
        public decimal? arcstmdb_statement_total { get; set; } // numeric(20,2)
        public string arcstmdb_statement_type { get; set; } // nvarchar(10)
        public string arcstmdb_statement_published { get; set; } // nvarchar(30)
        public NullableDateTime arcstmdb_archive_date { get; set; } // date
        public NullableDateTime arcstmdb_db_update_datetime { get; set; } // datetime                                               
    }
}
