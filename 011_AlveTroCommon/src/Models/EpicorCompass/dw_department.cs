/*
 * Describes a department within a store, with nullable gross profit and floor measures; the
 * non-merchandise flag is a free string.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_department
    {
        public string dwde_store_number { get; set; }

        public string dwde_department { get; set; }

        public string dwde_dept_name { get; set; }

        public decimal? dwde_std_gross_profit { get; set; }

        public int? dwde_square_feet { get; set; }

        public int? dwde_linear_feet { get; set; }

        public string dwde_non_merchandise_flag { get; set; }
    }
}
