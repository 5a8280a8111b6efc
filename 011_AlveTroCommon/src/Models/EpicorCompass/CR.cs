/*
 * Holds one customer record as a flat set of mutable auto-properties with no logic, so every rule
 * about what a value may contain rests with the code that fills or reads it. The customer text and
 * the job number form a pair that CR_EXT and CR_deletes repeat with the same names and types, and
 * that CX carries as cx_customer and cx_job_number. Most numbers are decimal? or int? and dates
 * are NullableDateTime?, so an absent value stays null rather than turning into 0. Many settings
 * are nullable strings instead of bool, so the type accepts any text for them.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Has only the implicit parameterless constructor, so an instance starts with every property
    /// at its default and is filled one property at a time.
    /// </summary>
    public class CR
    {
        /// <summary>
        /// The null! initializer only quiets the compiler's nullable warning. At runtime the value
        /// is still null until something assigns it, so a freshly built CR cannot be assumed to
        /// have a customer.
        /// </summary>
        public string cr_customer { get; set; } = null!;
        /// <summary>
        /// A plain int, so a job number that was never set reads as 0 rather than null and cannot
        /// be told apart from a real 0.
        /// </summary>
        public int cr_job_number { get; set; }
        public string? cr_sort_name_type { get; set; }
        /// <summary>
        /// Uses the same null! pattern as cr_customer, while cr_sort_name_type above and
        /// cr_bill_to_customer below are openly nullable strings.
        /// </summary>
        public string cr_sort_name { get; set; } = null!;
        public string? cr_bill_to_customer { get; set; }
        /// <summary>
        /// The ZIP is split into two nullable strings, so a full code has to be joined by the
        /// reader, and either part may be null without the other.
        /// </summary>
        public string? cr_zip { get; set; }
        public string? cr_zip_plus_four { get; set; }
        /// <summary>
        /// cr_name through cr_phone, except cr_area_code, also use null!, so these strings are
        /// declared non-nullable but still start as null until assigned.
        /// </summary>
        public string cr_name { get; set; } = null!;
        public string cr_street_1 { get; set; } = null!;
        public string cr_street_2 { get; set; } = null!;
        public string cr_city { get; set; } = null!;
        public string cr_state { get; set; } = null!;
        public string cr_country { get; set; } = null!;
        public string cr_contact { get; set; } = null!;
        /// <summary>
        /// The phone is kept as a nullable area code plus a non-nullable cr_phone, so the
        /// annotations allow a number with no area code but not an area code with no number.
        /// </summary>
        public string? cr_area_code { get; set; }
        public string cr_phone { get; set; } = null!;
        /// <summary>
        /// From here on, numeric fields are mostly nullable. Under C# lifted arithmetic,
        /// cr_bal_current 100 plus a null cr_bal_aged1 gives null, not 100, so totals need
        /// GetValueOrDefault or a null check.
        /// </summary>
        public decimal? cr_net_sales_running_bal { get; set; }
        public decimal? cr_bal_current { get; set; }
        /// <summary>
        /// cr_bal_aged1 to cr_bal_aged4 are four numbered decimal? slots, and the class records no
        /// period or range for any of them.
        /// </summary>
        public decimal? cr_bal_aged1 { get; set; }
        public decimal? cr_bal_aged2 { get; set; }
        public decimal? cr_bal_aged3 { get; set; }
        public decimal? cr_bal_aged4 { get; set; }
        public decimal? cr_bal_subj_to_finance_charge { get; set; }
        public decimal? cr_sales_period_to_date { get; set; }
        public decimal? cr_sales_year_to_date { get; set; }
        public decimal? cr_sales_last_yr { get; set; }
        public decimal? cr_cost_period_to_date { get; set; }
        public decimal? cr_cost_year_to_date { get; set; }
        public decimal? cr_cost_last_yr { get; set; }
        public decimal? cr_account_highest_bal { get; set; }
        public decimal? cr_credit_limit { get; set; }
        public decimal? cr_ptd_terms_discount { get; set; }
        public decimal? cr_stmt_terms_discount { get; set; }
        public decimal? cr_finance_charges_ytd { get; set; }
        public decimal? cr_last_payment_amt { get; set; }
        public decimal? cr_dollar_returns_ytd { get; set; }
        /// <summary>
        /// A count held as int?, so null and 0 stay distinct.
        /// </summary>
        public int? cr_num_sales_credits_ytd { get; set; }
        public string? cr_balance_method { get; set; }
        /// <summary>
        /// Each date is a NullableDateTime with a further ?, so the property itself can be null.
        /// What a non-null NullableDateTime holds is decided by that type, not here.
        /// </summary>
        public NullableDateTime? cr_date_account_opened { get; set; }
        public NullableDateTime? cr_last_purchase_date { get; set; }
        public NullableDateTime? cr_last_payment_date { get; set; }
        public NullableDateTime? cr_rev_chrg_date_min_is_due { get; set; }
        public string? cr_salesman_no { get; set; }
        public string? cr_terms_code { get; set; }
        public string? cr_tax_code { get; set; }
        /// <summary>
        /// Four numbered free-text codes with no length or content check in this class.
        /// </summary>
        public string? cr_user_code_1 { get; set; }
        public string? cr_user_code_2 { get; set; }
        public string? cr_user_code_3 { get; set; }
        public string? cr_user_code_4 { get; set; }
        public string? cr_store { get; set; }
        public decimal? cr_trade_discount { get; set; }
        public string? cr_finance_charge { get; set; }
        public decimal? cr_late_charge_pct { get; set; }
        public string? cr_standard_selling_price { get; set; }
        public string? cr_category_plan { get; set; }
        /// <summary>
        /// From cr_job_stmt_flag to cr_payment_allowed, these settings are string? rather than
        /// bool, so null, empty text and any other value all fit and must be interpreted by the
        /// reader.
        /// </summary>
        public string? cr_job_stmt_flag { get; set; }
        public string? cr_check_payment { get; set; }
        public string? cr_charge_payment { get; set; }
        public string? cr_credit_ar_only { get; set; }
        public string? cr_po_required_on_charge { get; set; }
        public string? cr_taxable { get; set; }
        public string? cr_department_sales_history { get; set; }
        public string? cr_print_statements { get; set; }
        public string? cr_statements_with_dunning { get; set; }
        public string? cr_print_price_on_pick_ticket { get; set; }
        public string? cr_jobs_active { get; set; }
        public string? cr_has_had_jobs { get; set; }
        public string? cr_open_quote_allowed { get; set; }
        public string? cr_payment_allowed { get; set; }
        public string? cr_unused_flag1 { get; set; }
        public string? cr_unused_flag2 { get; set; }
        public string? cr_unused_flag3 { get; set; }
        public string? cr_resale_number { get; set; }
        public string? cr_credit_msg_1 { get; set; }
        public string? cr_credit_msg_2 { get; set; }
        public decimal? cr_stmt_balance { get; set; }
        public decimal? cr_monthly_payment_amt { get; set; }
        public string? cr_transfer_store { get; set; }
        public NullableDateTime? cr_last_activity_date { get; set; }
        public string? cr_lumber_units_to_print { get; set; }
        public string? cr_pricing_um { get; set; }
        /// <summary>
        /// The int? type lets a missing day count stay null instead of reading as 0.
        /// </summary>
        public int? cr_quick_recall_days { get; set; }
        public string? cr_suspended_customer_account { get; set; }
        public string? cr_rental_price_indicator { get; set; }
        public string? cr_social_security_no { get; set; }
        /// <summary>
        /// The birth date is held as four separate strings, cr_birth_date_mo, _da, _cen and _yr, so
        /// nothing ties them into one valid date. cr_birth_month further down is a separate int?
        /// that this class does not keep in step with them.
        /// </summary>
        public string? cr_birth_date_mo { get; set; }
        public string? cr_birth_date_da { get; set; }
        public string? cr_birth_date_cen { get; set; }
        public string? cr_birth_date_yr { get; set; }
        public string? cr_fax_area_code { get; set; }
        public string? cr_fax_phone { get; set; }
        public string? cr_member_type { get; set; }
        /// <summary>
        /// The six cr_times_* counters match by suffix the six cr_last_date_* dates that follow
        /// (current, 1_30, 31_60, 61_90, over_90, no_activity). The class stores each one
        /// independently, so a count and its date can disagree.
        /// </summary>
        public int? cr_times_current { get; set; }
        public int? cr_times_1_30 { get; set; }
        public int? cr_times_31_60 { get; set; }
        public int? cr_times_61_90 { get; set; }
        public int? cr_times_over_90 { get; set; }
        public int? cr_times_no_activity { get; set; }
        public NullableDateTime? cr_last_date_current { get; set; }
        public NullableDateTime? cr_last_date_1_30 { get; set; }
        public NullableDateTime? cr_last_date_31_60 { get; set; }
        public NullableDateTime? cr_last_date_61_90 { get; set; }
        public NullableDateTime? cr_last_date_over_90 { get; set; }
        public NullableDateTime? cr_last_date_no_activity { get; set; }
        /// <summary>
        /// Twelve int? fields named by month instead of an array, so code working from a month
        /// number has to map it itself, for example 3 to cr_march and 12 to cr_december.
        /// </summary>
        public int? cr_january { get; set; }
        public int? cr_february { get; set; }
        public int? cr_march { get; set; }
        public int? cr_april { get; set; }
        public int? cr_may { get; set; }
        public int? cr_june { get; set; }
        public int? cr_july { get; set; }
        public int? cr_august { get; set; }
        public int? cr_september { get; set; }
        public int? cr_october { get; set; }
        public int? cr_november { get; set; }
        public int? cr_december { get; set; }
        public string? cr_pst_registration { get; set; }
        public string? cr_gst_registration { get; set; }
        public string? cr_prompt_for_cust_info { get; set; }
        public decimal? cr_cash_prompt_threshold { get; set; }
        public decimal? cr_open_order_balance { get; set; }
        /// <summary>
        /// These three fg settings are strings like the other flags, so the type does not restrict
        /// them to two values.
        /// </summary>
        public string? cr_declining_credit_limit_fg { get; set; }
        public string? cr_use_ord_bal_in_crd_avail_fg { get; set; }
        public string? cr_main_job_global_crdlm_ck_fg { get; set; }
        public decimal? cr_finance_charges_last_yr { get; set; }
        public string? cr_pesticide_license { get; set; }
        public NullableDateTime? cr_pesticide_expiration_date { get; set; }
        public string? cr_auto_fax_flag { get; set; }
        public string? cr_default_po_number { get; set; }
        /// <summary>
        /// cr_freight_factor is a decimal? while the two freight_alw_min_pur values further down
        /// are int?, so only this one can hold a fraction.
        /// </summary>
        public decimal? cr_freight_factor { get; set; }
        public string? cr_print_invoice_flag { get; set; }
        public string? cr_loyalty_id { get; set; }
        public string? cr_ignore_past_due_warning_fg { get; set; }
        public string? cr_alt_intl_phone { get; set; }
        public string? cr_alt_intl_fax { get; set; }
        public string? cr_treat_like_cash_cust { get; set; }
        public string? cr_email_statement { get; set; }
        public string? cr_email_invoice { get; set; }
        public string? cr_email_format { get; set; }
        public string? cr_open_quote_doc { get; set; }
        public string? cr_open_quote_store { get; set; }
        /// <summary>
        /// cr_ptd_trip_points_not_use and cr_ytd_trip_points_not_use are separate int? properties
        /// from cr_ptd_trip_points and cr_ytd_trip_points further down, and nothing here copies
        /// values between the two pairs.
        /// </summary>
        public int? cr_ptd_trip_points_not_use { get; set; }
        public int? cr_ytd_trip_points_not_use { get; set; }
        public string? cr_email_order { get; set; }
        public string? cr_fax_invoice { get; set; }
        public string? cr_fax_order { get; set; }
        public string? cr_ship_method { get; set; }
        public string? cr_route_number { get; set; }
        public string? cr_route_day { get; set; }
        public string? cr_route_stop { get; set; }
        public string? cr_charge_freight_flag { get; set; }
        public string? cr_substitutesallowedfg { get; set; }
        public string? cr_backordersallowedfg { get; set; }
        public string? cr_backorder_complete_flag { get; set; }
        public string? cr_duplicate_po_allowed_flag { get; set; }
        public string? cr_customer_priority_flag { get; set; }
        public NullableDateTime? cr_po_expiration_date { get; set; }
        public decimal? cr_restock_fee_percent { get; set; }
        public string? cr_rebate_plan_id { get; set; }
        public string? cr_tax_plan_id { get; set; }
        public string? cr_pesticide_plan_id { get; set; }
        public string? cr_pesticide_applicator_id { get; set; }
        public NullableDateTime? cr_pesticide_app_exp_date { get; set; }
        public string? cr_pesticide_restrict_id { get; set; }
        public NullableDateTime? cr_pesticide_restrict_exp_date { get; set; }
        public string? cr_ag_account_flag { get; set; }
        public string? cr_dual_use_flag { get; set; }
        public string? cr_fax_statement { get; set; }
        public string? cr_inet_customer_flag { get; set; }
        public string? cr_core_selling_price { get; set; }
        public string? cr_auto_suspend_when_over_cl { get; set; }
        public string? cr_chrg_not_allw_no_warning { get; set; }
        public string? cr_alt_items_to_excl_in_pos { get; set; }
        public string? cr_auto_mcl_id { get; set; }
        /// <summary>
        /// A day count as int?, so null and 0 remain different states.
        /// </summary>
        public int? cr_credit_hold_after_days { get; set; }
        public NullableDateTime? cr_high_balance_date { get; set; }
        public string? cr_part_disqualified_flag { get; set; }
        public string? cr_statement_format { get; set; }
        public string? cr_stop_ship_flag { get; set; }
        /// <summary>
        /// Three numbered decimal? charges in fixed slots, so a fourth would need another property.
        /// </summary>
        public decimal? cr_special_charge_1 { get; set; }
        public decimal? cr_special_charge_2 { get; set; }
        public decimal? cr_special_charge_3 { get; set; }
        /// <summary>
        /// cr_cust_last_crdt_sort_no and _posted form one int? pair, and cr_ar_last_crdt_sort_no
        /// and _posted below form a second pair with the same shape. Neither pair is derived from
        /// the other here.
        /// </summary>
        public int? cr_cust_last_crdt_sort_no { get; set; }
        public int? cr_cust_last_crdt_posted { get; set; }
        public decimal? cr_service_charge { get; set; }
        public string? cr_movement_code_disc_flag { get; set; }
        public string? cr_allow_regular_promo_price { get; set; }
        public decimal? cr_adis_unapplied_cash { get; set; }
        public decimal? cr_adis_total_owing { get; set; }
        public int? cr_ar_last_crdt_sort_no { get; set; }
        public int? cr_ar_last_crdt_posted { get; set; }
        /// <summary>
        /// Two numbered promo-price settings, held as strings like the other flags.
        /// </summary>
        public string? cr_allow_special_promo_price_1 { get; set; }
        public string? cr_allow_special_promo_price_2 { get; set; }
        public string? cr_dated_billing_allowed_flag { get; set; }
        public string? cr_unusual_usage_flag { get; set; }
        public string? cr_lost_sale_flag { get; set; }
        public string? cr_printing_plan { get; set; }
        public string? cr_store_group_id { get; set; }
        public string? cr_oem_part_xref_line { get; set; }
        public string? cr_core_bank { get; set; }
        public string? cr_sybefen_rewards_cust_profile { get; set; }
        public string? cr_exempt_check_verification { get; set; }
        public string? cr_pos_price_rnding { get; set; }
        public string? cr_csbp_group_number { get; set; }
        public string? cr_csbp_store_name { get; set; }
        public string? cr_central_order_desk_store { get; set; }
        public string? cr_job_auth_name_flag { get; set; }
        public string? cr_job_email_address_flag { get; set; }
        public string? cr_job_pos_message_flag { get; set; }
        public string? cr_display_past_due_warning { get; set; }
        public int? cr_ptd_trip_points { get; set; }
        public int? cr_ytd_trip_points { get; set; }
        public string? cr_subtotal_on_invoice { get; set; }
        public string? cr_delivery_point { get; set; }
        public string? cr_post_pos_adder_flag { get; set; }
        /// <summary>
        /// cr_post_adder_sku_1 to _3 are three fixed SKU slots, each a string? that this class does
        /// not tie to cr_post_pos_adder_flag above.
        /// </summary>
        public string? cr_post_adder_sku_1 { get; set; }
        public string? cr_post_adder_sku_2 { get; set; }
        public string? cr_post_adder_sku_3 { get; set; }
        public string? cr_job_pos_adder_flag { get; set; }
        public NullableDateTime? cr_resale_expiration_date { get; set; }
        public string? cr_add_names_pos_allowed_flag { get; set; }
        public string? cr_chrg_req_on_sale_credit { get; set; }
        public string? cr_prospect { get; set; }
        public int? cr_num_sales_credits_lyr { get; set; }
        public int? cr_birth_month { get; set; }
        /// <summary>
        /// Four numbered loyalty attributes as free strings.
        /// </summary>
        public string? cr_tv_loyalty_attribute_1 { get; set; }
        public string? cr_tv_loyalty_attribute_2 { get; set; }
        public string? cr_tv_loyalty_attribute_3 { get; set; }
        public string? cr_tv_loyalty_attribute_4 { get; set; }
        public string? cr_transmit_einvoices_flag { get; set; }
        public string? cr_address_type_flag { get; set; }
        /// <summary>
        /// Both values are int?, so they hold whole numbers only, unlike cr_freight_factor.
        /// </summary>
        public int? cr_freight_alw_min_pur_grd { get; set; }
        public int? cr_freight_alw_min_pur_truck { get; set; }
        public string? cr_sales_rep { get; set; }
        public string? cr_sign_req_note_id { get; set; }
        /// <summary>
        /// cr_sign_req_threshold is an int? while cr_cash_prompt_threshold is a decimal?, so only
        /// the latter can hold a fractional threshold such as 49.99.
        /// </summary>
        public int? cr_sign_req_threshold { get; set; }
        public string? cr_cod_flag { get; set; }
        public string? cr_loyalty_level { get; set; }
        public string? cr_segment_type { get; set; }
        public string? cr_status_flag { get; set; }
        public string? cr_loyalty_subscription_flag { get; set; }
        public string? cr_loyalty_subscription_item { get; set; }
        public string? cr_customer_ffl { get; set; }
        /// <summary>
        /// Six numbered date slots, each nullable on its own, and the class assigns none of them a
        /// meaning.
        /// </summary>
        public NullableDateTime? cr_date_1_for_compass { get; set; }
        public NullableDateTime? cr_date_2_for_compass { get; set; }
        public NullableDateTime? cr_date_3_for_compass { get; set; }
        public NullableDateTime? cr_date_4_for_compass { get; set; }
        public NullableDateTime? cr_date_5_for_compass { get; set; }
        public NullableDateTime? cr_date_6_for_compass { get; set; }
        /// <summary>
        /// The last property is, like most here, a nullable string, so leaving it unset keeps it
        /// null.
        /// </summary>
        public string? cr_ffl_city_long { get; set; }
    }
}
