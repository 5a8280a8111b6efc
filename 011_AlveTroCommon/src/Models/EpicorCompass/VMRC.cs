/*
 * Holds one vendor's program terms as a flat set of get/set properties with no methods, grouped by
 * coop, cba, new-store and other allowances, defects, oip, pricing, freight, rebate and seasonal
 * programs, and ending with a database update stamp. Apart from vmrc_vendor, every string is
 * declared with ? and every value type is nullable, so those fields can be null.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class VMRC
{
    /// <summary>
    /// vmrc_vendor is the one string without ?, so where nullable reference checks are on the
    /// compiler treats it as non-null, yet nothing here initialises it and a new VMRC holds null
    /// until it is set.
    /// </summary>
    public string  vmrc_vendor                      { get; set; }
    public string? vmrc_coop_program_flag           { get; set; }
    public string? vmrc_coop_policy                 { get; set; }
    /// <summary>
    /// Flags are strings ending in either _flag or _fg; both kinds hold whatever text the source
    /// provides, and no property turns them into bool.
    /// </summary>
    public string? vmrc_coop_min_ad_prc_policy_fg   { get; set; }
    public string? vmrc_coop_payment_method         { get; set; }
    public string? vmrc_coop_special_requirements   { get; set; }
    public string? vmrc_coop_documents_required     { get; set; }
    public string? vmrc_coop_documents_listed       { get; set; }
    /// <summary>
    /// Links are held as plain strings with no parsing or validation.
    /// </summary>
    public string? vmrc_coop_artwork_avail_url      { get; set; }
    public string? vmrc_coop_advertisement_type     { get; set; }
    public string? vmrc_coop_special_conditions     { get; set; }
    public string? vmrc_coop_allowance_type         { get; set; }
    /// <summary>
    /// Percent and dollar terms are decimal?, so null means not set and 0 is a real zero; the class
    /// itself does not fix whether percents are whole numbers or fractions.
    /// </summary>
    public decimal? vmrc_coop_pct_paid_by_vendor    { get; set; }
    public decimal? vmrc_coop_dollars_paid_by_ven   { get; set; }
    public decimal? vmrc_coop_allowance_percent     { get; set; }
    public decimal? vmrc_coop_allowance_dollars     { get; set; }
    public decimal? vmrc_coop_accrual_percent       { get; set; }
    /// <summary>
    /// The accrual year is a string, not a number, while the start and end dates beside it are
    /// NullableDateTime; nothing here keeps year and dates consistent or the end after the start.
    /// </summary>
    public string? vmrc_coop_accrual_year           { get; set; }
    public NullableDateTime vmrc_coop_accrual_start_date { get; set; }
    public NullableDateTime vmrc_coop_accrual_end_date   { get; set; }
    public string? vmrc_coop_claims_processed_by    { get; set; }
    public string? vmrc_coop_claims_sent_to         { get; set; }
    public string? vmrc_central_bill_flag           { get; set; }
    public decimal? vmrc_cba_percent                { get; set; }
    public string? vmrc_cba_deducted_by             { get; set; }
    public decimal? vmrc_new_store_allowance_pct    { get; set; }
    public string? vmrc_new_store_deducted_by       { get; set; }
    public string? vmrc_new_store_allow_comments    { get; set; }
    public decimal? vmrc_other_allowance_pct        { get; set; }
    public string? vmrc_other_allow_deducted_by     { get; set; }
    public decimal? vmrc_prepaid_freight_min        { get; set; }
    public decimal? vmrc_min_order_accepted         { get; set; }
    public string? vmrc_edi_compliance              { get; set; }
    public string? vmrc_edi_documents               { get; set; }
    public string? vmrc_defect_credit_method        { get; set; }
    public decimal? vmrc_defect_allowance_pct       { get; set; }
    public string? vmrc_defect_allow_deducted_by    { get; set; }
    public string? vmrc_defect_spec_conditions      { get; set; }
    public decimal? vmrc_oip_new_store_discount     { get; set; }
    public decimal? vmrc_oip_volume_rebate          { get; set; }
    public string? vmrc_oip_home_page_url           { get; set; }
    public string? vmrc_oip_product_merchant        { get; set; }
    public NullableDateTime vmrc_oip_last_review_date { get; set; }
    public NullableDateTime vmrc_oip_last_mod_date   { get; set; }
    public string? vmrc_oip_status_flag             { get; set; }
    public NullableDateTime vmrc_prc_list_activation_date { get; set; }
    public NullableDateTime vmrc_price_list_start_date    { get; set; }
    public NullableDateTime vmrc_price_list_end_date      { get; set; }
    public decimal? vmrc_prc_vol_discount_pct       { get; set; }
    public string? vmrc_prc_vol_discount_criteria   { get; set; }
    public string? vmrc_vol_dis_net_out_of_prc_fg   { get; set; }
    public decimal? vmrc_price_truck_load_disc_pct  { get; set; }
    public string? vmrc_tiered_pricing_avail_flag   { get; set; }
    public string? vmrc_tiered_pricing_criteria     { get; set; }
    public string? vmrc_regional_pricing_avail_fg   { get; set; }
    public string? vmrc_regional_pricing_criteria   { get; set; }
    public string? vmrc_direct_import_prc_aval_fg   { get; set; }
    public decimal? vmrc_frt_terms_pick_up_alw_pct  { get; set; }
    /// <summary>
    /// This is the single integer property in VMRC, held as int? so an unknown lead time stays null
    /// rather than 0.
    /// </summary>
    public int?    vmrc_frt_terms_lead_time_days    { get; set; }
    public string? vmrc_frt_terms_spec_conditions   { get; set; }
    public string? vmrc_eas_tag_flag                { get; set; }
    public string? vmrc_msds_flag                   { get; set; }
    public string? vmrc_pre_ticket_rtl_on_prod_fg   { get; set; }
    public string? vmrc_rebate_type                 { get; set; }
    public string? vmrc_rebate_payout_type          { get; set; }
    /// <summary>
    /// Rebate negotiation, accrual start and end, and payment due dates are separate properties;
    /// any order among them is left to callers.
    /// </summary>
    public NullableDateTime vmrc_rebate_negotiation_date   { get; set; }
    public NullableDateTime vmrc_rebate_accrual_start_date { get; set; }
    public NullableDateTime vmrc_rebate_accrual_end_date   { get; set; }
    public string? vmrc_rebate_tiered_flag          { get; set; }
    public string? vmrc_rebate_special_exclusions   { get; set; }
    public decimal? vmrc_rebate_growth_pct_target   { get; set; }
    public string? vmrc_rebate_from_1st_dollar_fg   { get; set; }
    public string? vmrc_rebate_active_growth_flag   { get; set; }
    public string? vmrc_rebate_active_volume_flag   { get; set; }
    public string? vmrc_rebate_uom                  { get; set; }
    public string? vmrc_rebate_payment_milestones   { get; set; }
    public string? vmrc_rebate_payment_frequency    { get; set; }
    public NullableDateTime vmrc_rebate_payment_due_date { get; set; }
    public string? vmrc_rebate_payment_method       { get; set; }
    public string? vmrc_season_program_flag         { get; set; }
    /// <summary>
    /// The seasonal program has two date ranges, ordering and shipping, each a start and end pair
    /// with no check that start comes first.
    /// </summary>
    public NullableDateTime vmrc_season_ord_by_start_date { get; set; }
    public NullableDateTime vmrc_season_ord_by_end_date   { get; set; }
    public string? vmrc_season_rebill_flag          { get; set; }
    public NullableDateTime vmrc_season_shpg_start_date   { get; set; }
    public NullableDateTime vmrc_season_shpg_end_date     { get; set; }
    public string? vmrc_season_prog_pay_method      { get; set; }
    public decimal? vmrc_season_prog_allowance_pct  { get; set; }
    public string? vmrc_season_prog_criteria        { get; set; }
    /// <summary>
    /// Like the other record classes, this one ends with a db update stamp.
    /// </summary>
    public NullableDateTime vmrc_db_update_datetime { get; set; }
}
