/*
 * Holds a reduced copy of an inventory item record, with every field, including prices, costs,
 * period sales units and the update timestamp, kept as a plain string. It has no behaviour of its
 * own. The Serializable attribute lets runtime serializers that require it write and read
 * instances.
 */
using System;

namespace AlveTro.Common.Models.EpicorCompass
{
    [Serializable]
    public class IN_Model_Backup
    {
        public string in_item_number { get; set; }

        public string in_store { get; set; }

        public string in_department { get; set; }  

        public string in_class { get; set; }
   
        public string in_item_description { get; set; }

        public string in_mfg_part_number { get; set; }

        /// <summary>
        /// Prices and costs here are strings, so no numeric format is enforced. IN_Model_mySql
        /// holds these same property names as decimal?, so copying between the two classes needs
        /// parsing one way and formatting the other.
        /// </summary>
        public string in_retail_price { get; set; }

        public string in_replacement_cost { get; set; }

        public string in_market_cost { get; set; }

        public string in_sales_units_per_1 { get; set; }

        public string in_sales_units_per_2 { get; set; }

        public string in_sales_units_per_3 { get; set; }

        public string in_sales_units_per_4 { get; set; }

        public string in_sales_units_per_5 { get; set; }

        public string in_sales_units_per_6 { get; set; }

        public string in_sales_units_per_7 { get; set; }

        public string in_sales_units_per_8 { get; set; }

        public string in_sales_units_per_9 { get; set; }

        public string in_sales_units_per_10 { get; set; }

        public string in_sales_units_per_11 { get; set; }

        public string in_sales_units_per_12 { get; set; }

        public string in_sales_units_per_13 { get; set; }

        public string in_last_yr_units { get; set; }

        public string in_db_update_datetime { get; set; }
    }
}
