/*
 * Plain holder for a database name, table name, nullable process id and primary key string.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class ActLocks
    {
        public string db_name { get; set; } // nvarchar(128)

        public string tbl_name { get; set; } // nvarchar(128)

        public int? proc_id { get; set; } // int

        public string primary_key { get; set; } // nvarchar(4000)
    }
}
