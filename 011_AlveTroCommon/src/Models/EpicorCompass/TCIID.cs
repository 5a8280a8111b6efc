/*
 * Places a tciid_sku under a dept, class and fineline, with a group id and description, a second
 * SKU field and a database update stamp.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class TCIID
    {
        public string? tciid_sku { get; set; }

        public string? tciid_dept { get; set; }

        public string? tciid_class { get; set; }

        public string? tciid_fineline { get; set; }

        public string? tciid_group_id { get; set; }

        public string? tciid_group_desc { get; set; }

        public string? tciid_eagle_sku { get; set; }

        public NullableDateTime? tciid_db_update_datetime { get; set; }
    }
}
