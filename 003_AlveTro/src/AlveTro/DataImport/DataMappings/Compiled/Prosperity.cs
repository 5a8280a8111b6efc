/*
 * Maps one tab-delimited line, after one skipped header line, to a FileHelpers record and supplies
 * static lookups for storing its fields. Sales history, Retail and OnHandQuantity are read through
 * HistoryConverter. It parses with the current culture and yields 0 for empty or unreadable text.
 * Location is read through LocationConverter, which turns an empty value into "Blank". The Sales_
 * properties map in order onto History0 to History12, and they alone get a narrower decimal
 * precision. Name lookups compare exactly and case-sensitively.
 */
namespace AlveTro.DataImport.DataMappings.Compiled
{
    using System;
    using System.Globalization;
    using FileHelpers;

    /// <summary>
    /// IgnoreFirst(1) skips exactly one line at the top, so a file without a header loses its first
    /// record.
    /// </summary>
    [DelimitedRecord("\t")]
    [IgnoreFirst(1)]
    public class Prosperity
    {
        /// <summary>
        /// String properties start as "", so an unset field is empty text rather than null.
        /// </summary>
        public string Sku { get; set; } = "";
        public string Store { get; set; } = "";
        public string Department { get; set; } = "";
        public string Class { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// FieldNullValue and LocationConverter both give "Blank" for an empty column, so an empty
        /// Location reads as "Blank" either way.
        /// </summary>
        [FieldNullValue(typeof(string), "Blank")]
        [FieldConverter(typeof(LocationConverter))]
        public string Location { get; set; } = "";
        /// <summary>
        /// Retail and OnHandQuantity reuse HistoryConverter, so they parse like the sales columns:
        /// "12-" reads as -12 and unreadable text reads as 0.
        /// </summary>
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Retail { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal OnHandQuantity { get; set; }
        public decimal AverageCost { get; set; }
        public string VendorNumber { get; set; } = "";
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_Current_Month { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_1_Month_Ago { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_2_Month_Ago { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_3_Month_Ago { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_4_Month_Ago { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_5_Month_Ago { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_6_Month_Ago { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_7_Month_Ago { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_8_Month_Ago { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_9_Month_Ago { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_10_Month_Ago { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_11_Month_Ago { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        public decimal Sales_12_Month_Ago { get; set; }

        /// <summary>
        /// It is written with an empty primary constructor and behaves like a class with a
        /// parameterless constructor.
        /// </summary>
        public class LocationConverter(): ConverterBase
        {
            public override object StringToField(string sourceString)
            {
                if (string.IsNullOrEmpty(sourceString))
                    return "Blank";
                else
                    return sourceString;
            }

            /// <summary>
            /// Null writes as "", and anything else writes as its stored text. So "Blank" writes
            /// back as "Blank", not as an empty column.
            /// </summary>
            public override string FieldToString(object fieldValue)
            {
                return (fieldValue?.ToString() ?? "");
            }
        }

        public class HistoryConverter: ConverterBase
        {
            /// <summary>
            /// Parsing uses the current culture, so the decimal separator depends on the machine
            /// running the import: "1,5" reads as 1.5 under a comma-decimal culture. Null, empty or
            /// invalid input returns a decimal 0.
            /// </summary>
            public override object StringToField(string? from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    // NumberStyles.Number allows thousands separators, a decimal point and a
                    // leading or trailing sign. Under an en-US culture, "1,234.5" reads as 1234.5
                    // and "12-" reads as -12.
                    NumberStyles style = (NumberStyles.Number);
                    var culture = (CultureInfo.CurrentCulture);

                    // TryParse reports bad text through its return value, and the catch swallows
                    // anything else. Every path that does not read a number falls through to 0.
                    try
                    {
                        if (decimal.TryParse(from, style, culture, out decimal output))
                            return output;
                    }
                    catch (Exception)
                    {
                    }
                }
                return 0m;
            }

            public override string FieldToString(object fieldValue)
            {
                // Writes the value with its decimal point, which StringToField reads back: 12.5
                // stays "12.5". A zero value gives an empty string.
                return ((decimal)fieldValue).ToString("#.##");
            }
        }

        /// <summary>
        /// This is an exact, case-sensitive match on "Sku" and "Store", so "sku" returns false.
        /// </summary>
        public static bool IsKeyField(string fieldName)
        {
            string[] keyFields = ["Sku", "Store"];
            return (Array.IndexOf(keyFields, fieldName) > -1);
        }

        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// Store comes first, joined to Sku by "-", which is the reverse of the key list's order.
        /// Store "3" with Sku "12" gives "3-12".
        /// </summary>
        public string DuplicateCheckValue()
        {

            return Store + "-" + Sku;
        }

        /// <summary>
        /// Only the exact name "ID" returns true.
        /// </summary>
        public static bool IgnoreField(string fieldName)
        {
            string[] ignoreFields = ["ID"];
            return (Array.IndexOf(ignoreFields, fieldName) > -1);
        }

        /// <summary>
        /// Any .txt file in the folder matches.
        /// </summary>
        public static string SearchPattern()
        {
            return "*.txt";
        }

        /// <summary>
        /// Only the thirteen Sales_ names get "(12,3)". Every other name, such as "Retail" or an
        /// unknown one, falls past the switch to "(19,4)".
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)
        {
            switch (fieldName)
            {
                case "Sales_Current_Month":
                case "Sales_1_Month_Ago":
                case "Sales_2_Month_Ago":
                case "Sales_3_Month_Ago":
                case "Sales_4_Month_Ago":
                case "Sales_5_Month_Ago":
                case "Sales_6_Month_Ago":
                case "Sales_7_Month_Ago":
                case "Sales_8_Month_Ago":
                case "Sales_9_Month_Ago":
                case "Sales_10_Month_Ago":
                case "Sales_11_Month_Ago":
                case "Sales_12_Month_Ago":
                    return "(12,3)";
            }
            return "(19,4)";
        }

        /// <summary>
        /// Sales_Current_Month maps to History0 and Sales_N_Month_Ago maps to HistoryN, so
        /// Sales_3_Month_Ago gives History3. VendorNumber maps to PrimeVendor and AverageCost to
        /// COST. Unlisted or differently cased names give "NA-" plus the input, so "sku" gives
        /// "NA-sku".
        /// </summary>
        public static string StoreFieldName(string fieldName)
        {
            switch (fieldName)
            {
                case "Sku":
                    return "Sku";
                case "Store":
                    return "StoreNumber";
                case "Department":
                    return "Dept";
                case "Class":
                    return "Class";
                case "Description":
                    return "Description";
                case "Location":
                    return "Location";
                case "Retail":
                    return "CurrentPrice";
                case "OnHandQuantity":
                    return "OnHand";
                case "VendorNumber":
                    return "PrimeVendor";
                case "AverageCost":
                    return "COST";

                case "Sales_Current_Month":
                    return "History0";
                case "Sales_1_Month_Ago":
                    return "History1";
                case "Sales_2_Month_Ago":
                    return "History2";
                case "Sales_3_Month_Ago":
                    return "History3";
                case "Sales_4_Month_Ago":
                    return "History4";
                case "Sales_5_Month_Ago":
                    return "History5";
                case "Sales_6_Month_Ago":
                    return "History6";
                case "Sales_7_Month_Ago":
                    return "History7";
                case "Sales_8_Month_Ago":
                    return "History8";
                case "Sales_9_Month_Ago":
                    return "History9";
                case "Sales_10_Month_Ago":
                    return "History10";
                case "Sales_11_Month_Ago":
                    return "History11";
                case "Sales_12_Month_Ago":
                    return "History12";
                default:
                    return "NA-" + fieldName;
            }
        }

        /// <summary>
        /// Unlisted names fall through to 250, so every Sales_ field and "Retail" get 250.
        /// Description gets 100 and Sku gets 25.
        /// </summary>
        public static short FieldMaxLength(string fieldName)
        {
            switch (fieldName)
            {
                case "Sku":
                    return 25;
                case "Store":
                    return 10;
                case "Department":
                case "Class":
                case "Location":
                case "VendorNumber":
                    return 50;
                case "Description":
                    return 100;
            }
            return 250;
        }
    }
}
