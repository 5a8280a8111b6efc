/*
 * Describes one tab-delimited text record for FileHelpers, with the first line skipped. Static
 * helpers describe how its fields are stored: the file search pattern, a store column name per
 * field, key and ignored fields, decimal precision, text lengths and duplicate checking. Text
 * columns stay strings, while the price, quantity, history, cost and Comp columns are parsed as
 * decimals. Duplicates are detected row by row on the Sku and StoreNumber pair from
 * DuplicateCheckValue.
 */
using System;
using System.Data.OleDb;
using FileHelpers;

namespace GarteLor
{
    /// <summary>
    /// IgnoreFirst(1) skips the single header line, and DelimitedRecord splits each remaining line
    /// on tab characters. Columns are assigned to members in declaration order, so reordering the
    /// properties changes which column fills which member.
    /// </summary>
    [IgnoreFirst(1)]
    [DelimitedRecord("\t")]
    public class SyreLin_2
    {
        #region Fields

        /// <summary>
        /// Sku and StoreNumber are strings, and together they form the record's key and its
        /// duplicate-check value.
        /// </summary>
        public string Sku { get; set; }

        public string StoreNumber { get; set; }

        public string Dept { get; set; }

        public string Class { get; set; }

        public string Description { get; set; }

        public string Description2 { get; set; }

        public string Location { get; set; }

        /// <summary>
        /// ConverterKind.Decimal parses the column text as a decimal; FieldCaption gives the
        /// caption used for this member.
        /// </summary>
        [FieldCaption("CurrentPrice")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal CurrentPrice { get; set; }

        /// <summary>
        /// Kept as text, unlike the decimal columns around it, so a non-numeric value here is read
        /// without a conversion error.
        /// </summary>
        public string OnHand { get; set; }

        public string PrimeVendor { get; set; }

        public string AVendor { get; set; }

        public string ProductGroup { get; set; }

        /// <summary>
        /// OrderMultiple and RetailUnits use the same decimal conversion as CurrentPrice.
        /// </summary>
        [FieldCaption("OrderMultiple")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal OrderMultiple { get; set; }

        [FieldCaption("RetailUnits")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal RetailUnits { get; set; }

        /// <summary>
        /// History0 through History12 are thirteen consecutive decimal columns with identical
        /// conversion.
        /// </summary>
        [FieldCaption("History0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History0 { get; set; }

        [FieldCaption("History1")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History1 { get; set; }

        [FieldCaption("History2")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History2 { get; set; }

        [FieldCaption("History3")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History3 { get; set; }

        [FieldCaption("History4")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History4 { get; set; }

        [FieldCaption("History5")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History5 { get; set; }

        [FieldCaption("History6")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History6 { get; set; }

        [FieldCaption("History7")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History7 { get; set; }

        [FieldCaption("History8")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History8 { get; set; }

        [FieldCaption("History9")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History9 { get; set; }

        [FieldCaption("History10")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History10 { get; set; }

        [FieldCaption("History11")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History11 { get; set; }

        [FieldCaption("History12")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal History12 { get; set; }

        /// <summary>
        /// StoreFieldName matches this name only in upper case.
        /// </summary>
        [FieldCaption("COST")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal COST { get; set; }

        /// <summary>
        /// Comp1 through Comp5, CompA and CompMemo are all parsed as decimals, CompMemo included.
        /// </summary>
        [FieldCaption("Comp1")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal Comp1 { get; set; }

        [FieldCaption("Comp2")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal Comp2 { get; set; }

        [FieldCaption("Comp3")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal Comp3 { get; set; }

        [FieldCaption("Comp4")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal Comp4 { get; set; }

        [FieldCaption("Comp5")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal Comp5 { get; set; }

        [FieldCaption("CompA")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal CompA { get; set; }

        [FieldCaption("CompMemo")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal CompMemo { get; set; }

        /// <summary>
        /// From here to the end of the record, every column is read as a string.
        /// </summary>
        public string sVelocity { get; set; }

        public string TaxRate { get; set; }

        public string p2 { get; set; }

        public string p3 { get; set; }

        public string p4 { get; set; }

        public string p5 { get; set; }

        public string p6 { get; set; }

        public string p7 { get; set; }

        public string User1 { get; set; }

        public string User2 { get; set; }

        public string User3 { get; set; }

        #endregion Fields

        #region Methods

        /// <summary>
        /// Files are matched by the .txt extension only.
        /// </summary>
        public static string SearchPattern()
        {
            return "*.txt";
        }


        /// <summary>
        /// Each listed name maps to itself; any other name, a case variant included, becomes "NA-"
        /// plus the name. So "AltSku" gives "NA-AltSku" and "sku" gives "NA-sku".
        /// </summary>
        public static string StoreFieldName(string fieldName)
        {
            switch (fieldName)
            {
                case "Sku":
                    return "Sku";
                case "StoreNumber":
                    return "StoreNumber";
                case "Dept":
                    return "Dept";
                case "Class":
                    return "Class";
                case "Description":
                    return "Description";
                case "Description2":
                    return "Description2";
                case "Location":
                    return "Location";
                case "CurrentPrice":
                    return "CurrentPrice";
                case "OnHand":
                    return "OnHand";
                case "PrimeVendor":
                    return "PrimeVendor";
                case "AVendor":
                    return "AVendor";
                case "ProductGroup":
                    return "ProductGroup";
                case "OrderMultiple":
                    return "OrderMultiple";
                case "RetailUnits":
                    return "RetailUnits";
                case "History0":
                    return "History0";
                case "History1":
                    return "History1";
                case "History2":
                    return "History2";
                case "History3":
                    return "History3";
                case "History4":
                    return "History4";
                case "History5":
                    return "History5";
                case "History6":
                    return "History6";
                case "History7":
                    return "History7";
                case "History8":
                    return "History8";
                case "History9":
                    return "History9";
                case "History10":
                    return "History10";
                case "History11":
                    return "History11";
                case "History12":
                    return "History12";
                case "COST":
                    return "COST";
                case "Comp1":
                    return "Comp1";
                case "Comp2":
                    return "Comp2";
                case "Comp3":
                    return "Comp3";
                case "Comp4":
                    return "Comp4";
                case "Comp5":
                    return "Comp5";
                case "CompA":
                    return "CompA";
                case "CompMemo":
                    return "CompMemo";
                case "sVelocity":
                    return "sVelocity";
                case "TaxRate":
                    return "TaxRate";
                case "p2":
                    return "p2";
                case "p3":
                    return "p3";
                case "p4":
                    return "p4";
                case "p5":
                    return "p5";
                case "p6":
                    return "p6";
                case "p7":
                    return "p7";
                case "User1":
                    return "User1";
                case "User2":
                    return "User2";
                case "User3":
                    return "User3";
                default:
                    // Unknown names are not rejected; the prefix marks them in the returned store
                    // name.
                    return "NA-" + fieldName;
            }
        }

        /// <summary>
        /// The store column is named "StoreNumber" here, so Sku and StoreNumber form the key.
        /// </summary>
        public static bool IsKeyField(string fieldName)
        {
            // Matching is exact and case-sensitive, so "sku" is not a key field.
            return (Array.IndexOf(["Sku", "StoreNumber"], fieldName) > -1);
        }

        public static bool IgnoreField(string fieldName)
        {
            // The array holds only the empty string, so "" returns true and every real field name
            // returns false.
            return (Array.IndexOf([""], fieldName) > -1);
        }

        public static string FieldDecimalPrecision(string fieldName)
        {
            // The same precision is returned for every field; the name is not read.
            return "(19, 4)";
        }

        public static bool CheckForDuplicates()
        {
            // Always returns true, so rows of this layout are always subject to duplicate
            // checking.
            return true;
        }


        /// <summary>
        /// Sku and store are joined by "|", so Sku "12" at store "34" gives "12|34" and Sku "1"
        /// at store "234" gives "1|234".
        /// </summary>
        public string DuplicateCheckValue()
        {
            // A null Sku or StoreNumber contributes nothing, so a null Sku at store "34" gives
            // "|34".
            return Sku + "|" + StoreNumber;
        }

        /// <summary>
        /// Names that are not listed get 250. StoreNumber is not listed, only "Store" is, so
        /// StoreNumber gets 250 while "Store" gets 10.
        /// </summary>
        public static short FieldMaxLength(string fieldName)
        {
            switch (fieldName)
            {
                // AltSku and Store share cases with Sku and PrimeVendor, although neither is a
                // member of this record.
                case "Sku":
                case "AltSku":
                    return 25;
                case "PrimeVendor":
                case "Store":
                    return 10;
                case "Dept":
                    return 50;
                case "Description":
                    return 100;
                default:
                    return 250;
            }
        }
        #endregion Methods

    }
}
