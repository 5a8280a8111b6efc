/*
 * Pairs a tax code with a sale amount and a tax amount.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class TCT
    {
        public string? tct_tax_code { get; set; }

        /// <summary>
        /// Non-nullable, so an unset value reads 0m, while tct_tax stays null.
        /// </summary>
        public decimal tct_sale { get; set; }

        public decimal? tct_tax { get; set; }

        public NullableDateTime? tct_db_update_datetime { get; set; }
    }
}
