/*
 * Describes one row of a comma-separated stock file for FileHelpers. The header line is skipped,
 * columns fill the properties in declaration order, and the nested converters clean description
 * text and turn money and history cells into decimals. Static methods answer per-field questions
 * by property name: key and ignored fields, the name each maps to, its maximum length and decimal
 * precision, plus the file-name pattern to look for. DuplicateCheckValue joins Sku and Store, so
 * two rows for the same item and warehouse give equal strings.
 */
using System;
using System.Globalization;
using FileHelpers;

namespace GarteLor
{
    /// <summary>
    /// IgnoreFirst drops the header line before parsing. FileHelpers fills properties by position,
    /// so the order of the properties below must follow the file's column order exactly.
    /// </summary>
    [IgnoreFirst]
    [DelimitedRecord(",", null)]
    public class Falcon
    {
        /// <summary>
        /// Captions only set the header text for these columns. They do not change which column a
        /// value is read from.
        /// </summary>
        [FieldCaption("Stock #")] public string StockNumber { get; set; }
        [FieldCaption("Vendor's Stock #")] public string Sku { get; set; }
        [FieldCaption("Price U/M")] public string PriceUM { get; set; }
        [FieldCaption("Warehouse #")] public string Store { get; set; }
        public string Department { get; set; }
        public string Class { get; set; }
        /// <summary>
        /// OptionalForRead lets a description arrive with or without quotes, so a quoted value can
        /// hold commas without being split. DescriptionCleaner then turns those commas into
        /// hyphens.
        /// </summary>
        [FieldQuoted(QuoteMode.OptionalForRead)]
        [FieldConverter(typeof(DescriptionCleaner))]
        public string Description { get; set; }
        /// <summary>
        /// Retail, Cost and OnHand all go through MoneyConverter, so blank or unparsable text
        /// becomes 0 instead of failing the row.
        /// </summary>
        [FieldConverter(typeof(MoneyConverter))]
        public decimal Retail { get; set; }
        [FieldConverter(typeof(MoneyConverter))]
        public decimal Cost { get; set; }
        [FieldConverter(typeof(MoneyConverter))]
        [FieldCaption("On Hand")] public decimal OnHand { get; set; }
        public string RU { get; set; }
        /// <summary>
        /// Each of the thirteen history columns, H0 to H12, parses exactly as MoneyConverter does.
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
        /// Store and Sku are the key fields. The match is exact and case-sensitive, so "sku"
        /// returns false.
        /// </summary>
        public static bool IsKeyField(string fieldName)
        {
            return Array.IndexOf(new [] { "Store", "Sku"}, fieldName) > -1;
        }

        /// <summary>
        /// Returns true unconditionally; nothing is checked.
        /// </summary>
        public static bool PreProcessData()
        {
            return true;
        }
        public static bool CheckForDuplicates()
        {
            return true;
        }
        /// <summary>
        /// Joins Sku and Store with a pipe, Sku first: Sku "A1" in Store "12" gives "A1|12". A null
        /// part contributes nothing, so a row with no Sku gives "|12".
        /// </summary>
        public string DuplicateCheckValue()
        {
            return Sku + "|" + Store;
        }
        /// <summary>
        /// PriceUM is still read from the file, because its property keeps a column position. This
        /// method only reports it as ignored.
        /// </summary>
        public static bool IgnoreField(string fieldName)
        {
            return Array.IndexOf(new[] { "DuplicateCheckValue", "PriceUM" }, fieldName) > -1;
        }
        /// <summary>
        /// Wildcard file-name pattern: names starting with MM and ending in .csv.
        /// </summary>
        public static string SearchPattern()
        {
            return "MM*.csv";
        }

        /// <summary>
        /// The argument is not consulted; every field gets "(19,4)".
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)
        {
            return "(19,4)";
        }

        /// <summary>
        /// Exact, case-sensitive lookup. Names not listed, and null, return string.Empty. Store and
        /// WareHouse both give StoreNumber, and PriceUM and OM both give OrderMultiple, so two
        /// inputs can share one result.
        /// </summary>
        public static string StoreFieldName(string fieldName)
        {
            switch (fieldName)
            {
                case "VendorStockNumber":
                    return "SKU";
                case "PriceUM":
                    return "OrderMultiple";
                case "WareHouse":
                    return "StoreNumber";
                case "Department":
                    return "Dept";
                case "Class":
                    return "Class";
                case "Description":
                    return "Description";
                case "Retail":
                    return "CurrentPrice";
                case "Cost":
                    return "Cost";
                case "OnHand":
                    return "OnHand";
                case "StockNumber":
                    return "AltSku";
                case "Store":
                    return "StoreNumber";
                case "Desc2":
                    return "Description2";
                case "PG":
                    return "ProductGroup";
                case "OM":
                    return "OrderMultiple";
                case "RU":
                    return "Location";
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
                default:
                    return string.Empty;
            }
        }
        /// <summary>
        /// Only the nine listed names get their own limit. Every other name, Store and Sku among
        /// them, gets 250.
        /// </summary>
        public static short FieldMaxLength(string fieldName)
        {
            switch (fieldName)
            {
                case "VendorStockNumber":
                    return 50;
                case "PriceUM":
                    return 50;
                case "WareHouse":
                    return 10;
                case "Department":
                    return 50;
                case "Class":
                    return 50;
                case "Description":
                    return 100;
                case "StockNumber":
                    return 50;
                case "OM":
                    return 50;
                case "RU":
                    return 30;
                default:
                    return 250;
            }
        }

        /// <summary>
        /// Converts a history cell to decimal. Stripping quotes first lets "\"15-\"" parse to -15.
        /// </summary>
        public class HistoryConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    from = from.Replace("\"", "");
                    // Need to set these parameters to allow .NET to parse the trailing - char.
                    NumberStyles styles = NumberStyles.Number;
                    // Separators follow the machine's current culture, so "1.5" means one and a
                    // half only where '.' is the decimal separator.
                    CultureInfo cultureInfo = CultureInfo.CurrentCulture;
                    try
                    {
                        // Decimal.TryParse method returns a decimal if converted or a zero if not.
                        if (decimal.TryParse(from, styles, cultureInfo, out var parsedDecimal))
                        {
                            return parsedDecimal;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // Reached for null, empty or unparsable text, so such cells read as 0.
                return 0m;
            }

            /// <summary>
            /// Writes the value with its default ToString in the current culture.
            /// </summary>
            public override string FieldToString(object fieldValue)
            {
                return fieldValue.ToString();
            }
        }

        /// <summary>
        /// Vendor PKGW,15"B P,ED-80 C section, 2"x4"x60, 205370
        /// But they have added commas in the description so this will fix.
        /// </summary>
        public class DescriptionCleaner : ConverterBase
        {
            /// <summary>
            /// Every comma becomes a hyphen, so "C section, 2x4" becomes "C section- 2x4". Null or
            /// empty input becomes an empty string.
            /// </summary>
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    return from.Replace(',', '-');
                }
                return string.Empty;
            }

            /// <summary>
            /// Writes the stored text back as is; the replaced commas are not restored.
            /// </summary>
            public override string FieldToString(object fieldValue)
            {
                return fieldValue.ToString();
            }
        }

        /// <summary>
        /// Same steps as HistoryConverter: strip quotes, parse with NumberStyles.Number in the
        /// current culture, or fall back to 0. For example, "12.50-" gives -12.50 under a '.'
        /// culture.
        /// </summary>
        public class MoneyConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    from = from.Replace("\"", "");
                    // Need to set these parameters to allow .NET to parse the trailing - char.
                    NumberStyles styles = NumberStyles.Number;
                    CultureInfo cultureInfo = CultureInfo.CurrentCulture;
                    try
                    {
                        // Decimal.TryParse method returns a decimal if converted or a zero if not.
                        if (decimal.TryParse(from, styles, cultureInfo, out var parsedDecimal))
                        {
                            return parsedDecimal;
                        }
                    }
                    catch (Exception)
                    {
                    }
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
