/*
 * Maps one spreadsheet row onto properties by column caption, using FileHelpers caption
 * attributes. IsValidHeader lets a caller tell whether the row just read is the header row itself,
 * by comparing each text field with its own caption, so that row can be skipped or used to confirm
 * the column layout. Every column except the KVI flag is kept as a raw string, so numbers and
 * dates in the sheet must be parsed by whatever consumes the model.
 */
using FileHelpers;

namespace AlveTro.Models
{
    public class BloomExcelDataModel
    {
        /// <summary>
        /// True only when every one of the seventeen string fields holds exactly its caption text.
        /// The comparison is ordinal and case-sensitive, so a sheet headed "store number" gives
        /// false. Fields start as empty strings, so an untouched instance gives false rather than
        /// throwing.
        /// </summary>
        public bool IsValidHeader
        {
            get
            {
                if (StoreNumber.Equals("Store Number") &&
                   SKU.Equals("SKU") &&
                   Description.Equals("Description") &&
                   Department.Equals("Department") &&
                   FamilyClass.Equals("Family/Class") &&
                   Category.Equals("Category") &&
                   AverageCost.Equals("Average Cost") &&
                   LatestReplacementCost.Equals("Latest Replacement Cost") &&
                   RetailPrice.Equals("Retail Price") &&
                   RetailPriceTax.Equals("RETAIL PRICE - TAX") &&
                   QuantityonHand.Equals("Quantity on Hand") &&
                   Last12MonthUnitSales.Equals("Last 12 Month Unit Sales") &&
                   Last12MonthSales.Equals("Last 12 Month Sales $") &&
                   Last12MonthAverageCost.Equals("Last 12 Month Average Cost") &&
                   Last12MonthGrossProfit.Equals("Last 12 Months Gross Profit $") &&
                    DateAdded.Equals("Date Added") &&
                    SupplierNo.Equals("Supplier no"))
                {
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// This is the only non-string column and the only one IsValidHeader does not compare.
        /// </summary>
        [FieldCaptionAttribute("KVI Status Flag")]
        public bool KVIStatusFlag { get; set; }

        [FieldCaptionAttribute("Average Cost")]
        public string AverageCost { get; set; } = string.Empty;

        [FieldCaptionAttribute("Category")]
        public string Category { get; set; } = string.Empty;

        [FieldCaptionAttribute("Date Added")]
        public string DateAdded { get; set; } = string.Empty;

        [FieldCaptionAttribute("Department")]
        public string Department { get; set; } = string.Empty;

        [FieldCaptionAttribute("Description")]
        public string Description { get; set; } = string.Empty;

        [FieldCaptionAttribute("Family/Class")]
        public string FamilyClass { get; set; } = string.Empty;

        [FieldCaptionAttribute("Last 12 Month Average Cost")]
        public string Last12MonthAverageCost { get; set; } = string.Empty;

        /// <summary>
        /// This caption reads "Months" in the plural while its neighbours read "Month", and
        /// IsValidHeader expects exactly this plural text.
        /// </summary>
        [FieldCaptionAttribute("Last 12 Months Gross Profit $")]
        public string Last12MonthGrossProfit { get; set; } = string.Empty;

        [FieldCaptionAttribute("Last 12 Month Sales $")]
        public string Last12MonthSales { get; set; } = string.Empty;

        [FieldCaptionAttribute("Last 12 Month Unit Sales")]
        public string Last12MonthUnitSales { get; set; } = string.Empty;

        [FieldCaptionAttribute("Latest Replacement Cost")]
        public string LatestReplacementCost { get; set; } = string.Empty;

        [FieldCaptionAttribute("Quantity on Hand")]
        public string QuantityonHand { get; set; } = string.Empty;

        [FieldCaptionAttribute("Retail Price")]
        public string RetailPrice { get; set; } = string.Empty;

        /// <summary>
        /// This caption is upper case, and IsValidHeader matches it in that exact case.
        /// </summary>
        [FieldCaptionAttribute("RETAIL PRICE - TAX")]
        public string RetailPriceTax { get; set; } = string.Empty;

        [FieldCaptionAttribute("SKU")]
        public string SKU { get; set; } = string.Empty;

        [FieldCaptionAttribute("Store Number")]
        public string StoreNumber { get; set; } = string.Empty;

        [FieldCaptionAttribute("Supplier no")]
        public string SupplierNo { get; set; } = string.Empty;
    }
}
