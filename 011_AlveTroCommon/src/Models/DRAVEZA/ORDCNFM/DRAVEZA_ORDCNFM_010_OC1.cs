/*
 * Parses one OC1 detail line of at least 250 characters into trimmed fixed-position fields,
 * turning implied-decimal amounts and dates into typed values. Parsing is lenient: unreadable
 * amounts become zero, a bad AR invoice date takes the fixed fallback set in the constructor, a
 * bad in-stock date becomes null and a bad day code becomes zero, so only a blank or short line
 * throws.
 */
using System;


namespace AlveTro.Common.Models.DRAVEZA.ORDCNFM

{
    public class DRAVEZA_ORDCNFM_010_OC1
    {



        public string RecordType { get; set; }  // 3 chars
        public string MemberNumber { get; set; }  // 6 chars
        public string BillingInvoiceNumber { get; set; }  // 7 chars
        public DateTime? ARInvoiceDate { get; set; }  // 8 chars
        public string ItemNumber { get; set; }  // 6 chars
        /// <summary>
        /// Quantities and units stay as trimmed text, not numbers.
        /// </summary>
        public string QuantityShipped { get; set; }  // 5 chars, 9(5)
        public string UnitShipped { get; set; }  // 2 chars
        public string ItemSubstituted { get; set; }  // 6 chars
        public decimal SuggestedRetail { get; set; }  // 7 chars, 9(5)V99
        public decimal MemberRetail { get; set; }  // 7 chars, 9(5)V99
        public decimal SuggestedAuxRetail { get; set; }  // 7 chars, 9(5)V99
        public string AuxQty { get; set; }  // 5 chars
        public string AuxUnit { get; set; }  // 2 chars
        public string MarginCode { get; set; }  // 2 chars
        public decimal ItemMemberCost { get; set; }  // 7 chars, 9(4)V999
        public string ClassCode { get; set; }  // 4 chars
        public string GridNumber { get; set; }  // 6 chars
        public string PromotionalCode { get; set; }  // 4 chars
        public int DayCode { get; set; }  // 1 char


        public string StatusCode { get; set; }  // 1 char


        public string PONUMBER { get; set; }  // 10 chars
        public string SubstitutionInformation { get; set; }  // 1 char
        public string ShippedProductCode_GTIN { get; set; }  // 14 chars
        public string OrderedProductCode_GTIN { get; set; }  // 14 chars
        public string ProductOrderSwitch { get; set; }  // 1 char
        public string CountryOfOrigin { get; set; }  // 3 chars
        public string MbrPersonalSKU { get; set; }  // 9 chars
        public string InvoicePage { get; set; }  // 3 chars
        public string InvoiceLine { get; set; }  // 3 chars
        public string ToteNumber { get; set; }  // 5 chars
        public string OrderType { get; set; }  // 1 char
        public string PickType { get; set; }  // 1 char
        public string SmallParcelTracking { get; set; }  // 30 chars
        /// <summary>
        /// The constructor reads FreightBilling as 7 characters at 192 and EstimatedInStockDate as
        /// 8 characters at 224.
        /// </summary>
        public decimal FreightBilling { get; set; }
        public string CustomerPO { get; set; }  // 10 chars
        public DateTime? EstimatedInStockDate { get; set; }


        /// <summary>
        /// Splits the field from the right by the digit count after V and inserts a point. Example:
        /// "9(5)V99" gives 2 places, so "0012345" becomes "00123.45" = 123.45, while "9(4)V999"
        /// turns the same text into 12.345. Formats without V, blank fields and fields shorter than
        /// the place count return zero.
        /// </summary>
        private decimal ParseDecimalField(string fieldValue, string format)
        {
            var decimalIndex = format.IndexOf('V');
            if (decimalIndex != -1)
            {
                try
                {
                    int decimalPlaces = format.Length - decimalIndex - 1;
                    string wholePart = fieldValue.Substring(0, fieldValue.Length - decimalPlaces);
                    string decimalPart = fieldValue.Substring(fieldValue.Length - decimalPlaces, decimalPlaces);

                    // Invariant culture keeps "." as the separator on any machine;
                    // NumberStyles.Number also accepts a leading sign and surrounding spaces.
                    if (decimal.TryParse(wholePart + "." + decimalPart, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal result))
                    {
                        return result;
                    }
                }
                catch (Exception)
                {
                    // If there is any error in conversion, fallback to a safe value or error handling.
                }
            }
            return decimal.Zero;
        }

        /// <summary>
        /// Only the CCYY names are translated to .NET patterns; any other format is used as an
        /// exact .NET pattern. Returns null instead of throwing on a mismatch, including blank
        /// fields.
        /// </summary>
        private DateTime? ParseDateTimeField(string fieldValue, string format)
        {
            switch (format)
            {
                case "CCYYMMDDHHMMSS":
                    if (DateTime.TryParseExact(fieldValue, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime fullDateTime))
                    {
                        return fullDateTime;
                    }
                    break;
                case "CCYYMMDD":
                    if (DateTime.TryParseExact(fieldValue, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime date))
                    {
                        return date;
                    }
                    break;
                default:
                    if (DateTime.TryParseExact(fieldValue, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime defaultDate))
                    {
                        return defaultDate;
                    }
                    break;
            }
            return null;
        }

        public DRAVEZA_ORDCNFM_010_OC1(string input)
        {
            // The last field read ends at 232, so the 250-character minimum covers every offset;
            // longer lines are accepted.
            if (string.IsNullOrWhiteSpace(input) || input.Length < 250)
            {
                throw new ArgumentException("Input string is not valid or too short.");
            }

            RecordType = input.Substring(0, 3).Trim();
            MemberNumber = input.Substring(3, 6).Trim();
            // Offset 9, between the member number and the invoice number, is not read.
            BillingInvoiceNumber = input.Substring(10, 7).Trim();
            // A blank or invalid date falls back to a fixed date rather than null, unlike
            // EstimatedInStockDate.
            ARInvoiceDate = ParseDateTimeField(input.Substring(17, 8).Trim(), "CCYYMMDD") ?? new DateTime(2000, 01, 01);
            ItemNumber = input.Substring(25, 6).Trim();
            QuantityShipped = input.Substring(31, 5).Trim();
            UnitShipped = input.Substring(36, 2).Trim();
            ItemSubstituted = input.Substring(38, 6).Trim();
            SuggestedRetail = ParseDecimalField(input.Substring(44, 7).Trim(), "9(5)V99");
            MemberRetail = ParseDecimalField(input.Substring(51, 7).Trim(), "9(5)V99");
            SuggestedAuxRetail = ParseDecimalField(input.Substring(58, 7).Trim(), "9(5)V99");
            AuxQty = input.Substring(65, 5).Trim();
            AuxUnit = input.Substring(70, 2).Trim();
            MarginCode = input.Substring(72, 2).Trim();
            // Three implied decimals here: "0012345" becomes 12.345.
            ItemMemberCost = ParseDecimalField(input.Substring(74, 7).Trim(), "9(4)V999");
            ClassCode = input.Substring(81, 4).Trim();
            GridNumber = input.Substring(85, 6).Trim();
            PromotionalCode = input.Substring(91, 4).Trim();
            // A blank or non-numeric day code becomes 0.
            DayCode = ParseIntegerField(input.Substring(95, 1).Trim());
            StatusCode = input.Substring(96, 1).Trim();
            PONUMBER = input.Substring(97, 10).Trim();
            SubstitutionInformation = input.Substring(107, 1).Trim();
            ShippedProductCode_GTIN = input.Substring(108, 14).Trim();
            OrderedProductCode_GTIN = input.Substring(122, 14).Trim();
            ProductOrderSwitch = input.Substring(136, 1).Trim();
            CountryOfOrigin = input.Substring(137, 3).Trim();
            MbrPersonalSKU = input.Substring(140, 9).Trim();
            InvoicePage = input.Substring(149, 3).Trim();
            InvoiceLine = input.Substring(152, 3).Trim();
            ToteNumber = input.Substring(155, 5).Trim();
            OrderType = input.Substring(160, 1).Trim();
            PickType = input.Substring(161, 1).Trim();
            SmallParcelTracking = input.Substring(162, 30).Trim();
            // The format has no parenthesised count but still two digits after V, so "0001500"
            // becomes 15.00.
            FreightBilling = ParseDecimalField(input.Substring(192, 7).Trim(), "99999V99");
            // Characters 199 to 208 and 219 to 223 are not read.
            CustomerPO = input.Substring(209, 10).Trim();
            EstimatedInStockDate = ParseDateTimeField(input.Substring(224, 8).Trim(), "CCYYMMDD");
        }

        /// <summary>
        /// Uses int.TryParse with the current culture and returns 0 on failure instead of throwing.
        /// </summary>
        int ParseIntegerField(string v)
        {
            return int.TryParse(v, out int result) ? result : 0;
        }
    }
}
