/*
 * Defines one comma-separated import row, skipping the header line, together with static helpers
 * for stored column names, length limits, key and ignored fields, and a duplicate key. Columns
 * bind in property declaration order, and blank numeric columns read as 0. The DESCRIPTION column
 * passes through the nested DescriptionConverter, which strips tabs and line breaks.
 * StoreFieldName and FieldMaxLength uppercase the name before matching, while IsKeyField and
 * IgnoreField need the exact name.
 */
using System;
using FileHelpers;
using System.Globalization;



namespace GarteLor
{
    [DelimitedRecord(",")]
    [IgnoreFirst(1)]
    public class Burdens
    {
        public string Store { get; set; }

        /// <summary>
        /// The numeric columns here carry only FieldNullValue, so a blank column becomes 0 and any
        /// other value uses the library's default decimal parsing.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        public decimal CurrentPrice { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal OnHand { get; set; }

        public string Sku { get; set; }
        [FieldConverter(typeof(DescriptionConverter))]
        public string DESCRIPTION { get; set; }
        public string Class { get; set; }
        public string Dept { get; set; }
        public string PG { get; set; }
        /// <summary>
        /// Neither StoreFieldName nor FieldMaxLength has a case for PG1, so it maps to "NA-PG1" and
        /// takes the default length of 50.
        /// </summary>
        public string PG1 { get; set; }
        public string OrderMultiple { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H1 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H2 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H3 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H4 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H5 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H6 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H7 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H8 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H9 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H10 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H11 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H12 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal COST { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal TaxRate { get; set; }
        public string AVendor { get; set; }
        public string Location { get; set; }

        /// <summary>
        /// StoreFieldName stores Location1 under the name Description2.
        /// </summary>
        public string Location1 { get; set; }

        public static bool IsKeyField(string fieldName)
        {
            // this takes the import field name as specified above and returns true if it is a key field otherwise it returns false
            //This is a key field for de-duplicating the data
            return Array.IndexOf(new string[] { "Sku", "Store" }, fieldName) > -1 ? true : false;
        }
        /// <summary>
        /// Only the exact name "ID" returns true; every other name, whatever its casing, returns
        /// false.
        /// </summary>
        public static bool IgnoreField(string fieldName)
        {
            // this takes the import field name as specified above and returns true if the field is to be ignored otherwise it returns false
            return Array.IndexOf(new string[] { "ID" }, fieldName) > -1 ? true : false;
        }
        /// <summary>
        /// Matches file names that start with "AlveTro" and end in ".csv", e.g. AlveTro_01.csv.
        /// </summary>
        public static string SearchPattern()
        {
            return "AlveTro*.csv";
        }

        /// <summary>
        /// fieldName is never read, so every decimal column gets (19,4).
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)
        {
            // returns the precision used for the decimal fields
            return "(19,4)";
        }

        /// <summary>
        /// Always returns true. DuplicateCheckValue then builds the key as the length of Store, a
        /// colon, Store and Sku. So Store "12" with Sku "3" gives "2:123", while Store "1" with Sku
        /// "23" gives "1:123", and the two keys stay distinct.
        /// </summary>
        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// Store comes first and Sku second, preceded by the length of Store.
        /// </summary>
        public string DuplicateCheckValue()
        {
            // returns the value to be checked for duplicates
            return ((Store ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture) + ":" + Store + Sku);
        }

        public static string StoreFieldName(string fieldName)
        {
            // this takes the import field name as specified above and converts it to a Store Field Name for storing in the database

            CultureInfo ci = CultureInfo.InvariantCulture;
            // Uppercasing with the invariant culture makes "sku", "Sku" and "SKU" all match; a
            // null name throws here.
            switch (fieldName.ToUpper(ci))
            {
                case "STORE":
                    return "StoreNumber";

                case "CURRENTPRICE":
                    return "CurrentPrice";

                case "ONHAND":
                    return "OnHand";

                case "SKU":
                    return "Sku";

                case "DESCRIPTION":
                    return "Description";

                case "CLASS":
                    return "Class";

                // DEPT is stored as "Depart" and LOCATION1 as "Description2", so a stored name
                // does not always echo the import name.
                case "DEPT":
                    return "Depart";

                case "PG":
                    return "ProductGroup";

                case "ORDERMULTIPLE":
                    return "OrderMultiple";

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

                case "TAXRATE":
                    return "TaxRate";

                case "AVENDOR":
                    return "AVendor";

                case "LOCATION":
                    return "Location";

                case "LOCATION1":
                    return "Description2";

                // Any other name, such as PG1, comes back as "NA-" followed by the name exactly as
                // passed.
                default:
                    return "NA-" + fieldName;
            }
        }

        /// <summary>
        /// Uppercases the name like StoreFieldName. SKU gets 20 and DESCRIPTION 150, and every
        /// other name, listed or not, gets 50.
        /// </summary>
        public static short FieldMaxLength(string fieldName)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;

            switch (fieldName.ToUpper(ci))
            {
                case "STORE":
                    return 50;

                case "SKU":
                    return 20;

                case "DEPT":
                    return 50;

                case "CLASS":
                    return 50;

                case "VENDORCODE":
                    return 50;

                case "DESCRIPTION":
                    return 150;

                default:
                    return 50;
            }
        }

        /// <summary>
        /// Removes each tab, then each CRLF pair, then each remaining LF, so "A\tB\r\nC" becomes
        /// "ABC", while a lone CR is kept. Null or empty input is returned unchanged.
        /// </summary>
        public class DescriptionConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    from = from.Replace("\t", "");
                    from = from.Replace("\r\n", "");
                    from = from.Replace("\n", "");

                    return from;
                }
                return from;
            }

            public override string FieldToString(object fieldValue)
            {
                return ((string)fieldValue).ToString();
            }
        }
    }
}
