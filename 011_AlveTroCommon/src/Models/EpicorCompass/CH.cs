/*
 * Holds sales and cost dollar totals for a customer number, department and store id combination.
 * Each total is a nullable numeric(15,2) decimal.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class CH
    {
        public string ch_customer_number { get; set; } // char(15)
        public string ch_department { get; set; } // char(6)
        public string ch_store_id { get; set; } // char(8)
        /// <summary>
        /// Totals come in sales and cost pairs for ptd, ytd, last_yr and last_per. numeric(15,2)
        /// allows 13 digits before the point, e.g. 1234567890123.45.
        /// </summary>
        public decimal? ch_sales_dollars_ptd { get; set; } // numeric(15,2)
        public decimal? ch_cost_dollars_ptd { get; set; } // numeric(15,2)
        public decimal? ch_sales_dollars_ytd { get; set; } // numeric(15,2)
        public decimal? ch_cost_dollars_ytd { get; set; } // numeric(15,2)
        public decimal? ch_sales_dollars_last_yr { get; set; } // numeric(15,2)
        public decimal? ch_cost_dollars_last_yr { get; set; } // numeric(15,2)
        public string ch_sales_rank { get; set; } // nvarchar(2)
        public decimal? ch_sales_dollars_last_per { get; set; } // numeric(15,2)
        public decimal? ch_cost_dollars_last_per { get; set; } // numeric(15,2)
        public NullableDateTime ch_db_update_datetime { get; set; } // datetime       
    }
}
