/*
 * Holds one list line: list id, item, store filler, date and time, quantity, price, cost, flags, a
 * rebate amount and an update timestamp. icld_list_id has the same int type as ICLH.iclh_list_id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;


namespace AlveTro.Common.Models.EpicorCompass
{
    public class ICLD
    {
        public int icld_list_id { get; set; }
        public string icld_item { get; set; }
        public string icld_store_filler { get; set; }
        public NullableDateTime icld_date { get; set; }
        /// <summary>
        /// Unlike the transaction times in GCD and GLTRXFIL, this time is nullable, so a missing
        /// time reads null rather than 0.
        /// </summary>
        public int? icld_time { get; set; }
        public decimal? icld_quantity { get; set; }
        public decimal? icld_price { get; set; }
        public decimal? icld_cost { get; set; }
        public string? icld_special_add_flag { get; set; }
        public string? icld_count_finalized_flag { get; set; }
        public string? icld_vrdp_rebate_item_flag { get; set; }
        public decimal? icld_vrdp_rebate_amount { get; set; }
        public NullableDateTime icld_db_update_datetime { get; set; }
    }
}
