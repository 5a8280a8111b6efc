/*
 * Defines the layout of one comma-separated import row, skipping the header line, and pairs it
 * with static helpers that steer how each column is stored in the database. The FileHelpers
 * attributes decide how each column is parsed: quoted text columns may hold commas, and blank
 * numeric columns read as 0. StoreFieldName and FieldMaxLength take a field name and give its
 * stored column name and length limit, and both match names case-insensitively. IsKeyField and
 * IgnoreField need the exact name. Duplicate rows are found through DuplicateCheckValue, which is
 * built from Sku and Store, the same two names IsKeyField reports.
 */
using System;
using FileHelpers;
using System.Globalization;

namespace GarteLor
{
    /// <summary>
    /// Columns bind in the order the properties are declared, so inserting or moving a property
    /// shifts every later column. IgnoreFirst(1) drops exactly one line, the header, before parsing
    /// starts.
    /// </summary>
    [DelimitedRecord(",")]
    [IgnoreFirst(1)]
    public class BisTrack
    {
        /// <summary>
        /// Sku and Store together form the duplicate key, and StoreFieldName saves Store under the
        /// name StoreNumber.
        /// </summary>
        public string Sku { get; set; }
        [FieldCaption("Alt Sku")]
        public string AltSku { get; set; }
        public string Store { get; set; }
        public string Dept { get; set; }
        /// <summary>
        /// OptionalForBoth lets a value arrive quoted or bare, so a quoted value such as "A, B"
        /// keeps its comma instead of splitting into two columns.
        /// </summary>
        [FieldQuoted(FileHelpers.QuoteMode.OptionalForBoth)]
        public string Class { get; set; }

        [FieldQuoted(FileHelpers.QuoteMode.OptionalForBoth)]
        public string Description { get; set; }
        [FieldCaption("Desc2")]
        [FieldQuoted(FileHelpers.QuoteMode.OptionalForBoth)]
        public string Description2 { get; set; }
        [FieldQuoted(FileHelpers.QuoteMode.OptionalForBoth)]
        public string Location { get; set; }
        /// <summary>
        /// An empty column becomes 0 through FieldNullValue, and any other value goes through the
        /// built-in decimal converter. Every H, COST and Comp column below uses the same pair of
        /// attributes.
        /// </summary>
        [FieldCaption("Current Price")]
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal CurrentPrice { get; set; }
        /// <summary>
        /// OnHand, PrimeVendor, OrderMultiple and RetailUnits stay as text, so no numeric check is
        /// made on them while reading.
        /// </summary>
        [FieldCaption("On Hand")]
        public string OnHand { get; set; }
        [FieldCaption("Prime Vendor")]
        public string PrimeVendor { get; set; }
        public string AVendor { get; set; }
        [FieldCaption("PG")]
        [FieldQuoted(FileHelpers.QuoteMode.OptionalForBoth)]
        public string ProductGroup { get; set; }
        [FieldCaption("OM")]
        public string OrderMultiple { get; set; }
        [FieldCaption("RU")]
        public string RetailUnits { get; set; }
        /// <summary>
        /// H0 to H12 are thirteen numeric columns, and StoreFieldName renames them History0 to
        /// History12.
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
        [FieldCaption("COST")]
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal COST { get; set; }
        [FieldCaption("Comp1")]
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal Comp1 { get; set; }
        [FieldCaption("Comp2")]
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal Comp2 { get; set; }
        [FieldCaption("Comp3")]
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal Comp3 { get; set; }
        [FieldCaption("Comp4")]
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal Comp4 { get; set; }
        [FieldCaption("Comp5")]
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal Comp5 { get; set; }
        /// <summary>
        /// The last three columns have no quoting attribute, so each is read as raw text up to the
        /// next comma.
        /// </summary>
        public string CompA { get; set; }
        public string CompMemo { get; set; }
        public string sVelocity { get; set; }

        /// <summary>
        /// Returns two wildcard patterns separated by "|", one for .txt files and one for .csv
        /// files.
        /// </summary>
        public static string SearchPattern()
        {
            return "*.txt|*.csv";
        }

        /// <summary>
        /// The braces are plain text, not C# interpolation, so the returned string still holds the
        /// {bcpImportTableName} token. TOP 1 reads the STORE value of a single row only.
        /// </summary>
        public static string GetStoreNumberSQL()
        {
            return "SELECT TOP 1 [STORE] FROM [{bcpImportTableName}];";
        }

        public static string StoreFieldName(string fieldName)
        {
            // this takes the import field name as specified above and converts it to a Store Field Name for storing in the database

            CultureInfo ci = CultureInfo.InvariantCulture;
            // Lowercasing with the invariant culture makes the match case-insensitive and
            // independent of the machine's locale, so "SKU", "Sku" and "sku" all return "Sku". A
            // null name throws here.
            switch (fieldName.ToLower(ci))
            {
                case "sku":
                    return "Sku";

                case "altsku":
                    return "AltSku";

                // Both "storenumber" and "store" map to StoreNumber, so the Store property is
                // saved under that column name.
                case "storenumber":
                    return "StoreNumber"; // StoreNumber

                case "store":
                    return "StoreNumber";

                case "dept":
                    return "Dept";

                case "class":
                    return "Class";

                case "description":
                    return "Description";

                case "description2":
                    return "Description2";

                case "location":
                    return "Location";

                case "currentprice":
                    return "CurrentPrice";

                case "onhand":
                    return "OnHand";

                case "primevendor":
                    return "PrimeVendor";

                case "avendor":
                    return "AVendor";

                case "productgroup":
                    return "ProductGroup";

                case "ordermultiple":
                    return "OrderMultiple";

                case "retailunits":
                    return "RetailUnits";

                // Each short history name hN becomes HistoryN, e.g. "H7" gives "History7".
                case "h0":
                    return "History0";

                case "h1":
                    return "History1";

                case "h2":
                    return "History2";

                case "h3":
                    return "History3";

                case "h4":
                    return "History4";

                case "h5":
                    return "History5";

                case "h6":
                    return "History6";

                case "h7":
                    return "History7";

                case "h8":
                    return "History8";

                case "h9":
                    return "History9";

                case "h10":
                    return "History10";

                case "h11":
                    return "History11";

                case "h12":
                    return "History12";

                case "cost":
                    return "COST";

                case "comp1":
                    return "Comp1";

                case "comp2":
                    return "Comp2";

                case "comp3":
                    return "Comp3";

                case "comp4":
                    return "Comp4";

                case "comp5":
                    return "Comp5";

                case "compa":
                    return "CompA";

                case "compmemo":
                    return "CompMemo";

                case "svelocity":
                    return "sVelocity";

                // Unmatched names keep their original casing after the prefix, e.g. "Extra" gives
                // "NA-Extra".
                default:
                    return "NA-" + fieldName;
            }
        }

        /// <summary>
        /// The comparison is exact and case-sensitive: "Sku" and "Store" return true, while "sku"
        /// or "StoreNumber" return false.
        /// </summary>
        public static bool IsKeyField(string fieldName)
        {
            // this takes the import field name as specified above and returns true if it is a key field otherwise it returns false
            //This is a key field for de-duplicating the data
            return Array.IndexOf(new string[] { "Sku", "Store" }, fieldName) > -1 ? true : false;
        }
        /// <summary>
        /// Only the exact name "RetailUnits" returns true; "retailunits" returns false.
        /// </summary>
        public static bool IgnoreField(string fieldName)
        {
            // this takes the import field name as specified above and returns true if the field is to be ignored otherwise it returns false
            return Array.IndexOf(new string[] { "RetailUnits" }, fieldName) > -1 ? true : false;
        }
        /// <summary>
        /// fieldName is never read, so every decimal column gets (19, 4). In SQL decimal notation
        /// that is 19 digits in all with 4 after the point, up to 999999999999999.9999.
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)
        {
            // returns the precision used for the decimal fields
            return "(19, 4)";
        }

        /// <summary>
        /// Always returns true; the value compared for duplicates comes from DuplicateCheckValue.
        /// </summary>
        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// The two values are joined by "|", so Sku "12" with Store "3" gives "12|3" and Sku "1"
        /// with Store "23" gives "1|23".
        /// </summary>
        public string DuplicateCheckValue()
        {
            // returns the value to be checked for duplicates
            return (Sku + "|" + Store);
        }

        /// <summary>
        /// Matches case-insensitively, like StoreFieldName. Only the listed names get a tighter
        /// limit, e.g. "SKU" gives 25, while a name such as "Comp1" takes the default of 250.
        /// </summary>
        public static short FieldMaxLength(string fieldName)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;

            switch (fieldName.ToLower(ci))
            {
                case "sku":
                    return 25;

                case "altsku":
                    return 25;

                case "primevendor":
                    return 10;

                case "store":
                    return 10;

                case "dept":
                    return 50;

                case "location":
                    return 50;

                case "description":
                    return 100;

                case "desc2":
                    return 100;

                default:
                    return 250;
            }
        }
    }
}
