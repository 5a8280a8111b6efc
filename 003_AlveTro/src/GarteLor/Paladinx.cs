/*
 * Defines the same tab-delimited item row as Paladin, with the same members, attributes and helper
 * behaviour, but declares the properties in name order from AltSku to Unknown. FileHelpers reads
 * columns in declaration order, so this layout expects a file whose columns come in that sorted
 * order rather than Paladin's. A blank decimal cell reads as 0 except in Last52, and the thirteen
 * H columns parse through this class's own HistoryConverter. Static helpers report keys, ignored
 * names, length limits, precision, the AlveTro*.txt pattern and store column names, all by
 * property name.
 */
using System;
using FileHelpers;
using System.Linq;
using System.Globalization;

namespace GarteLor
{
    /// <summary>
    /// Tab-separated with one header line skipped. Because of the name ordering, H10 to H12 sit
    /// between H1 and H2 in the expected columns.
    /// </summary>
    [DelimitedRecord("\t")]
    [IgnoreFirst(1)]
    public class Paladinx
    {
        public string AltSku { get; set; }
        public string AVendor { get; set; }
        public string Class { get; set; }

        /// <summary>
        /// Blank comp, cost, CurrentPrice and OnHand cells default to 0; Last52 has no default.
        /// </summary>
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

        [FieldNullValue(typeof(decimal), "0")]
        public decimal COST { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal CurrentPrice { get; set; }
        public string Dept { get; set; }
        public string Desc2 { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// A blank cell gives 0 through either the null value or the converter, which also returns
        /// 0 for empty text.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H0 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H1 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H10 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H11 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(HistoryConverter))]
        public decimal H12 { get; set; }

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

        /// <summary>
        /// Carries a caption and no null value, and IgnoreField lists it.
        /// </summary>
        [FieldCaption("Last 52+ Weeks")]
        public decimal Last52 { get; set; }

        public string Location { get; set; }
        public string OM { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal OnHand { get; set; }
        public string PG { get; set; }
        public string PrimeVendor { get; set; }
        public string RU { get; set; }
        public string Sku { get; set; }
        public string Store { get; set; }
        public string SVelocity { get; set; }

        /// <summary>
        /// Optional and last, so rows that stop before this column still parse.
        /// </summary>
        [FieldOptional()]
        public string Unknown { get; set; }

        /// <summary>
        /// Constant true, whatever the record or field name.
        /// </summary>
        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// The result does not depend on fieldName; every decimal column gets "(19,4)".
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)//Default Used (19,4)
        {
            return "(19,4)";
        }

        /// <summary>
        /// Names must match exactly and in the same case, so names not listed, such as "sku" or the
        /// H columns, fall to 250.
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

        /// <summary>
        /// The braces are literal, not interpolation, so the table name placeholder is not filled
        /// in here. TOP 1 returns STORE from a single row of that table.
        /// </summary>
        public static string GetStoreNumberSQL()
        {
            return "SELECT TOP 1 [STORE] FROM [{bcpImportTableName}];";
        }
        public static bool IgnoreField(string fieldName)
        {
            // True for ID, Last52 and Unknown only, matched exactly.
            return Array.IndexOf(new string[] { "ID", "Last52", "Unknown" }, fieldName) > -1;
        }

        public static bool IsKeyField(string fieldName)
        {
            // Sku and Store, the same pair DuplicateCheckValue joins.
            return Array.IndexOf(new string[] { "Sku", "Store" }, fieldName) > -1;
        }

        public static string SearchPattern()
        {
            // Matches names beginning with AlveTro and ending in .txt, for example
            // AlveTroItems.txt.
            return "AlveTro*.txt";
        }

        //Allows Fields Be Changed From Origin Name
        public static string StoreFieldName(string fieldName)
        {
            // There are three kinds of result: string.Empty for many listed names, a new name such
            // as ProductGroup for PG, or "NA-" plus the given name for anything else, so "Unknown"
            // gives "NA-Unknown".
            switch (fieldName)
            {
                case "Sku":
                    return string.Empty;
                case "AltSku":
                    return string.Empty;
                case "Store":
                    return "StoreNumber";
                case "Dept":
                    return string.Empty;
                case "Class":
                    return string.Empty;
                case "Description":
                    return string.Empty;
                case "Desc2":
                    return "Description2";
                case "Location":
                    return string.Empty;
                case "CurrentPrice":
                    return string.Empty;
                case "OnHand":
                    return string.Empty;
                case "PrimeVendor":
                    return string.Empty;
                case "AVendor":
                    return string.Empty;
                case "PG":
                    return "ProductGroup";
                case "OM":
                    return "OrderMultiple";
                case "RU":
                    return "RetailUnits";
                // Hn becomes Historyn for all thirteen, so H12 maps to History12.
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
                    return string.Empty;
                case "Comp1":
                    return string.Empty;
                case "Comp2":
                    return string.Empty;
                case "Comp3":
                    return string.Empty;
                case "Comp4":
                    return string.Empty;
                case "Comp5":
                    return string.Empty;
                case "CompA":
                    return string.Empty;
                case "CompMemo":
                    return string.Empty;
                case "SVelocity":
                    return string.Empty;
                case "Last52":
                    return string.Empty;
                default:
                    return "NA-" + fieldName; //Used To Signify Field Doesn't Exist On Store Import
            }
        }

        /// <summary>
        /// A null Store or Sku joins as empty text, so Store null with Sku "7" gives "|7".
        /// </summary>
        public string DuplicateCheckValue()
        {
            // "|" separates Store and Sku, so different pairs give different values.
            return Store + "|" + Sku;
        }

        public class HistoryConverter : ConverterBase
        {
            /// <summary>
            /// The format also rounds and drops trailing zeros, so 1.004 is written "1" with no
            /// point.
            /// </summary>
            public override string FieldToString(object fieldValue)
            {
                // Keeps the decimal point that StringToField reads, so 3.75 stays "3.75"; zero
                // becomes an empty string.
                return ((decimal)fieldValue).ToString("#.##");
            }

            /// <summary>
            /// Empty or null text gives 0. The decimal parse with NumberStyles.Number under the
            /// current culture runs first and takes signs, a decimal point and group separators, so
            /// "-12.5" reads as -12.5. Only when that fails does double.TryParse run, and its
            /// default style also takes an exponent, so "2E3" reads as 2000. Text neither accepts
            /// gives 0.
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
                    // Convert.ToDecimal throws OverflowException for doubles beyond decimal's
                    // range, such as from "1E30", so such text fails instead of giving 0.
                    if (double.TryParse(from, out resultDouble))
                    {
                        return Convert.ToDecimal(resultDouble);
                    }
                }
                return 0m;
            }
        }

        //Custom Converter - String To Decimal And Divide By 100 Since Export Drops The Decimal Point
        public class MoneyConverter : ConverterBase
        {
            public override string FieldToString(object fieldValue)
            {
                // Always two decimal places, so 2.5 is written "250" and reads back as 2.50.
                return ((decimal)fieldValue).ToString("0.00").Replace(".", string.Empty);
            }

            /// <summary>
            /// Reads the text as hundredths, so "1999" becomes 19.99 and "-50" becomes -0.50. Empty
            /// or null gives 0, and non-numeric text throws from decimal.Parse.
            /// </summary>
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    return Convert.ToDecimal(decimal.Parse(from) / 100);
                }
                return 0m;
            }
        }
    }
}
