/*
 * Plain data row pairing a month name with units and a percentage.
 */
namespace AlveTro.ViewModels
{
    public class SkuSalesUnitHistory
    {
        public decimal Percentage { get; set; }
        public string MonthName { get; set; } = string.Empty;
        public decimal Units { get; set; }

    }
}
