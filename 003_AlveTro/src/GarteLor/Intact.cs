/*
 * Describes one row of a comma-separated stock file for FileHelpers, skipping the header and
 * filling properties in declaration order. Blank numeric cells become 0 through FieldNullValue,
 * and DescriptionConverter strips tabs and line breaks from descriptions. Static methods answer
 * per-field questions by name: key and ignored fields, the mapped name, maximum length, decimal
 * precision, and the file-name pattern. StoreFieldName and FieldMaxLength upper-case their input,
 * so they ignore case.
 */
using System;
using System.Globalization;
using FileHelpers;

namespace GarteLor
{
    [IgnoreFirst]
    [DelimitedRecord(",", null)]
    public class Intact
    {
        /// <summary>
        /// Each property takes the column at its position, so Store must stay first and Sku second.
        /// </summary>
        public string Store {get; set;}
        public string Sku {get; set;}
        [FieldConverter(typeof(DescriptionConverter))]
        public string Description {get; set;}
        public string Dept {get; set;}
        public string Class {get; set;}
        public string PG {get; set;}
        public string Location {get; set;}
        /// <summary>
        /// An empty cell reads as 0 rather than failing. The same rule covers OnHand, the history
        /// columns, COST and TaxRate.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        public decimal CurrentPrice {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal OnHand {get; set;}
        public string AVendor {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H0 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H1 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H2 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H3 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H4 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H5 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H6 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H7 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H8 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H9 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H10 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H11 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H12 {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal COST {get; set;}
        public string SVelocity {get; set;}
        [FieldNullValue(typeof(decimal), "0")]
        public decimal TaxRate {get; set;}
        public string Comp5 {get; set;}
        public string AltSku {get; set;}
        /// <summary>
        /// Unlike the decimals, this date has no FieldNullValue or converter. It relies on
        /// FileHelpers' default date parsing.
        /// </summary>
        public DateTime SkuSetupDate {get; set;}

        /// <summary>
        /// Sku and Store form the key. Matching is exact and case-sensitive here, unlike
        /// StoreFieldName.
        /// </summary>
        public static bool IsKeyField(string fieldName)
        {
            return Array.IndexOf(new [] { "Sku", "Store" }, fieldName) > -1;
        }
        public static bool IgnoreField(string fieldName)
        {
            // Only the exact name "ID" counts as ignored.
            return Array.IndexOf(new[] { "ID" }, fieldName) > -1;
        }

        public static string SearchPattern()
        {
            // Matches file names that start with AlveTro and end in .csv.
            return "AlveTro*.csv";
        }

        /// <summary>
        /// Every field name gets the same "(19,4)" text.
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)
        {
            return "(19,4)";
        }
        public static bool CheckForDuplicates()
        {
            return true;
        }
        /// <summary>
        /// Store first, then Sku: Store "12" with Sku "A1" gives "12|A1". Falcon and Pacsoft put
        /// Sku first.
        /// </summary>
        public string DuplicateCheckValue()
        {
            return Store + "|" + Sku;
        }

        public static string StoreFieldName(string fieldName)
        {
            // Upper-casing with the invariant culture makes the match case-insensitive and the
            // same on every machine, so "onhand" and "OnHand" both return "OnHand". A null name
            // throws here.
            switch (fieldName.ToUpper(CultureInfo.InvariantCulture))
            {
                case "STORE":
                    return "StoreNumber";
                case "SKU":
                    return "Sku";
                case "DESCRIPTION":
                    return "Description";
                case "DEPT":
                    return "Dept";
                case "CLASS":
                    return "Class";
                case "PG":
                    return "ProductGroup";
                case "LOCATION":
                    return "Location";
                case "CURRENTPRICE":
                    return "CurrentPrice";
                case "ONHAND":
                    return "OnHand";
                case "AVENDOR":
                    return "AVendor";
                case "H0":
                    return "History0";
                case "H1":
                    return "History1";
                case "H2":
                    return "History2";
                case "H3":
                    return "History3";
                case "H4":
                    return "History4";
                case "H5":
                    return "History5";
                case "H6":
                    return "History6";
                case "H7":
                    return "History7";
                case "H8":
                    return "History8";
                case "H9":
                    return "History9";
                case "H10":
                    return "History10";
                case "H11":
                    return "History11";
                case "H12":
                    return "History12";
                case "COST":
                    return "COST";
                case "SVELOCITY":
                    return "sVelocity";
                case "TAXRATE":
                    return "TaxRate";
                case "COMP5":
                    return "Comp5";
                case "ALTSKU":
                    return "AltSku";
                // SkuSetupDate maps to "Created".
                case "SKUSETUPDATE":
                    return "Created";
                // Unknown names come back prefixed with their original casing, so "Foo" gives
                // "NA-Foo".
                default:
                    return "NA-" + fieldName;
            }
        }
        /// <summary>
        /// Store gets 10, Sku 25 and Description 100. Every other name, listed or not, gets 50;
        /// this includes the numeric and date fields.
        /// </summary>
        public static short FieldMaxLength(string fieldName)
        {
            switch (fieldName.ToUpper(CultureInfo.InvariantCulture))
            {
                case "STORE":
                    return 10;
                case "SKU":
                    return 25;
                case "DESCRIPTION":
                    return 100;
                case "DEPT":
                    return 50;
                case "CLASS":
                    return 50;
                case "PG":
                    return 50;
                case "LOCATION":
                    return 50;
                case "AVENDOR":
                    return 50;
                case "SVELOCITY":
                    return 50;
                case "COMP5":
                    return 50;
                case "ALTSKU":
                    return 50;
                default:
                    return 50;
            }
        }

        /// <summary>
        /// Removes tabs and line breaks: "A\tB\r\nC" becomes "ABC".
        /// </summary>
        public class DescriptionConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    // "\r\n" is removed before "\n" so a Windows line ending disappears whole.
                    // Reversing the order would leave a stray "\r"; a lone "\r" is kept either
                    // way.
                    return from.Replace("\t", "")
                        .Replace("\r\n", "")
                        .Replace("\n", "");
                }
                // Null or empty input is returned unchanged, so null stays null.
                return from;
            }

            public override string FieldToString(object fieldValue)
            {
                // Casts to string first, so the stored value has to be a string.
                return ((string)fieldValue).ToString();
            }
        }
    }
}
