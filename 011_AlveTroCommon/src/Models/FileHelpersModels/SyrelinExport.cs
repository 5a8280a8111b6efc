/*
 * Describes one comma-separated line of 18 columns for the FileHelpers library, mapped in
 * declaration order, mixing store and SKU text with prices, costs, quantities and rule names. The
 * class carries no header-skipping attribute, so on reading every line is taken as a record.
 */
using FileHelpers;

namespace AlveTro.Common.Models.FileHelpersModels
{
    [DelimitedRecord(",")]
    public class SyrelinExport
    {
        public string? StoreNumber { get; set; }
        public string? SKU { get; set; }
        /// <summary>
        /// The Decimal converter with "." fixes the decimal separator as a period whatever the
        /// machine culture, so "12.50" reads as 12.50 and values are written the same way.
        /// </summary>
        [FieldConverter(ConverterKind.Decimal, ".")]
        public decimal FuturePrice { get; set; }
        [FieldConverter(ConverterKind.Decimal, ".")]
        public decimal CurrentPrice { get; set; }
        [FieldConverter(ConverterKind.Decimal, ".")]
        public decimal Impact { get; set; }
        [FieldConverter(ConverterKind.Decimal, ".")]
        public decimal CPFPVar { get; set; }
        public string? Department { get; set; }
        public string? Class { get; set; }
        public string? Description { get; set; }
        [FieldConverter(ConverterKind.Decimal, ".")]
        public decimal SybefenRetail { get; set; }
        [FieldConverter(ConverterKind.Decimal, ".")]
        public decimal Level1 { get; set; }
        [FieldConverter(ConverterKind.Decimal, ".")]
        public decimal Level2 { get; set; }
        [FieldConverter(ConverterKind.Decimal, ".")]
        public decimal StoreCost { get; set; }
        [FieldConverter(ConverterKind.Decimal, ".")]
        public decimal Last12 { get; set; }
        [FieldConverter(ConverterKind.Decimal, ".")]
        public decimal OnHand { get; set; }
        public string? PricingStrategy { get; set; }
        public string? PSRule { get; set; }
        public string? RedLabel { get; set; }
    }
}
