/*
 * Describes one comma-separated inventory record read with FileHelpers, plus static lookups that
 * say how each field should be stored. The first line of each file is skipped as a header, and the
 * numeric columns turn a blank value into zero. The static helpers take a property name and return
 * its destination column name, whether it is part of the key, its length limit and its decimal
 * precision; StoreFieldName and FieldMaxLength ignore case, while IsKeyField and IgnoreField do
 * not. DuplicateCheckValue joins SKU and store so rows with the same pair can be spotted, and
 * CheckForDuplicates always returns true.
 */
using FileHelpers;
using System;
using System.Globalization;

namespace GarteLor
{

    /// <summary>
    /// The header line is skipped, and each remaining line is split on commas into the properties
    /// below.
    /// </summary>
    [IgnoreFirst(1)]
    [DelimitedRecord(",")]
    public class AS400
    {


        public string SKU { get; set; }

        /// <summary>
        /// The caption STORENUMBER is the name FileHelpers uses for this column in headers;
        /// StoreFieldName separately maps the property name STORE to StoreNumber.
        /// </summary>
        [FieldCaption("STORENUMBER")]
        public string STORE { get; set; }
        public string CATEGORY { get; set; }

        public string DESCRIPTION { get; set; }
        public string DESC2 { get; set; }

        /// <summary>
        /// An empty price becomes 0 instead of failing conversion; otherwise the decimal converter
        /// parses the text.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)] 
        public decimal CURRENTPRICE { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal ONHAND { get; set; }
        public string PRIMEVENDOR { get; set; }

        /// <summary>
        /// H0 through H12 are thirteen decimal columns, each mapped by StoreFieldName to History
        /// with the same number (H7 gives History7) and each read as 0 when empty.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H0 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H1 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H2 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H3 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H4 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H5 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H6 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H7 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H8 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H9 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H10 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
         public decimal H11 { get; set; }



        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal H12 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal COST { get; set; }

        /// <summary>
        /// Glob used to pick the input files for this layout.
        /// </summary>
        public static string SearchPattern()
        {
            return "*.txt";
        }


        public static string StoreFieldName(string fieldName)
        {

            // Uppercasing with the invariant culture makes the match independent of input case and
            // of the current culture, so "desc2" and "DESC2" both give Description2.
            switch (fieldName.ToUpper(CultureInfo.InvariantCulture))
            {
                case "STORE":
                    return "StoreNumber";
                case "SKU":
                    return "Sku";
                case "CATEGORY":
                    return "Dept";
                case "COST":
                    return "COST";
                case "DESCRIPTION":
                    return "Description";
                case "DESC2":
                    return "Description2";
                case "CURRENTPRICE":
                    return "CurrentPrice";
                case "PRIMEVENDOR":
                    return "Vendor";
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
                case "ONHAND":
                    return "OnHand";


 
                // Unmapped names come back prefixed in the caller's original casing: "foo" gives
                // "NA-foo".
                default:
                    return "NA-" + fieldName;
            }

        }

        public static bool IsKeyField(string fieldName)
        {

            // Unlike StoreFieldName this match is case-sensitive, so "STORE" is a key field but
            // "Store" is not.
            string[] keyFields = ["SKU","STORE"];
 
            return Array.IndexOf(keyFields, fieldName) > -1;
        }
        public static bool IgnoreField(string fieldName)
        {

            // Only a name equal to this list's single entry counts as ignored.
            string[] ignoreFields = [""]; 
            return Array.IndexOf(ignoreFields, fieldName) > -1;
        }
 
        public static string FieldDecimalPrecision(string fieldName)
        {
            // The field name is not used; every decimal column gets precision 19 with 4 decimal
            // places.
            return "(19, 4)";


 
        }


        /// <summary>
        /// Returns true without checking anything, so duplicate detection through
        /// DuplicateCheckValue is requested for every file of this layout.
        /// </summary>
        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// Store keeps any leading zeros here, so "0012" and "12" give different keys. SKU "A1"
        /// with store "12" gives "A1|12".
        /// </summary>
        public string DuplicateCheckValue()
        {
            // A null part concatenates as empty, so SKU "A1" with no store gives "A1|".
            return SKU + "|" + STORE;

        }

        public static short FieldMaxLength(string fieldName)
        {

            // Matched case-insensitively like StoreFieldName: "primevendor" gives 50, and any
            // unlisted field such as H3 or COST falls to 250.
            switch (fieldName.ToUpper(CultureInfo.InvariantCulture))
            {
                case "SKU":
                    return 25;
                case "STORE":
                    return 10;
                case "CATEGORY":
                case "PRIMEVENDOR":
                    return 50;
                case "DESCRIPTION":
                case "DESC2":
                    return 100;
                default:
                    return 250;
            }

        }

    }
}
