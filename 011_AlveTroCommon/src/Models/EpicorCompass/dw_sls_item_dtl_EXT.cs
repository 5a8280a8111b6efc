/*
 * Adds loyalty point values to a dw_sls_item_dtl line. It repeats that class's first six
 * properties with identical names and types, so the two can be matched on those values.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_sls_item_dtl_EXT
    {
        public NullableDateTime dwsi_transaction_date { get; set; }
        public string dwsi_transaction_time { get; set; }
        public string dwsi_store { get; set; }
        public string dwsi_transaction { get; set; }
        public int dwsi_reference_no { get; set; }
        public string dwsi_tally_flag { get; set; }
        public int? dwsiext_loyalty_points_earned { get; set; }
        public int? dwsiext_loyalty_plan_id { get; set; }
        public NullableDateTime dwsiext_loyalty_date_calculated { get; set; }
        /// <summary>
        /// The two bool? values are three-state, so a test such as == true treats null the same as
        /// false.
        /// </summary>
        public bool? dwsiext_loyalty_bonus_eligible { get; set; }
        public int? dwsiext_loyalty_bonus_points { get; set; }
        public int? dwsiext_loyalty_units_returned { get; set; }
        public int? dwsiext_loyalty_points_returned { get; set; }
        public int? dwsiext_loyalty_bonus_returned { get; set; }
        public int? dwsiext_loyalty_net_points { get; set; }
        public bool? dwsiext_loyalty_this_bonus_returned { get; set; }
    }
}
