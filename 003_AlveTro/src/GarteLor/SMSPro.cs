/*
 * Maps one row of a comma-delimited item file for FileHelpers, skipping the header line, with
 * static helpers that describe each column by property name. Decimal columns read an empty cell as
 * 0, and Description passes through DescriptionConverter to drop tabs and line breaks.
 * StoreFieldName and FieldMaxLength upper-case the name with the invariant culture before
 * matching, so they ignore case, while IsKeyField and IgnoreField match exactly.
 */
using System;
using FileHelpers;
using System.Linq;
using System.Globalization;

namespace GarteLor
{
    [DelimitedRecord(",")]
    [IgnoreFirst(1)]
    public class SMSPro
    {
        public string Sku { get; set; }
        public string Store { get; set; }
        public string SubDept { get; set; }
        public string Class { get; set; }

        [FieldConverter(typeof(DescriptionConverter))]
        public string Description { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal CurrentPrice { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal OnHand { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H1 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal COST { get; set; }

        public string VendorCode { get; set; }

        public static bool IsKeyField(string fieldName)
        {
            return Array.IndexOf(new string[] { "Sku", "Store" }, fieldName) > -1;
        }

        public static bool IgnoreField(string fieldName)
        {
            return Array.IndexOf(new string[] { "ID" }, fieldName) > -1;
        }

        /// <summary>
        /// Wildcard for names that start with MM and end in .csv.
        /// </summary>
        public static string SearchPattern()
        {
            return "MM*.csv";
        }

        public static string FieldDecimalPrecision(string fieldName)//Default Used (19,4)
        {
            return "(19,4)";
        }

        public static bool CheckForDuplicates()
        {
            return true;
        }

        public string DuplicateCheckValue()
        {
            return Store + "|" + Sku;
        }

        //Allows Fields Be Changed From Origin Name
        public static string StoreFieldName(string fieldName)
        {
            // The file's Sku goes to AltSKU, VendorCode goes to Sku and SubDept goes to Dept. The
            // default keeps the caller's casing, so "Extra" gives "NA-Extra".
            switch (fieldName.ToUpper(CultureInfo.InvariantCulture))
            {
                case "STORE":
                    return "StoreNumber";

                case "CURRENTPRICE":
                    return "CurrentPrice";

                case "ONHAND":
                    return "OnHand";

                case "SKU":
                    return "AltSKU";

                case "DESCRIPTION":
                    return "Description";

                case "CLASS":
                    return "Class";

                case "SUBDEPT":
                    return "Dept";

                case "H1":
                    return "History1";

                case "COST":
                    return "COST";

                case "VENDORCODE":
                    return "Sku";

                default:
                    return "NA-" + fieldName; //Used To Signify Field Doesn't Exist On Store Import
            }
        }

        public class DescriptionConverter : ConverterBase
        {
            /// <summary>
            /// Null or empty text is returned unchanged. Otherwise tabs, CRLF pairs and LF are
            /// removed, so "Red\nShirt" reads "RedShirt", but a lone CR stays.
            /// </summary>
            public override object StringToField(string from)
            {
                return from != null && !String.IsNullOrEmpty(from)
                   ? from.Replace("\t", "").Replace("\r\n", "").Replace("\n", "")
                   : from;
            }

            public override string FieldToString(object fieldValue)
            {
                return ((string)fieldValue).ToString();
            }
        }

        public static Int16 FieldMaxLength(string fieldName)
        {
            // Case-insensitive, so "store" and "Store" both give 10, while H1, COST and
            // CurrentPrice fall to 50.
            switch (fieldName.ToUpper(CultureInfo.InvariantCulture))
            {
                case "STORE":
                    return 10;
                case "SKU":
                    return 25;
                case "SUBDEPT":
                    return 50;
                case "CLASS":
                    return 50;
                case "VENDORCODE":
                    return 50;
                case "DESCRIPTION":
                    return 100;
                default:
                    return 50;
            }
        }
    }
}
