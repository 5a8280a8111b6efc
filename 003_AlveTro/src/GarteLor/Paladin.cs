/*
 * Defines one row of a tab-delimited item file for FileHelpers, skipping one header line, with
 * static helpers that describe each column by property name for a store import. Most decimal
 * columns read an empty cell as 0. The thirteen history columns H0 to H12 go through
 * HistoryConverter, which accepts culture-formatted or exponent text and otherwise gives 0.
 * IgnoreField drops ID, Last52 and Unknown, and IsKeyField marks Sku and Store, the same pair
 * DuplicateCheckValue joins. StoreFieldName gives each known column an empty string, a new name
 * such as StoreNumber or History0, or a name prefixed with NA-.
 */
using System;
using FileHelpers;
using System.Linq;
using System.Globalization;

namespace GarteLor
{
    /// <summary>
    /// Columns are split on tabs and read in declaration order, so the property order here is the
    /// file's column order.
    /// </summary>
    [DelimitedRecord("\t")]
    [IgnoreFirst(1)]
    public class Paladin
    {
        public string Sku { get; set; }
        public string AltSku { get; set; }
        public string Store { get; set; }

        public string Dept { get; set; }
        public string Class { get; set; }
        public string Description { get; set; }
        public string Desc2 { get; set; }

        public string Location { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal CurrentPrice { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal OnHand { get; set; }

        public string PrimeVendor { get; set; }
        public string AVendor { get; set; }

        public string PG { get; set; }
        public string OM { get; set; }
        public string RU { get; set; }

        /// <summary>
        /// A blank history cell ends as 0 whichever handles it, because the null value is 0 and
        /// HistoryConverter also returns 0 for empty text.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H0 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H1 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H2 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H3 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H4 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H5 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H6 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H7 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H8 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H9 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H10 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H11 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H12 { get; set; }

        /// <summary>
        /// These cost and comp columns default to 0 when blank, as CurrentPrice and OnHand also
        /// do through their own null value.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        public decimal COST { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal Comp1 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Comp2 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Comp3 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Comp4 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Comp5 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal CompA { get; set; }
        public string CompMemo { get; set; }

        public string SVelocity { get; set; }
        
        /// <summary>
        /// Last52 has a caption but no null value, and IgnoreField lists it along with Unknown.
        /// </summary>
        [FieldCaption("Last 52+ Weeks")]
        public decimal Last52 { get; set; }

        /// <summary>
        /// FieldOptional on this final column lets rows that stop before it still parse.
        /// </summary>
        [FieldOptional()]
        public string Unknown { get; set; }

        public static bool IsKeyField(string fieldName)
        {
            // Exact, case-sensitive match, so "Sku" is a key but "SKU" is not.
            return Array.IndexOf(new string[] { "Sku", "Store" }, fieldName) > -1;
        }

        public static bool IgnoreField(string fieldName)
        {
            // Returns true for ID, Last52 and Unknown only, using the same exact, case-sensitive
            // match as IsKeyField.
            return Array.IndexOf(new string[] { "ID", "Last52", "Unknown" }, fieldName) > -1;
        }

        public static bool CheckForDuplicates()
        {
            return true;
        }

        public string DuplicateCheckValue()
        {
            // Store and Sku joined by "|", so Store "1" with Sku "23" gives "1|23" and Store
            // "12" with Sku "3" gives "12|3".
            return Store + "|" + Sku;
        }

        public static string SearchPattern()
        {
            // Wildcard for names that start with AlveTro and end in .txt, such as AlveTro01.txt.
            return "AlveTro*.txt";
        }
        
        /// <summary>
        /// The braces are literal text because the string is not interpolated, so the table name
        /// placeholder is not filled in here. TOP 1 reads STORE from a single row.
        /// </summary>
        public static string GetStoreNumberSQL()//For Multiple Files Split By "Store"
        { 
            return "SELECT TOP 1 [STORE] FROM [{bcpImportTableName}];";
        }

        /// <summary>
        /// fieldName does not change the result, so every decimal column, history columns included,
        /// gets "(19,4)".
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)//Default Used (19,4)
        {
            return "(19,4)";
        }

        public class HistoryConverter : ConverterBase
        {
            /// <summary>
            /// Empty or null text gives 0. A decimal parse under the current culture with
            /// NumberStyles.Number runs first, so "1,234.50" reads as 1234.50 where the comma
            /// groups thousands. If that fails, double.TryParse with its default style is tried,
            /// which also takes exponents, so "1.5E2" becomes 150. Text that neither parse accepts,
            /// such as "abc", gives 0.
            /// </summary>
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    NumberStyles style = System.Globalization.NumberStyles.Number;
                    CultureInfo culture = CultureInfo.CurrentCulture;
                    double resultDouble;
                    try
                    {
                        decimal result;
                        if (decimal.TryParse(from, style, culture, out result))
                        {
                            return result;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // Convert.ToDecimal throws OverflowException when the double is outside
                    // decimal's range, so "1E30" fails here instead of reading as 0.
                    if (double.TryParse(from, out resultDouble))
                    {
                        return Convert.ToDecimal(resultDouble);
                    }
                }
                return 0m;
            }

            /// <summary>
            /// The format rounds values with more than two decimals, so 3.456 is written as "3.46".
            /// </summary>
            public override string FieldToString(object fieldValue)
            {
                // Writing keeps the decimal point that StringToField reads, so 12.5 stays "12.5";
                // a zero value gives an empty string under "#.##".
                return ((decimal)fieldValue).ToString("#.##");
            }
        }

        //Custom Converter - String To Decimal And Divide By 100 Since Export Drops The Decimal Point
        public class MoneyConverter : ConverterBase
        {
            /// <summary>
            /// Plain digits are read as hundredths, so "1250" becomes 12.50. Empty or null gives 0,
            /// while non-numeric text makes decimal.Parse throw FormatException.
            /// </summary>
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    return Convert.ToDecimal(decimal.Parse(from) / 100);
                }
                return 0m;
            }
            public override string FieldToString(object fieldValue)
            {
                // Always two decimal places, so 2.5 is written "250" and reads back as 2.50.
                return ((decimal)fieldValue).ToString("0.00").Replace(".", "");
            }
        }

        /// <summary>
        /// Returns a decimal limit. Names must match exactly and in the same case, and any unlisted
        /// name, including H0 to H12, COST and CurrentPrice, gets 250.
        /// </summary>
        public static decimal FieldMaxLength(string fieldName)//Default Is Used - LengthFilter
        {
            switch (fieldName)
            {
                case "Sku":
                    return 25;
                 case "Store":
                     return 10;
                case "Dept":
                     return 50;
                case "Class":
                     return 50;
                 case "Description":
                     return 100;
                case "Desc2":
                     return 100;
                case "Location":
                     return 50;
                case "OM":
                     return 50;
                case "PrimeVendor":
                     return 50;
                case "AVendor":
                     return 50;
                case "PG":
                     return 50;
                case "RU":
                     return 30;
                case "CompA":
                     return 50;
                case "CompMemo":
                     return 255;
                case "SVelocity":
                     return 5;
                default:
                    return 250;
            }
        }

        //Allows Fields Be Changed From Origin Name
        public static string StoreFieldName(string fieldName)
        {
            // There are three distinct results: Sku gives an empty string, Store gives
            // "StoreNumber", and a name not listed, such as Unknown or ID, gives "NA-Unknown" or
            // "NA-ID".
            switch (fieldName)
            {
                case "Sku":
                    return "";
                case "AltSku":
                    return "";
                case "Store":
                    return "StoreNumber";
                case "Dept":
                    return "";
                case "Class":
                    return "";
                case "Description":
                    return "";
                case "Desc2":
                    return "Description2";
                case "Location":
                    return "";
                case "CurrentPrice":
                    return "";
                case "OnHand":
                    return "";
                case "PrimeVendor":
                    return "";
                case "AVendor":
                    return "";
                case "PG":
                    return "ProductGroup";
                case "OM":
                    return "OrderMultiple";
                case "RU":
                    return "RetailUnits";
                // Each history column Hn maps to Historyn, so H10 becomes History10.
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
                    return "";
                case "Comp1":
                    return "";
                case "Comp2":
                    return "";
                case "Comp3":
                    return "";
                case "Comp4":
                    return "";
                case "Comp5":
                    return "";
                case "CompA":
                    return "";
                case "CompMemo":
                    return "";
                case "SVelocity":
                    return "";
                case "Last52":
                    return "";
                default:
                    return "NA-" + fieldName; //Used To Signify Field Doesn't Exist On Store Import
            }
        }

    }
}
