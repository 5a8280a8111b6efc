/*
 * Describes one comma-separated record read with FileHelpers after skipping a header line, with
 * static lookups for naming, keying, sizing and deduplicating its fields. Property names are
 * matched exactly in every lookup, so callers must pass them in this casing. The store column goes
 * through the nested TrimLeadingZeros converter as it is read, so the store number is already
 * normalised when it reaches the StoreNumber column or the duplicate key.
 */
using FileHelpers;
using System;
using System.Web;

namespace GarteLor
{
    [IgnoreFirst(1)]
    [DelimitedRecord(",")]
    public class Ars
    {

        public string Sku { get; set; }
        public string AltSku { get; set; }

        /// <summary>
        /// Trimmed on read, so "0012" is stored as "12" and padded and unpadded store numbers
        /// produce the same duplicate key.
        /// </summary>
        [FieldConverter(typeof(TrimLeadingZeros))]
        public string Store { get; set; }
        public string Dept { get; set; }
        public string Description { get; set; }
        [FieldCaption("CurrentPrice")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal CurrentPrice { get; set; }

        [FieldCaption("OnHand")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal OnHand { get; set; }
        public string PrimeVendor { get; set; }

        /// <summary>
        /// No converter is named for H1 or Cost, so FileHelpers' default decimal parsing applies;
        /// only the empty-to-0 rule is set.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H1 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal Cost { get; set; }

        public static string StoreFieldName(string fieldName)
        {

            // Case-sensitive: "sku" is not matched and gives "NA-sku".
            switch (fieldName)
            {
                case "Sku":
                    return "SKU";
                case "AltSku":
                    return "AltSku";
                case "Store":
                    return "StoreNumber";
                case "Description":
                    return "Description";
                case "Dept":
                    return "Dept";
                case "CurrentPrice":
                    return "CurrentPrice";
                case "Cost":
                    return "COST";
                case "OnHand":
                    return "OnHand";
                case "PrimeVendor":
                    return "PrimeVendor";
                case "H1":
                    return "History1";
                default:
                    return "NA-" + fieldName;
            }

        }


        public static bool IsKeyField(string fieldName)
        {

            string[] keyFields = ["Sku","Store"];
 

            return Array.IndexOf(keyFields, fieldName) > -1;
        }
        public static bool IgnoreField(string fieldName)
        {

            string[] ignoreFields = [""]; 
            return Array.IndexOf(ignoreFields, fieldName) > -1;
        }

        public static string SearchPattern()
        {
            // Input files for this layout are picked by the .csv extension.
            return "*.csv";
        }
     

        public static string FieldDecimalPrecision(string fieldName)
        {
            // Every field gets precision 19 and scale 4, whatever name is passed.
            return  "(19,4)";

          
        }

    
        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// The key is the SKU followed by the already-trimmed store. For example, SKU "A1" at store
        /// "0012" gives "A1|12".
        /// </summary>
        public string DuplicateCheckValue()
        { 
            return Sku + "|" + Store;

        }

        public static short FieldMaxLength(string fieldName)
        {

            // Exact-case match; PrimeVendor and Store share the 10 limit, and unlisted fields such
            // as H1 or Cost get 250.
            switch (fieldName)
            {
                case "Sku":
                case "AltSku":
                    return 25;
                case "PrimeVendor":
                case "Store":
                    return 10;
                case "Dept":
                    return 50;
                case "Description":
                    return 100;
                default:
                    return 250;
            }

        }

        /// <summary>
        /// FileHelpers converter that strips leading zeros from the store text but always keeps at
        /// least one digit.
        /// </summary>
        public class TrimLeadingZeros : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    // TrimStart removes every leading '0', and PadLeft(1, '0') adds one back only
                    // when nothing is left: "0012" becomes "12", and "000" becomes "" and then
                    // "0".
                    return from.TrimStart('0').PadLeft(1, '0');
                }
                // Null or empty input also reads as "0".
                return "0";
            }

            public override string FieldToString(object fieldValue)
            {
                // Writes the stored string back unchanged, so trimmed zeros are not restored on
                // output.
                return fieldValue.ToString();
            }
        }

    }
}
