/*
 * Describes a fineline code within a store by its name and by nullable space and stock-depth
 * measures.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_fineline
    {
        public string dwfi_store { get; set; }

        public string dwfi_fineline_code { get; set; }

        public string dwfi_fineline_name { get; set; }

        public int? dwfi_square_feet { get; set; }

        public int? dwfi_linear_feet { get; set; }

        public int? dwfi_stock_depth { get; set; }
    }
}
