/*
 * Holds one record of store, clerk and terminal identifiers plus many optional cash, tender,
 * refund and coupon totals as plain settable properties, with no logic of its own. Under the
 * enabled nullable context, the non-nullable reference properties start out null through the null!
 * initializer, so a newly constructed instance is not complete until a loader or caller assigns
 * them. Many numeric fields come in pairs of a decimal amount and an int count sharing a stem,
 * with the count carrying a no_ prefix. Several groups repeat that pattern with numeric suffixes,
 * and the date-valued members use NullableDateTime rather than a built-in date type.
 */
#nullable enable
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Daily close header table
    /// </summary>
    public class DC
    {
        /// <summary>
        /// dc_store, dc_clerk, dc_time and dc_record_status are declared non-nullable yet
        /// initialized with null!, which only silences the compiler warning; after new DC() each
        /// reads null until set, so code that dereferences them on an unfilled instance throws
        /// NullReferenceException.
        /// </summary>
        public string dc_store { get; set; } = null!;
        public string dc_clerk { get; set; } = null!;
        /// <summary>
        /// Plain int with no initializer, so a fresh instance reports terminal 0 rather than null;
        /// unlike dc_open_terminal and the other int? members, an unset terminal cannot be told
        /// apart from terminal zero.
        /// </summary>
        public int dc_terminal { get; set; }
        /// <summary>
        /// NullableDateTime is held by value with no initializer; what its default represents
        /// depends on that type, which this class neither constructs nor checks.
        /// </summary>
        public NullableDateTime dc_date { get; set; }
        /// <summary>
        /// The time is kept as a separate string rather than folded into dc_date, so combining date
        /// and time means parsing this text; the class imposes no format on it.
        /// </summary>
        public string dc_time { get; set; } = null!;
        public string dc_record_status { get; set; } = null!;
        /// <summary>
        /// From here on most reference properties are string? and still carry = null!; for a
        /// nullable type that initializer has the same effect as leaving it off, so the value
        /// starts null and callers must check before use.
        /// </summary>
        public string? dc_open_clerk { get; set; } = null!;
        public int? dc_open_terminal { get; set; }
        /// <summary>
        /// decimal? keeps a missing amount distinct from zero: an unset dc_beginning_cash reads
        /// null, and dc_beginning_cash + 5m also yields null rather than 5, so totals built from
        /// these fields need ?? 0m where zero is intended.
        /// </summary>
        public decimal? dc_beginning_cash { get; set; }
        public string? dc_close_clerk { get; set; } = null!;
        public int? dc_close_terminal { get; set; }
        public NullableDateTime dc_close_date { get; set; }
        public string? dc_close_time { get; set; } = null!;
        public string? dc_update_clerk { get; set; } = null!;
        public int? dc_update_terminal { get; set; }
        public NullableDateTime dc_update_date { get; set; }
        public string? dc_update_time { get; set; } = null!;
        /// <summary>
        /// The dc_update_actual_* group (cash, check, bankcard, charge and ten numbered user_def
        /// slots) holds lone decimal amounts with no matching count field, unlike the refund and
        /// taken pairs further down.
        /// </summary>
        public decimal? dc_update_actual_cash { get; set; }
        public decimal? dc_update_actual_check { get; set; }
        public decimal? dc_update_actual_bankcard { get; set; }
        public decimal? dc_update_actual_charge { get; set; }
        public decimal? dc_update_actual_user_def_1 { get; set; }
        public decimal? dc_update_actual_user_def_2 { get; set; }
        public decimal? dc_update_actual_user_def_3 { get; set; }
        public decimal? dc_update_actual_user_def_4 { get; set; }
        public decimal? dc_update_actual_user_def_5 { get; set; }
        public decimal? dc_update_actual_user_def_6 { get; set; }
        public decimal? dc_update_actual_user_def_7 { get; set; }
        public decimal? dc_update_actual_user_def_8 { get; set; }
        public decimal? dc_update_actual_user_def_9 { get; set; }
        public decimal? dc_update_actual_user_def_10 { get; set; }
        public string? dc_update_comment { get; set; } = null!;
        /// <summary>
        /// dc_charge_sales begins the amount-and-count pattern, where each decimal? amount is
        /// followed by an int? whose name adds no_ to the same stem, as with dc_cash_refunds and
        /// dc_no_cash_refunds; both are independently nullable, so one can be set while the other
        /// is null.
        /// </summary>
        public decimal? dc_charge_sales { get; set; }
        public int? dc_no_charge_sales { get; set; }
        public decimal? dc_cash_refunds { get; set; }
        public int? dc_no_cash_refunds { get; set; }
        public decimal? dc_check_refunds { get; set; }
        public int? dc_no_check_refunds { get; set; }
        public decimal? dc_bankcard_refunds { get; set; }
        public int? dc_no_bankcard_refunds { get; set; }
        public decimal? dc_charge_refunds { get; set; }
        public int? dc_no_charge_refunds { get; set; }
        /// <summary>
        /// Nine numbered paid-out slots follow, each a triple of a string? type, a decimal? amount
        /// and an int? count with the same suffix; there is no array or collection, so code that
        /// walks them by index must build the names or list all nine explicitly.
        /// </summary>
        public string? dc_paid_out_type_1 { get; set; } = null!;
        public decimal? dc_paid_outs_1 { get; set; }
        public int? dc_no_paid_outs_1 { get; set; }
        public string? dc_paid_out_type_2 { get; set; } = null!;
        public decimal? dc_paid_outs_2 { get; set; }
        public int? dc_no_paid_outs_2 { get; set; }
        public string? dc_paid_out_type_3 { get; set; } = null!;
        public decimal? dc_paid_outs_3 { get; set; }
        public int? dc_no_paid_outs_3 { get; set; }
        public string? dc_paid_out_type_4 { get; set; } = null!;
        public decimal? dc_paid_outs_4 { get; set; }
        public int? dc_no_paid_outs_4 { get; set; }
        public string? dc_paid_out_type_5 { get; set; } = null!;
        public decimal? dc_paid_outs_5 { get; set; }
        public int? dc_no_paid_outs_5 { get; set; }
        public string? dc_paid_out_type_6 { get; set; } = null!;
        public decimal? dc_paid_outs_6 { get; set; }
        public int? dc_no_paid_outs_6 { get; set; }
        public string? dc_paid_out_type_7 { get; set; } = null!;
        public decimal? dc_paid_outs_7 { get; set; }
        public int? dc_no_paid_outs_7 { get; set; }
        public string? dc_paid_out_type_8 { get; set; } = null!;
        public decimal? dc_paid_outs_8 { get; set; }
        public int? dc_no_paid_outs_8 { get; set; }
        public string? dc_paid_out_type_9 { get; set; } = null!;
        public decimal? dc_paid_outs_9 { get; set; }
        public int? dc_no_paid_outs_9 { get; set; }
        public decimal? dc_pos_roas { get; set; }
        public int? dc_no_pos_roas { get; set; }
        public decimal? dc_pos_roa_discounts { get; set; }
        public int? dc_no_pos_roa_discounts { get; set; }
        /// <summary>
        /// The *_taken pairs for cash, checks, mastercard, visa and other, and later discover,
        /// amex, diners_carte and private_label, are separate properties rather than a keyed set,
        /// so adding a tender means adding a property pair here.
        /// </summary>
        public decimal? dc_cash_taken { get; set; }
        public int? dc_no_cash_taken { get; set; }
        public decimal? dc_checks_taken { get; set; }
        public int? dc_no_checks_taken { get; set; }
        public decimal? dc_mastercard_taken { get; set; }
        public int? dc_no_mastercard_taken { get; set; }
        public decimal? dc_visa_taken { get; set; }
        public int? dc_no_visa_taken { get; set; }
        public decimal? dc_other_taken { get; set; }
        public int? dc_no_other_taken { get; set; }
        public decimal? dc_checks_cashed { get; set; }
        public int? dc_no_checks_cashed { get; set; }
        /// <summary>
        /// dc_change_given and dc_deposits_now_sales are amounts with no count partner, so code
        /// that expects every amount to have a no_ twin must skip these two.
        /// </summary>
        public decimal? dc_change_given { get; set; }
        public decimal? dc_deposits_now_sales { get; set; }
        public decimal? dc_discover_taken { get; set; }
        public int? dc_no_discover_taken { get; set; }
        public decimal? dc_amex_taken { get; set; }
        public int? dc_no_amex_taken { get; set; }
        public decimal? dc_diners_carte_taken { get; set; }
        public int? dc_no_diners_carte_taken { get; set; }
        public decimal? dc_private_label_taken { get; set; }
        public int? dc_no_private_label_taken { get; set; }
        /// <summary>
        /// Ten numbered user_def slots each carry two amount-and-count pairs, taken and reissue,
        /// giving four properties per slot and forty in all, from dc_user_def_taken_1 through
        /// dc_no_user_def_reissue_10.
        /// </summary>
        public decimal? dc_user_def_taken_1 { get; set; }
        public int? dc_no_user_def_taken_1 { get; set; }
        public decimal? dc_user_def_reissue_1 { get; set; }
        public int? dc_no_user_def_reissue_1 { get; set; }
        public decimal? dc_user_def_taken_2 { get; set; }
        public int? dc_no_user_def_taken_2 { get; set; }
        public decimal? dc_user_def_reissue_2 { get; set; }
        public int? dc_no_user_def_reissue_2 { get; set; }
        public decimal? dc_user_def_taken_3 { get; set; }
        public int? dc_no_user_def_taken_3 { get; set; }
        public decimal? dc_user_def_reissue_3 { get; set; }
        public int? dc_no_user_def_reissue_3 { get; set; }
        public decimal? dc_user_def_taken_4 { get; set; }
        public int? dc_no_user_def_taken_4 { get; set; }
        public decimal? dc_user_def_reissue_4 { get; set; }
        public int? dc_no_user_def_reissue_4 { get; set; }
        public decimal? dc_user_def_taken_5 { get; set; }
        public int? dc_no_user_def_taken_5 { get; set; }
        public decimal? dc_user_def_reissue_5 { get; set; }
        public int? dc_no_user_def_reissue_5 { get; set; }
        public decimal? dc_user_def_taken_6 { get; set; }
        public int? dc_no_user_def_taken_6 { get; set; }
        public decimal? dc_user_def_reissue_6 { get; set; }
        public int? dc_no_user_def_reissue_6 { get; set; }
        public decimal? dc_user_def_taken_7 { get; set; }
        public int? dc_no_user_def_taken_7 { get; set; }
        public decimal? dc_user_def_reissue_7 { get; set; }
        public int? dc_no_user_def_reissue_7 { get; set; }
        public decimal? dc_user_def_taken_8 { get; set; }
        public int? dc_no_user_def_taken_8 { get; set; }
        public decimal? dc_user_def_reissue_8 { get; set; }
        public int? dc_no_user_def_reissue_8 { get; set; }
        public decimal? dc_user_def_taken_9 { get; set; }
        public int? dc_no_user_def_taken_9 { get; set; }
        public decimal? dc_user_def_reissue_9 { get; set; }
        public int? dc_no_user_def_reissue_9 { get; set; }
        public decimal? dc_user_def_taken_10 { get; set; }
        public int? dc_no_user_def_taken_10 { get; set; }
        public decimal? dc_user_def_reissue_10 { get; set; }
        public int? dc_no_user_def_reissue_10 { get; set; }
        /// <summary>
        /// Ten numbered alt_tends slots follow, each with three amount-and-count pairs (not_sales,
        /// not_refunds and credits_only), so six properties per slot and sixty in all.
        /// </summary>
        public decimal? dc_alt_tends_not_sales_1 { get; set; }
        public int? dc_no_alt_tends_not_sales_1 { get; set; }
        public decimal? dc_alt_tends_not_refunds_1 { get; set; }
        public int? dc_no_alt_tends_not_refunds_1 { get; set; }
        public decimal? dc_alt_tends_credits_only_1 { get; set; }
        public int? dc_no_alt_tends_credits_only_1 { get; set; }
        public decimal? dc_alt_tends_not_sales_2 { get; set; }
        public int? dc_no_alt_tends_not_sales_2 { get; set; }
        public decimal? dc_alt_tends_not_refunds_2 { get; set; }
        public int? dc_no_alt_tends_not_refunds_2 { get; set; }
        public decimal? dc_alt_tends_credits_only_2 { get; set; }
        public int? dc_no_alt_tends_credits_only_2 { get; set; }
        public decimal? dc_alt_tends_not_sales_3 { get; set; }
        public int? dc_no_alt_tends_not_sales_3 { get; set; }
        public decimal? dc_alt_tends_not_refunds_3 { get; set; }
        public int? dc_no_alt_tends_not_refunds_3 { get; set; }
        public decimal? dc_alt_tends_credits_only_3 { get; set; }
        public int? dc_no_alt_tends_credits_only_3 { get; set; }
        public decimal? dc_alt_tends_not_sales_4 { get; set; }
        public int? dc_no_alt_tends_not_sales_4 { get; set; }
        public decimal? dc_alt_tends_not_refunds_4 { get; set; }
        public int? dc_no_alt_tends_not_refunds_4 { get; set; }
        public decimal? dc_alt_tends_credits_only_4 { get; set; }
        public int? dc_no_alt_tends_credits_only_4 { get; set; }
        public decimal? dc_alt_tends_not_sales_5 { get; set; }
        public int? dc_no_alt_tends_not_sales_5 { get; set; }
        public decimal? dc_alt_tends_not_refunds_5 { get; set; }
        public int? dc_no_alt_tends_not_refunds_5 { get; set; }
        public decimal? dc_alt_tends_credits_only_5 { get; set; }
        public int? dc_no_alt_tends_credits_only_5 { get; set; }
        public decimal? dc_alt_tends_not_sales_6 { get; set; }
        public int? dc_no_alt_tends_not_sales_6 { get; set; }
        public decimal? dc_alt_tends_not_refunds_6 { get; set; }
        public int? dc_no_alt_tends_not_refunds_6 { get; set; }
        public decimal? dc_alt_tends_credits_only_6 { get; set; }
        public int? dc_no_alt_tends_credits_only_6 { get; set; }
        public decimal? dc_alt_tends_not_sales_7 { get; set; }
        public int? dc_no_alt_tends_not_sales_7 { get; set; }
        public decimal? dc_alt_tends_not_refunds_7 { get; set; }
        public int? dc_no_alt_tends_not_refunds_7 { get; set; }
        public decimal? dc_alt_tends_credits_only_7 { get; set; }
        public int? dc_no_alt_tends_credits_only_7 { get; set; }
        public decimal? dc_alt_tends_not_sales_8 { get; set; }
        public int? dc_no_alt_tends_not_sales_8 { get; set; }
        public decimal? dc_alt_tends_not_refunds_8 { get; set; }
        public int? dc_no_alt_tends_not_refunds_8 { get; set; }
        public decimal? dc_alt_tends_credits_only_8 { get; set; }
        public int? dc_no_alt_tends_credits_only_8 { get; set; }
        public decimal? dc_alt_tends_not_sales_9 { get; set; }
        public int? dc_no_alt_tends_not_sales_9 { get; set; }
        public decimal? dc_alt_tends_not_refunds_9 { get; set; }
        public int? dc_no_alt_tends_not_refunds_9 { get; set; }
        public decimal? dc_alt_tends_credits_only_9 { get; set; }
        public int? dc_no_alt_tends_credits_only_9 { get; set; }
        public decimal? dc_alt_tends_not_sales_10 { get; set; }
        public int? dc_no_alt_tends_not_sales_10 { get; set; }
        public decimal? dc_alt_tends_not_refunds_10 { get; set; }
        public int? dc_no_alt_tends_not_refunds_10 { get; set; }
        public decimal? dc_alt_tends_credits_only_10 { get; set; }
        public int? dc_no_alt_tends_credits_only_10 { get; set; }
        /// <summary>
        /// A single amount that stands outside the numbered alt_tends slots and has no count.
        /// </summary>
        public decimal? dc_alt_tend_cash_split_pay { get; set; }
        /// <summary>
        /// Flag-like fields here are strings rather than bool, so the type does not enforce their
        /// allowed values; comparisons must match whatever text the data holds, and null is also
        /// possible.
        /// </summary>
        public string? dc_actual_dollars_updated_flg { get; set; } = null!;
        public string? dc_approving_user { get; set; } = null!;
        public string? dc_gl_passoff_flag { get; set; } = null!;
        /// <summary>
        /// dc_ecc_checks_taken pairs with dc_no_ecc_checks_taken three lines below rather than
        /// directly after, because the update_actual ecc and non_ecc amounts sit between them.
        /// </summary>
        public decimal? dc_ecc_checks_taken { get; set; }
        public decimal? dc_update_actual_ecc_check { get; set; }
        public decimal? dc_update_actual_non_ecc_check { get; set; }
        public int? dc_no_ecc_checks_taken { get; set; }
        public decimal? dc_ecc_checks_cashed { get; set; }
        public int? dc_no_ecc_checks_cashed { get; set; }
        /// <summary>
        /// The count for this amount is dc_dp_coupons_used_cnt, which uses a _cnt suffix instead of
        /// the no_ prefix, so name-based pairing of amount and count would miss it.
        /// </summary>
        public decimal? dc_dp_coupon_savings { get; set; }
        public int? dc_dp_coupons_used_cnt { get; set; }
        /// <summary>
        /// dc_loyalty_coupons_taken pairs with dc_no_loyalty_coupons, whose stem drops _taken,
        /// while dc_no_manufacturer_coupons is a count with no amount field at all.
        /// </summary>
        public decimal? dc_loyalty_coupons_taken { get; set; }
        public decimal? dc_update_actual_loyalty_coup { get; set; }
        public int? dc_no_loyalty_coupons { get; set; }
        public int? dc_no_manufacturer_coupons { get; set; }
        /// <summary>
        /// Same NullableDateTime type as the other dates, but unlike dc_date, dc_close_date and
        /// dc_update_date it has no separate time string beside it.
        /// </summary>
        public NullableDateTime dc_db_update_datetime { get; set; }
    }
}
