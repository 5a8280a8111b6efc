/*
 * Builds SQL Server scripts for a dbo-schema table keyed by store and item number with a
 * case-sensitive store column; the scripts are returned as strings and never run here. Each method
 * puts its tableName argument into a two-step batch. First, if the table exists but its store
 * column's collation is not Latin1_General_CS_AS, the table is dropped along with its rows. Then,
 * if no table of that name exists, it is created. A repeat run on a table already in the right
 * shape leaves the table and its rows untouched. The three methods share no state and can be
 * called in any order.
 */
namespace AlveTro.SQLScripts;

/// <summary>
/// Every method follows the same check-drop-create pattern, so a change to that logic belongs in
/// all three. The strings are verbatim interpolated literals, so any literal brace added to the SQL
/// must be doubled as {{ or }}, or it will be read as an interpolation hole. The drop test looks
/// only at the store column's collation, so changing other column types or widths here affects
/// newly created tables only. An existing table whose store column already has the case-sensitive
/// collation keeps its old definition, and so does a table that has no store column.
/// </summary>
public static class DatabaseScripts
{
    /// <summary>
    /// Returns the script for the wide item table keyed on in_store plus in_item_number. The
    /// default name gives a constraint named PK_Compass_IN, and a name such as Compass_IN_Stage
    /// gives PK_Compass_IN_Stage, so each table gets its own constraint name. in_store is char(1)
    /// with the case-sensitive, accent-sensitive collation, so stores 'a' and 'A' are distinct
    /// keys, while in_item_number uses the database default collation. IGNORE_DUP_KEY = ON makes an
    /// insert that repeats an existing key skip that row with a warning instead of failing the
    /// statement, so the first row inserted for a key is kept.
    /// </summary>
    public static string CreateScript_Compass_IN(string tableName = "Compass_IN") =>
     $@"
IF EXISTS (
    SELECT 1 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = 'dbo' 
    AND TABLE_NAME = '{tableName}'
)
BEGIN
    -- Check if the collation of in_store column is different from Latin1_General_CS_AS
    IF EXISTS (
        SELECT 1
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME = '{tableName}'
        AND COLUMN_NAME = 'in_store'
        AND COLLATION_NAME != 'Latin1_General_CS_AS'
    )
    BEGIN
        DROP TABLE [dbo].[{tableName}]
    END
END

-- Create the table if it doesn't exist
IF NOT EXISTS (
    SELECT 1 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = 'dbo' 
    AND TABLE_NAME = '{tableName}'
)
BEGIN
    CREATE TABLE [dbo].[{tableName}](
        [in_store] [char](1) COLLATE Latin1_General_CS_AS NOT NULL,
        [in_item_number] [nvarchar](14) NOT NULL,
        [in_dept_seq_1_store_id] [nvarchar](1) NULL,
        [in_department] [nvarchar](2) NULL,
        [in_class] [nvarchar](3) NULL,
        [in_dept_sequence_number] [nvarchar](14) NULL,
        [in_dept_seq_all_stores_id] [nvarchar](1) NULL,
        [in_prime_seq_1_store_id] [nvarchar](1) NULL,
        [in_primary_vendor] [nvarchar](5) NULL,
        [in_prime_department] [nvarchar](2) NULL,
        [in_prime_class] [nvarchar](3) NULL,
        [in_prime_sequence_number] [nvarchar](14) NULL,
        [in_prime_seq_all_stores_id] [nvarchar](1) NULL,
        [in_mfg_seq_1_store_id] [nvarchar](1) NULL,
        [in_manufacturer] [nvarchar](5) NULL,
        [in_mfg_department] [nvarchar](2) NULL,
        [in_mfg_sequence_number] [nvarchar](14) NULL,
        [in_mfg_seq_all_stores_id] [nvarchar](1) NULL,
        [in_sds_seq_1_store_id] [nvarchar](1) NULL,
        [in_item_short_desc] [nvarchar](15) NULL,
        [in_sds_sequence_number] [nvarchar](14) NULL,
        [in_sds_seq_all_stores_id] [nvarchar](1) NULL,
        [in_cls_seq_1_store_id] [nvarchar](1) NULL,
        [in_cls_class] [nvarchar](3) NULL,
        [in_cls_sequence_number] [nvarchar](14) NULL,
        [in_fis_seq_1_store_id] [nvarchar](1) NULL,
        [in_fineline] [nvarchar](6) NULL,
        [in_fis_sequence_number] [nvarchar](14) NULL,
        [in_fis_seq_all_stores_id] [nvarchar](1) NULL,
        [in_record_type] [nvarchar](1) NULL,
        [in_stock_in_stores_tbl] [nvarchar](60) NULL,
        [in_item_description] [nvarchar](32) NULL,
        [in_mfg_part_number] [nvarchar](14) NULL,
        [in_alternate_ref_pointer] [int] NULL,
        [in_record_added_date] [date] NULL,
        [in_desired_gross_profit] [decimal](6, 4) NULL,
        [in_period_end_report_date_year] [nvarchar](4) NULL,
        [in_period_end_report_date_per] [nvarchar](2) NULL,
        [in_code_u1] [nvarchar](1) NULL,
        [in_code_u2] [nvarchar](1) NULL,
        [in_code_u3] [nvarchar](1) NULL,
        [in_code_u4] [nvarchar](1) NULL,
        [in_code_a1] [nvarchar](1) NULL,
        [in_code_a2] [nvarchar](1) NULL,
        [in_code_a3] [nvarchar](1) NULL,
        [in_code_a4] [nvarchar](1) NULL,
        [in_code_b1] [nvarchar](1) NULL,
        [in_code_b2] [nvarchar](1) NULL,
        [in_code_b3] [nvarchar](1) NULL,
        [in_code_b4] [nvarchar](1) NULL,
        [in_code_c1] [nvarchar](1) NULL,
        [in_code_c2] [nvarchar](1) NULL,
        [in_code_c3] [nvarchar](1) NULL,
        [in_code_c4] [nvarchar](1) NULL,
        [in_code_d1] [nvarchar](1) NULL,
        [in_code_d2] [nvarchar](1) NULL,
        [in_code_d3] [nvarchar](1) NULL,
        [in_code_d4] [nvarchar](1) NULL,
        [in_seasonal_sales_code] [nvarchar](1) NULL,
        [in_price_break_codes] [int] NULL,
        [in_commission_code] [nvarchar](2) NULL,
        [in_product_code] [int] NULL,
        [in_location_codes] [nvarchar](5) NULL,
        [in_popularity_code] [nvarchar](1) NULL,
        [in_promotional_sales_code] [nvarchar](1) NULL,
        [in_lifo_pool_code] [nvarchar](2) NULL,
        [in_count_promo] [nvarchar](1) NULL,
        [in_rop_protect] [nvarchar](1) NULL,
        [in_code_keep_sales_price] [nvarchar](1) NULL,
        [in_code_keep_stock_data] [nvarchar](1) NULL,
        [in_code_kep_dtl_units_hist] [nvarchar](1) NULL,
        [in_code_ikeep_ppromo_hist] [nvarchar](1) NULL,
        [in_vendor_backord_qty] [nvarchar](1) NULL,
        [in_disc_item] [nvarchar](1) NULL,
        [in_season_promo] [nvarchar](1) NULL,
        [in_order_indic] [nvarchar](1) NULL,
        [in_record_special] [nvarchar](1) NULL,
        [in_price_override] [nvarchar](1) NULL,
        [in_code_has_alt_num] [nvarchar](1) NULL,
        [in_code_pos_returnable] [nvarchar](1) NULL,
        [in_code_tax_status] [nvarchar](1) NULL,
        [in_price_protect] [nvarchar](1) NULL,
        [in_code_print_labels] [nvarchar](1) NULL,
        [in_discontinued] [nvarchar](1) NULL,
        [in_update_department_data] [nvarchar](1) NULL,
        [in_price_rounding_flag] [nvarchar](1) NULL,
        [in_kit_rcd] [nvarchar](1) NULL,
        [in_secondary_vendor] [nvarchar](5) NULL,
        [in_vendor_stock_number] [nvarchar](10) NULL,
        [in_catalogue_page] [nvarchar](6) NULL,
        [in_catalogue_date_year] [nvarchar](4) NULL,
        [in_catalogue_date_per] [nvarchar](2) NULL,
        [in_catalogue_date] [date] NULL,
        [in_list_price] [decimal](17, 6) NULL,
        [in_retail_price] [decimal](17, 6) NULL,
        [in_price_1] [decimal](17, 6) NULL,
        [in_price_2] [decimal](17, 6) NULL,
        [in_price_3] [decimal](17, 6) NULL,
        [in_price_4] [decimal](17, 6) NULL,
        [in_price_5] [decimal](17, 6) NULL,
        [in_replacement_cost] [decimal](17, 6) NULL,
        [in_market_cost] [decimal](17, 6) NULL,
        [in_promotion_price] [decimal](17, 6) NULL,
        [in_old_retail_price] [decimal](17, 6) NULL,
        [in_average_cost] [decimal](17, 6) NULL,
        [in_mfg_vend_cost] [decimal](17, 6) NULL,
        [in_selling_unit] [nvarchar](2) NULL,
        [in_selling_con_fact] [decimal](9, 4) NULL,
        [in_pricing_unit] [nvarchar](2) NULL,
        [in_pricing_dec_place] [int] NULL,
        [in_date_last_retail_change] [date] NULL,
        [in_alt_dec_place] [int] NULL,
        [in_alt_stk_factor] [decimal](12, 7) NULL,
        [in_price_stk_factor] [decimal](12, 7) NULL,
        [in_stk_dec_place] [int] NULL,
        [in_pos_price_unit] [nvarchar](1) NULL,
        [in_pos_sell_unit] [nvarchar](1) NULL,
        [in_cost_in_price_units] [decimal](17, 6) NULL,
        [in_cost_in_alt_units] [decimal](17, 6) NULL,
        [in_date_last_replace_change] [date] NULL,
        [in_date_last_mfg_change] [date] NULL,
        [in_old_promo_price_1] [decimal](17, 6) NULL,
        [in_old_promo_price_2] [decimal](17, 6) NULL,
        [in_old_promo_price_3] [decimal](17, 6) NULL,
        [in_date_old_promo_start_1] [date] NULL,
        [in_date_old_promo_end_1] [date] NULL,
        [in_date_old_promo_start_2] [date] NULL,
        [in_date_old_promo_end_2] [date] NULL,
        [in_date_old_promo_start_3] [date] NULL,
        [in_date_old_promo_end_3] [date] NULL,
        [in_standard_package] [int] NULL,
        [in_order_multiple] [int] NULL,
        [in_stocking_unit] [nvarchar](2) NULL,
        [in_purchase_unit] [nvarchar](2) NULL,
        [in_purchase_con_fact] [decimal](9, 4) NULL,
        [in_purchase_dec_place] [int] NULL,
        [in_tally] [nvarchar](1) NULL,
        [in_item_weight] [decimal](9, 2) NULL,
        [in_weight_unit] [nvarchar](2) NULL,
        [in_quantity_on_hand] [decimal](17, 6) NULL,
        [in_quantity_on_order] [int] NULL,
        [in_future_order_quantity] [int] NULL,
        [in_committed_quantity] [int] NULL,
        [in_customer_backorder_qty] [int] NULL,
        [in_new_order_quantity] [int] NULL,
        [in_minimum_buy_quantity] [int] NULL,
        [in_maximum_stock_level] [int] NULL,
        [in_sfty_stk] [int] NULL,
        [in_order_point] [int] NULL,
        [in_minimum_op] [int] NULL,
        [in_date_of_last_sale] [date] NULL,
        [in_date_of_last_receipt] [date] NULL,
        [in_last_physical_inv_date] [date] NULL,
        [in_lost_sales_data] [decimal](7, 2) NULL,
        [in_buyouts_data] [decimal](7, 2) NULL,
        [in_todate_sales] [int] NULL,
        [in_ytd_trans] [int] NULL,
        [in_sales_units_per_1] [bigint] NULL,
        [in_sales_units_per_2] [bigint] NULL,
        [in_sales_units_per_3] [bigint] NULL,
        [in_sales_units_per_4] [bigint] NULL,
        [in_sales_units_per_5] [bigint] NULL,
        [in_sales_units_per_6] [bigint] NULL,
        [in_sales_units_per_7] [bigint] NULL

,
        [in_sales_units_per_8] [bigint] NULL,
        [in_sales_units_per_9] [bigint] NULL,
        [in_sales_units_per_10] [bigint] NULL,
        [in_sales_units_per_11] [bigint] NULL,
        [in_sales_units_per_12] [bigint] NULL,
        [in_sales_units_per_13] [bigint] NULL,
        [in_ytd_sales_dollars] [decimal](15, 2) NULL,
        [in_ytd_cost_dollars] [decimal](15, 2) NULL,
        [in_ytd_avg_cost_dollars] [decimal](15, 2) NULL,
        [in_ytd_promo_units] [int] NULL,
        [in_ytd_promo_sales_dollars] [decimal](15, 2) NULL,
        [in_ytd_promo_cost_dollars] [decimal](15, 2) NULL,
        [in_seasonal_units] [int] NULL,
        [in_seasonal_flag] [nvarchar](2) NULL,
        [in_ytd_prime_vend_purch_units] [bigint] NULL,
        [in_ytd_other_purch_units] [bigint] NULL,
        [in_last_yr_prime_vend_purch] [bigint] NULL,
        [in_last_yr_other_purch] [bigint] NULL,
        [in_last_yr_units] [bigint] NULL,
        [in_last_yr_sales_dollars] [bigint] NULL,
        [in_last_yr_cost_dollars] [bigint] NULL,
        [in_last_yr_avg_cost_dollars] [bigint] NULL,
        [in_last_year_promo_units] [int] NULL,
        [in_last_year_seasonal_units] [int] NULL,
        [in_ytd_kit_sales_dollars] [decimal](13, 2) NULL,
        [in_ytd_kit_sales_units] [int] NULL,
        [in_fum_update_key] [nvarchar](8) NULL,
        [in_fum_array_subscript] [int] NULL,
        [in_lumber_type] [int] NULL,
        [in_unit_thickness_whole] [int] NULL,
        [in_unit_thickness_num] [int] NULL,
        [in_unit_thickness_den] [int] NULL,
        [in_unit_width_whole] [int] NULL,
        [in_unit_width_num] [int] NULL,
        [in_unit_width_den] [int] NULL,
        [in_unit_length_whole] [int] NULL,
        [in_unit_length_num] [int] NULL,
        [in_unit_length_den] [int] NULL,
        [in_months_of_purchase_history] [nvarchar](2) NULL,
        [in_price_hiding_flag] [nvarchar](1) NULL,
        [in_lifetime_units] [decimal](13, 2) NULL,
        [in_lifetime_sales_dollars] [int] NULL,
        [in_lifetime_cost_dollars] [int] NULL,
        [in_loading_required_flag] [nvarchar](1) NULL,
        [in_rental_subtype_record] [nvarchar](1) NULL,
        [in_privatefromecommercefg] [nvarchar](1) NULL,
        [in_line_item_tax_code] [nvarchar](3) NULL,
        [in_rental_price_plan] [nvarchar](15) NULL,
        [in_vista_crc_code] [nvarchar](4) NULL,
        [in_item_group] [nvarchar](2) NULL,
        [in_universal_cost_code] [nvarchar](1) NULL,
        [in_hhc_promotion_price] [decimal](17, 6) NULL,
        [in_todate_sales_dec] [decimal](8, 6) NULL,
        [in_sales_units_per_1_dec] [decimal](8, 6) NULL,
        [in_ytd_promo_units_dec] [decimal](8, 6) NULL,
        [in_lifetime_promo_units] [decimal](9, 2) NULL,
        [in_lifetime_promo_sales] [decimal](9, 2) NULL,
        [in_lifetime_credit_units] [decimal](9, 2) NULL,
        [in_lifetime_credit_sales] [decimal](9, 2) NULL,
        [in_mg_group_name] [nvarchar](14) NULL,
        [in_partner_crc_code] [nvarchar](4) NULL,
        [in_average_quantity_on_hand] [decimal](17, 6) NULL,
        [in_running_sales_dollars] [decimal](15, 2) NULL,
        [in_running_cost_dollars] [decimal](15, 2) NULL,
        [in_days_used_in_calc] [int] NULL,
        [in_last_ratio_info_update] [nvarchar](2) NULL,
        [in_lost_sales_units] [int] NULL,
        [in_lost_sales_number] [int] NULL,
        [in_buyouts_units] [int] NULL,
        [in_buyouts_number] [int] NULL,
        [in_db_update_datetime] [datetime] NULL,
        CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED 
            ([in_store] ASC, [in_item_number] ASC) WITH 
            (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, 
             ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
    ) ON [PRIMARY]
END
";
    /// <summary>
    /// Returns the script for a narrow table holding one closeout flag per store and item, with the
    /// same drop test run against inx_store and the same PK_ constraint naming. Here the store
    /// column is nvarchar(1) rather than char(1). inx_item_number allows 15 characters against 14
    /// in the other two tables, so a 15-character item number fits only here.
    /// inx_store_closeout_flag is NOT NULL, so every inserted row must carry a flag. Under
    /// IGNORE_DUP_KEY = ON, a second row for the same store and item is dropped with a warning, so
    /// the first flag written for a key is the one kept.
    /// </summary>
    public static string CreateScript_Compass_INX(string tableName = "Compass_INX") =>
    $@"
IF EXISTS (
    SELECT 1 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = 'dbo' 
    AND TABLE_NAME = '{tableName}'
)
BEGIN
    -- Check if the collation of inx_store column is different from Latin1_General_CS_AS
    IF EXISTS (
        SELECT 1
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME = '{tableName}'
        AND COLUMN_NAME = 'inx_store'
        AND COLLATION_NAME != 'Latin1_General_CS_AS'
    )
    BEGIN
        DROP TABLE [dbo].[{tableName}]
    END
END

-- Create the table if it doesn't exist
IF NOT EXISTS (
    SELECT 1 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = 'dbo' 
    AND TABLE_NAME = '{tableName}'
)
BEGIN
    CREATE TABLE [dbo].[{tableName}] (
        [inx_store] [nvarchar](1) COLLATE Latin1_General_CS_AS NOT NULL,
        [inx_item_number] [nvarchar](15) NOT NULL,
        [inx_store_closeout_flag] [nvarchar](1) NOT NULL,
        CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED 
            ([inx_store] ASC, [inx_item_number] ASC) WITH 
            (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, 
             ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
    ) ON [PRIMARY]
END
";
    /// <summary>
    /// Returns the script for a table holding only store, item_number and db_update_datetime, with
    /// the same drop test run against the column named store. Unlike the other two tables, the
    /// clustered key lists item_number before store, so rows are stored sorted by item first: all
    /// stores of item 1001 sit next to each other. Because the key is the same pair either way,
    /// uniqueness is unchanged: one row per item and store, and under IGNORE_DUP_KEY = ON a
    /// duplicate in an insert is skipped. db_update_datetime is nullable, so a row may be inserted
    /// without a timestamp.
    /// </summary>
    public static string CreateScript_Compass_dw_item(string tableName = "Compass_dw_item") =>
   $@"
IF EXISTS (
    SELECT 1 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = 'dbo' 
    AND TABLE_NAME = '{tableName}' 
)
BEGIN
    -- Check if the collation of store column is different from Latin1_General_CS_AS
    IF EXISTS (
        SELECT 1
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME = '{tableName}' 
        AND COLUMN_NAME = 'store'
        AND COLLATION_NAME != 'Latin1_General_CS_AS'
    )
    BEGIN
        DROP TABLE [dbo].[{tableName}] 
    END
END

-- Create the table if it doesn't exist
IF NOT EXISTS (
    SELECT 1 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = 'dbo' 
    AND TABLE_NAME = '{tableName}' 
)
BEGIN
    CREATE TABLE [dbo].[{tableName}] (
        [store] [nvarchar](1) COLLATE Latin1_General_CS_AS NOT NULL,
        [item_number] [nvarchar](14) NOT NULL,
        [db_update_datetime] [datetime] NULL,
        CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED 
            ([item_number] ASC, [store] ASC) WITH 
            (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, 
             ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
    ) ON [PRIMARY]
END
";

}
