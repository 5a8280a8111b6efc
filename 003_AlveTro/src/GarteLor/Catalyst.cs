/*
 * Defines one row of an .xlsx import together with static helpers for the header layout, stored
 * column names, length limits, key and ignored fields, and a duplicate key. Every column except
 * the thirteen history values is kept as text. H0 to H12 go through the nested HistoryConverter,
 * which turns quoted, blank or unreadable values into decimals. BCPExcelHeaderText supplies the
 * accepted header lines as a JSON array, matching the "json" format named by
 * BCPExcelHeaderTextFormat. StoreFieldName and FieldMaxLength compare names case-sensitively, and
 * StoreFieldName returns an empty string for any name it does not know.
 */
using System;
using FileHelpers;
using System.Globalization;

namespace GarteLor
{
    /// <summary>
    /// The properties are declared in the same order as the first header line in
    /// BCPExcelHeaderText, from SKU through H12.
    /// </summary>
    [DelimitedRecord(",")]
    [IgnoreFirst(1)]
    public class Catalyst
    {
        [FieldCaption("SKU")]
        public string SKU { get; set; }

        public string Description { get; set; }

        public string Dept { get; set; }

        public string Class { get; set; }

        [FieldCaption("Fineline")]
        public string Fineline { get; set; }

        [FieldCaption("UOM")]
        public string UOM { get; set; }

        /// <summary>
        /// Prices, costs and on-hand counts stay as strings here; only the history columns are
        /// turned into decimals.
        /// </summary>
        [FieldCaption("Current Price")]
        public string CurrentPrice { get; set; }

        [FieldCaption("Store Cost")]
        public string StoreCost { get; set; }

        [FieldCaption("Avg Cost")]
        public string AverageCost { get; set; }

        public string Store { get; set; }
		
		[FieldCaption("On Hand")]
        public string OnHand { get; set; }

        public string SVelocity { get; set; }

        /// <summary>
        /// Each history column is parsed by HistoryConverter rather than the built-in decimal
        /// converter, so quoted values with thousands separators, such as "1,250", are accepted.
        /// </summary>
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H0 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H1 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H2 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H3 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H4 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H5 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H6 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H7 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H8 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H9 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H10 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H11 { get; set; }

        [FieldConverter(typeof(HistoryConverter))]
        public decimal H12 { get; set; }

        /// <summary>
        /// Only the exact names "Store" and "SKU" return true; "Sku" or "store" return false.
        /// </summary>
        public static bool IsKeyField(string fieldName)
        {
            // this takes the import field name as specified above and returns true if it is a key field otherwise it returns false
            //This is a key field for de-duplicating the data
            return Array.IndexOf(new string[] { "Store", "SKU" }, fieldName) > -1 ? true : false;
        }

        public static bool UseDevExpressExcelReader() // example: must return true, if no you will not be able to read this import file.  You must create the Data Import Type as xlsx
        {
            return true;
        }

        public static string BCPExcelHeaderTextFormat()    // example: also must be either json, csv, or flex
        {
            return "json";
        }

        /// <summary>
        /// Serialized compactly as a JSON array of two strings, each a header line with "|" between
        /// column names. The first lists the 25 property columns in declaration order; the second
        /// is a 22-column layout running from "Stock #" to H12.
        /// </summary>
        public static string BCPExcelHeaderText()
        {
            // example: csv needs just the delimiter 
            // json is a array of strings that represents the header lines
            return Newtonsoft.Json.JsonConvert.SerializeObject(new string[] { "SKU|Description|Dept|Class|Fineline|UOM|Current Price|Store Cost|Avg Cost|Store|On Hand|SVelocity|H0|H1|H2|H3|H4|H5|H6|H7|H8|H9|H10|H11|H12", "Stock #|Warehouse #|Department|Class|Description|Retail|On Hand|Cost|RU|H0|H1|H2|H3|H4|H5|H6|H7|H8|H9|H10|H11|H12" }, Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Always returns true; the key comes from DuplicateCheckValue, e.g. Store "5" with SKU
        /// "A1" gives "5|A1".
        /// </summary>
        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// Store and SKU, the two key fields, are joined by "|", so the same SKU in two stores
        /// gives two keys.
        /// </summary>
        public string DuplicateCheckValue()
        {
            // returns the value to be checked for duplicates
            return (this.Store + "|" + this.SKU);
        }

        /// <summary>
        /// The array holds only the empty string, so this returns true just for "" and false for
        /// every real name and for null.
        /// </summary>
        public static bool IgnoreField(string fieldName)
        {
            // this takes the import field name as specified above and returns true if the field is to be ignored otherwise it returns false
            return Array.IndexOf(new string[] { "" }, fieldName) > -1 ? true : false;
        }
        /// <summary>
        /// Matches .xlsx files only, in line with the Excel reader switch above.
        /// </summary>
        public static string SearchPattern()
        {
            return "*.xlsx";
        }

        /// <summary>
        /// fieldName is never read, so every decimal column gets (19,4).
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)
        {
            // returns the precision used for the decimal fields

            return "(19,4)";
        }

        public static string StoreFieldName(string fieldName)
        {
            // The match is case-sensitive: "Store" maps, but "store" falls to the default empty
            // string. A null name also takes the default instead of throwing.
            switch (fieldName)
            {
                case "Store":
                    return "StoreNumber";

                case "SKU":
                    return "SKU";

                case "Description":
                    return "Description";

                case "Dept":
                    return "Dept";

                case "Class":
                    return "Class";

                // Location is stored under "Fineline" and Fineline under "ProductGroup", so the
                // stored name does not follow the import name here.
                case "Location":
                    return "Fineline";

                case "Fineline":
                    return "ProductGroup";

                case "Desc2":
                    return "Description2";

                case "OrderMultiple":
                    return "OrderMultiple";

                // OrderMultiple, UOM and PriceUM all store as OrderMultiple, and WareHouse shares
                // StoreNumber with Store, so two such names in one import would target the same
                // column.
                case "UOM":
                    return "OrderMultiple";

                case "CurrentPrice":
                    return "CurrentPrice";

                case "PriceUM":
                    return "OrderMultiple";

                case "WareHouse":
                    return "StoreNumber";

                // StoreCost is stored as "Cost" and Cost2 as "ReplacementCost". AverageCost has no
                // case and takes the default.
                case "StoreCost":
                    return "Cost";

                case "Cost2":
                    return "ReplacementCost";

                case "OnHand":
                    return "OnHand";

                case "SVelocity":
                    return "SVelocity";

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

                // Names without a case return string.Empty rather than a prefixed name.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Matches names exactly, like StoreFieldName: "Store" gives 20 and "SVelocity" gives 10,
        /// while "store" or any unlisted name gets 250.
        /// </summary>
        public static short FieldMaxLength(string fieldName)
        {
            switch (fieldName)
            {
                case "SKU":
                    return 50;

                case "Description":
                    return 100;

                case "Dept":
                    return 50;

                case "Department":
                    return 50;

                case "Class":
                    return 50;

                case "Store":
                    return 20;

                case "Location":
                    return 50;

                case "Fineline":
                    return 50;

                case "Desc2":
                    return 100;

                case "OrderMultiple":
                    return 50;

                case "PriceUM":
                    return 50;

                case "SVelocity":
                    return 10;

                default:
                    return 250;
            }
        }

        /// <summary>
        /// Removes all double quotes, then parses with NumberStyles.Number in the current culture.
        /// Under a culture that uses "," for thousands and "." for decimals, "\"1,234.50\"" gives
        /// 1234.50 and "-7" gives -7. "$5" or "1E3" give 0, because currency symbols and exponents
        /// are not allowed.
        /// </summary>
        public class HistoryConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    from = from.Replace("\"", "");

                    NumberStyles numStyles = NumberStyles.Number;
                    CultureInfo cultureInfo = CultureInfo.CurrentCulture;
                    try
                    {
                        decimal tryOutDecimal;
                        if (decimal.TryParse(from, numStyles, cultureInfo, out tryOutDecimal))
                        {
                            return tryOutDecimal;
                        }
                    }
                    catch (Exception) { }
                }
                // Null, empty and unparseable input all come back as a decimal 0.
                return 0m;
            }

            /// <summary>
            /// Writes through the boxed decimal's ToString, which formats with the current culture.
            /// </summary>
            public override string FieldToString(object fieldValue)
            {
                return fieldValue.ToString();
            }
        }

        /// <summary>
        /// Replaces every comma with a hyphen, e.g. "Bolt, Hex" becomes "Bolt- Hex". Null or empty
        /// input becomes string.Empty rather than null.
        /// </summary>
        public class DescriptionCleaner : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    return from.Replace(',', '-');
                }
                return string.Empty;
            }

            public override string FieldToString(object fieldValue)
            {
                return fieldValue.ToString();
            }
        }

        /// <summary>
        /// Parses the same way as HistoryConverter: quotes are stripped, NumberStyles.Number is
        /// used in the current culture, and null, empty or unreadable input gives 0.
        /// </summary>
        public class MoneyConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    from = from.Replace("\"", "");

                    NumberStyles numStyles = NumberStyles.Number;
                    CultureInfo cultureInfo = CultureInfo.CurrentCulture;
                    try
                    {
                        decimal tryOutDecimal;
                        if (decimal.TryParse(from, numStyles, cultureInfo, out tryOutDecimal))
                        {
                            return tryOutDecimal;
                        }
                    }
                    catch (Exception) { }
                }
                return 0m;
            }

            public override string FieldToString(object fieldValue)
            {
                return fieldValue.ToString();
            }
        }
    }
}
