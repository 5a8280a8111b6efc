/*
 * Carries retail values for an item and store pair as settable properties that mirror SQL columns.
 * The numeric amounts are nullable decimals, so an absent price stays null instead of 0.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class AVP
    {
        public string avp_item { get; set; } // nvarchar(24)
        public string avp_store { get; set; } // nvarchar(6)
        public decimal? avp_regular_retail { get; set; } // numeric(13,4)
        public string avp_level_code { get; set; } // nvarchar(2)
        /// <summary>
        /// Each numeric(13,4) column allows 9 digits before the point and 4 after, e.g.
        /// 123456789.1234. The C# decimal is wider, so that limit applies only at the database.
        /// </summary>
        public decimal? avp_ertl_checklist_retail { get; set; } // numeric(13,4)
        public decimal? avp_ertl_level1_retail { get; set; } // numeric(13,4)
        public decimal? avp_ertl_level2_retail { get; set; } // numeric(13,4)
        public decimal? avp_ertl_msu_retail { get; set; } // numeric(13,4)
        public string avp_catalog_sku { get; set; } // nvarchar(30)
        public NullableDateTime avp_db_update_datetime { get; set; } // datetime                                                                  
    }
}
