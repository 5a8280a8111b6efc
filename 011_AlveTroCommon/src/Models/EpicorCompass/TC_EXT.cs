/*
 * A one-property type holding only a tax code string named like TC's.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class TC_EXT
    {
        public string? tc_tax_code { get; set; }
    }
}
