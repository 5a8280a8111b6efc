/*
 * Builds T-SQL script strings for SQL Server tables used by the import: an item staging table with
 * a fixed column list, a table whose columns come from a .NET type, and several bookkeeping
 * tables. None of these methods opens a connection or runs anything; each only returns text for
 * the caller to execute. Most scripts are wrapped in an existence check so that running them again
 * leaves an existing table untouched. When a caller supplies the table name, it is escaped for use
 * inside square brackets and, where it also appears in a string literal, inside single quotes.
 */
using System;
using System.Text;
using Microsoft.Data.SqlClient;
using Z.Dapper.Plus;

namespace AlveTro.DataImport.Helpers
{
    public static partial class MeltaNex
    {


        /// <summary>
        /// Returns a script for the item staging table. When dropIfExists is set, the text from
        /// DropTableIfExistsSQL (given the unescaped tableName) comes first. The CREATE only runs
        /// when OBJECT_ID finds no user table of that name. makeIndex decides whether the table
        /// gets a composite clustered primary key.
        /// </summary>
        public static string CreateEpicorINTable(bool dropIfExists, bool makeIndex, string tableName = "Compass_IN")
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Doubling "]" keeps the name inside its brackets, so a]b becomes [a]]b]. A null
            // tableName stays null through ?. and interpolates as empty text.
            string quotedName = tableName?.Replace("]", "]]");

            // The drop text is placed ahead of the existence guard. When both run in one batch,
            // the guard then sees no table and the CREATE goes ahead.
            if (dropIfExists) sb.AppendLine(DropTableIfExistsSQL(tableName));

            // OBJECT_ID with type 'U' returns NULL when no user table has that name. Because the
            // name sits inside a string literal, single quotes are doubled on top of the bracket
            // escaping, so O'x]y becomes 'dbo.[O''x]]y]'.
            sb.AppendLine($"IF OBJECT_ID('dbo.[{quotedName?.Replace("'", "''")}]', 'U') IS NULL ");
            sb.AppendLine("BEGIN");
            // in_item_number and in_store are the only NOT NULL columns because they form the
            // optional key. in_store uses a case-sensitive collation, so 'a' and 'A' count as
            // different store codes. The list ends with a comma so the constraint can follow it.
            sb.AppendLine($@"CREATE TABLE [dbo].[{quotedName}](
	      [in_item_number] [nvarchar](14) NOT NULL,
	      [in_store] [char](1) COLLATE Latin1_General_CS_AS NOT NULL,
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
	      [in_sales_units_per_7] [bigint] NULL,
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
	      [in_db_update_datetime] [datetime] NULL, ");
            // The key is (in_item_number, in_store), named PK_ plus the escaped name. With
            // IGNORE_DUP_KEY = ON, an insert that repeats an existing key has that row discarded
            // with a warning, while the rest of the insert succeeds.
            if (makeIndex)
                sb.AppendLine($@"CONSTRAINT [PK_{quotedName}] PRIMARY KEY CLUSTERED 
          ([in_item_number] ASC,[in_store] ASC) WITH 
         (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            // Closes the column list opened by CREATE TABLE and places the table on the PRIMARY
            // filegroup.
            sb.AppendLine(@") ON [PRIMARY]");
            // Closes the BEGIN block, so the whole CREATE sits under the OBJECT_ID guard.
            sb.AppendLine("END");

            return sb.ToString();
        }


        /// <summary>
        /// Returns a script for a table holding one row per MapName, with FileDate and CreateDate.
        /// The check looks in sysobjects by name and user-table type only, so a table with that
        /// name in any schema counts as present.
        /// </summary>
        public static string CreateFileHelpersMappingVersionTable()
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendLine(" IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'FileHelperMappingVersions' and xtype = 'U') ");
            // BEGIN/END is needed because the guard covers two statements. Without the block, the
            // ALTER would run every time and fail once the default constraint already exists.
            sb.AppendLine(" BEGIN ");
            sb.AppendLine("CREATE TABLE [dbo].[FileHelperMappingVersions]( ");
            sb.AppendLine("\t[MapName] [nvarchar](100) NOT NULL, ");
            sb.AppendLine("\t[FileDate] [datetime] NOT NULL, ");
            sb.AppendLine("\t[CreateDate] [datetime] NOT NULL, ");
            sb.AppendLine(" CONSTRAINT [PK_FileHelperMappingVersions] PRIMARY KEY CLUSTERED ");
            sb.AppendLine("( ");
            sb.AppendLine("\t[MapName] ASC ");
            // IGNORE_DUP_KEY = OFF here, so inserting a MapName that is already present fails
            // instead of being skipped.
            sb.AppendLine(")WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            sb.AppendLine(") ON [PRIMARY] ");
            sb.AppendLine(" ");
            // The getdate() default lets inserts leave out CreateDate even though the column is
            // NOT NULL.
            sb.AppendLine("ALTER TABLE [dbo].[FileHelperMappingVersions] ADD CONSTRAINT [DF_FileHelperMappingVersions_CreateDate] DEFAULT (getdate()) FOR [CreateDate] ");
            sb.AppendLine("\tEND ");
            return sb.ToString();
        }


        /// <summary>
        /// creates script to evaluate if table GlobalFileConfig and its PK exist and, if not, yet them
        /// </summary>
        /// <returns></returns>
        public static string CreateGlobalFileConfigTable()
        {
            var sb = new System.Text.StringBuilder();

            // With no BEGIN/END, the IF guards only the next statement. That is enough here
            // because the script contains a single CREATE TABLE.
            sb.AppendLine(@"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'GlobalFileConfig' and xtype = 'U') ");
            sb.AppendLine(@" CREATE TABLE [dbo].[GlobalFileConfig]( ");
            // ID is an identity column and the sole key, so Section, Name and Key can repeat
            // across rows.
            sb.AppendLine(" \t[ID] [int] IDENTITY(1,1) NOT NULL, ");
            sb.AppendLine(" \t[Section] [nvarchar](50) NOT NULL, ");
            sb.AppendLine(" \t[Name] [nvarchar](200) NOT NULL, ");
            sb.AppendLine(" \t[Key] [nvarchar](200) NOT NULL, ");
            sb.AppendLine(" \t[Value] [nvarchar](max) NULL, ");
            sb.AppendLine(@"  CONSTRAINT [PK_GlobalFileConfig] PRIMARY KEY CLUSTERED ");
            sb.AppendLine(@" ( ");
            sb.AppendLine(" \t[ID] ASC ");
            sb.AppendLine(@" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            // TEXTIMAGE_ON names the filegroup for large-value data, which applies to the
            // nvarchar(max) Value column.
            sb.AppendLine(@" ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY] ");
            return sb.ToString();
        }


        /// <summary>
        /// Returns a guarded script for a processing-log table with an identity key.
        /// RecordsImported and CreateDate are NOT NULL with no default, so every insert must supply
        /// both.
        /// </summary>
        public static string CreateImportProcessingTable()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'ImportProcessing' and xtype = 'U') ");
            sb.AppendLine(@" CREATE TABLE [dbo].[ImportProcessing]( ");
            sb.AppendLine(" \t[ID] [int] IDENTITY(1,1) NOT NULL, ");
            sb.AppendLine(" \t[POSName] [nvarchar](100) NULL, ");
            sb.AppendLine(" \t[DLLName] [nvarchar](100) NULL, ");
            sb.AppendLine(" \t[POSStoreNumber] [nvarchar](10) NULL, ");
            sb.AppendLine(" \t[BaseImportFileName] [nvarchar](100) NULL, ");
            sb.AppendLine(" \t[RecordsImported] [int] NOT NULL, ");
            sb.AppendLine(" \t[CreateDate] [datetime] NOT NULL, ");
            sb.AppendLine(@"  CONSTRAINT [PK_ImportProcessing] PRIMARY KEY CLUSTERED ");
            sb.AppendLine(@" ( ");
            sb.AppendLine(" \t[ID] ASC ");
            sb.AppendLine(@" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            sb.AppendLine(@" ) ON [PRIMARY] ");
            return sb.ToString();
        }


        /// <summary>
        /// Creates the queue of stores an import has loaded if absent: one row per store number,
        /// with the mapping it was loaded with and when (see UpdateStoresToProcessSQL).
        /// </summary>
        public static string CreateStoresToProcessTable()
        {
            StringBuilder sb = new StringBuilder();
            // As with the other guarded scripts, the IF covers only the single CREATE that
            // follows.
            sb.AppendLine(@"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'StoresToProcess' and xtype = 'U') ");
            sb.AppendLine(@" CREATE TABLE [dbo].[StoresToProcess]( ");
            // The key is declared inline, so SQL Server generates the constraint name. Inserting a
            // store number that is already present fails.
            sb.AppendLine(" \t[StoreNumber] [nvarchar](10) NOT NULL PRIMARY KEY, ");
            sb.AppendLine(" \t[MappingName] [nvarchar](100) NULL, ");
            sb.AppendLine(" \t[CreateDate] [datetime] NULL ");
            sb.AppendLine(@" ) ");
            return sb.ToString();
        }


        /// <summary>
        /// Builds a guarded CREATE TABLE from the public properties of type. Optional public static
        /// hooks on the type, looked up by name and each called with a property name, decide key
        /// membership, exclusion, string length and decimal precision. If a hook is missing, no
        /// property is a key, none are excluded, strings get no length and decimals get no
        /// precision. Two audit columns are always appended.
        /// </summary>
        public static string CreateImportTableFromTypeSQL(Type type, string tableName)
        {
            // sb collects the table body and pks collects the comma-separated key column list. The
            // two are joined only at the end.
            var sb = new System.Text.StringBuilder();    //for the table create
            var pks = new System.Text.StringBuilder();   //for the PK for the the table
            string quotedName = tableName?.Replace("]", "]]");

            try
            {
                // Columns appear in the order GetProperties returns the properties, apart from a
                // possible leading ID column.
                var propList = type.GetProperties();
                // Each hook is invoked with a null target and one argument, so it has to be static
                // and accept the property name. GetMethod by name alone throws
                // AmbiguousMatchException if the hook is overloaded.
                var isKeyMethod = type.GetMethod("IsKeyField");
                var lenMethod = type.GetMethod("FieldMaxLength");
                var decMethod = type.GetMethod("FieldDecimalPrecision");
                var ignoreMethod = type.GetMethod("IgnoreField");

                sb.AppendLine($"IF OBJECT_ID('dbo.[{quotedName?.Replace("'", "''")}]', 'U') IS NULL ");
                sb.AppendLine($"CREATE TABLE [dbo].[{quotedName}] (");
                sb.Append(" ");

                //first check if there is a property flagged as a key.  The same flag can be used to signal
                //"IsUniqueKey" because SQL Server will treat Unique Keys and Primary Key as the same in this case
                bool hasKey = false;
                // This first pass only decides whether any usable key exists. It stops at the
                // first one it finds and writes nothing.
                foreach (var propertyInfo in propList)
                {
                    bool isKey = false;
                    if (isKeyMethod != null)
                        isKey = Convert.ToBoolean(isKeyMethod.Invoke(null, new object[] { propertyInfo.Name }));

                    // A property flagged both as key and as ignored does not count as a key,
                    // matching the second pass, which skips ignored properties entirely.
                    if (isKey && ignoreMethod != null)
                        isKey = !Convert.ToBoolean(ignoreMethod.Invoke(null, new object[] { propertyInfo.Name }));

                    if (isKey)
                    {
                        hasKey = true;
                        break;
                    }
                }

                //If we don't have a Key already specified then we want to add an IDentity field that will be part of the PK
                if (!hasKey)
                {
                    // With no usable key, a leading identity ID column becomes the key. For
                    // example, properties Name and Qty with no keys give ID, Name, Qty, CreateDate
                    // and LastUpdate, with the key on ID. The trailing comma means the first
                    // property column needs none before it.
                    sb.AppendLine($"ID int IDENTITY(1,1) NOT NULL, ");
                    pks.AppendLine($"[ID] ASC ");
                }

                // first controls the separators: each column after the first written property gets
                // ", " in front of it.
                bool first = true;
                foreach (var propertyInfo in propList)
                {
                    bool isKey = false;
                    bool ignore = false;
                    short maxLen = 0;
                    string decPlaces = "";

                    // Both hooks are asked again for each property, so the first pass and this
                    // pass agree on which properties are keys.
                    if (isKeyMethod != null)
                        isKey = Convert.ToBoolean(isKeyMethod.Invoke(null, new object[] { propertyInfo.Name }));

                    if (ignoreMethod != null)
                        ignore = Convert.ToBoolean(ignoreMethod.Invoke(null, new object[] { propertyInfo.Name }));

                    // An ignored property produces no column and never enters the key, even if it
                    // is flagged as a key.
                    if (ignore)
                        continue;

                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        sb.Append(", ");
                    }

                    // SQLTypeAsString supplies the base SQL type for the property's CLR type.
                    // Length or precision is appended below.
                    string sqlType = SQLTypeAsString(propertyInfo.PropertyType);

                    //Get the Length method if it exists and add that to the field type
                    if (propertyInfo.PropertyType.Name == "String" && lenMethod != null)
                    {
                        maxLen = Convert.ToInt16(lenMethod.Invoke(null, new object[] { propertyInfo.Name }));
                        sqlType += $"({maxLen})";
                    }

                    //Get the Decimal Precision Method if it Exists and add that to the field type
                    if (propertyInfo.PropertyType.Name == "Decimal" && decMethod != null)
                    {
                        // The hook's result is appended exactly as returned, with no parentheses
                        // added, so it has to return text such as "(17, 6)".
                        decPlaces = Convert.ToString(decMethod.Invoke(null, new object[] { propertyInfo.Name }));
                        sqlType += $"{decPlaces}";
                    }

                    //Add the field to the Key section
                    if (isKey)
                    {
                        //if more than 1 key needs to add the comma for the next field in the key
                        if (pks.Length > 0)
                            pks.Append(", ");

                        // Key columns join pks in property order, and that order becomes the
                        // column order of the clustered key.
                        pks.Append($"[{propertyInfo.Name}]");
                    }


                    // Key columns are NOT NULL because primary key columns cannot hold NULL. Every
                    // other property column allows NULL.
                    var notNull = (isKey) ? "NOT NULL" : "NULL";
                    // No comma ends this line; the next column, or the audit columns below,
                    // prepend their own.
                    sb.AppendLine($"[{propertyInfo.Name}] {sqlType} {notNull}");
                }

                // CreateDate and LastUpdate are added to every generated table. Both default to
                // GETDATE() only when a row is inserted.
                sb.Append(", ");
                sb.AppendLine($"CreateDate DATETIME NOT NULL DEFAULT(GETDATE()) ");
                sb.Append(", ");
                sb.AppendLine($"LastUpdate DATETIME NOT NULL DEFAULT(GETDATE()) ");

                //Add the PK
                if (pks.Length > 0)
                {
                    // By this point pks holds either [ID] or at least one key column, because the
                    // first pass only sets hasKey for a key that is not ignored.
                    sb.AppendLine($@"CONSTRAINT [PK_{quotedName}] PRIMARY KEY CLUSTERED ");
                    sb.AppendLine($@"( ");
                    sb.AppendLine($@" {pks}");
                    // IGNORE_DUP_KEY = OFF, unlike the item staging table, so an insert that
                    // repeats a key fails the statement.
                    sb.AppendLine($@")WITH (STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF) ON [PRIMARY] ");
                }

                sb.AppendLine($") ON [PRIMARY] ");
            }
            catch (Exception)
            {
                // The bare throw keeps the original stack trace. An exception raised inside a hook
                // reaches the caller wrapped in a TargetInvocationException from
                // MethodInfo.Invoke.
                throw;
            }

            return sb.ToString();
        }
    }
}
