/*
 * Pairs a nullable quarter number with a quarter string label.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_dates_qtrs
    {
        public int? dwqtr_quarter_number { get; set; }

        public string dwqtr_quarter { get; set; }
    }
}
