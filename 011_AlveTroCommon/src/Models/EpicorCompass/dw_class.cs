/*
 * Describes a class within a store, identified by the store and class strings; each numeric
 * measure is nullable and starts as null.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_class
    {
        public string dwcl_store { get; set; }

        public string dwcl_class { get; set; }

        public string dwcl_class_name { get; set; }

        public decimal? dwcl_gross_profit_pct { get; set; }

        public int? dwcl_square_feet { get; set; }

        public int? dwcl_linear_feet { get; set; }
    }
}
