/*
 * Describes one tab-delimited row of the Syrelin import file for FileHelpers, plus the static
 * metadata the import uses for each column. Properties are read in declaration order.
 * FieldNullValue defaults fill empty columns, and two nested converters turn text containing NULL,
 * or unparsable text, into zero. Static helpers name the key fields, the file search pattern, the
 * store column each property maps to and each column's maximum length. DuplicateCheckValue and
 * CompareTo supply the duplicate key and the store ordering.
 */
using FileHelpers;
using AlveTro.Models;
using System;

// Models for import file
namespace AlveTro.Helper
{
    /// <summary>
    /// IgnoreFirst(0) skips no lines, so the first line of the file is read as data; columns are
    /// split on tabs and map to the properties below in the order they are declared.
    /// </summary>
    [IgnoreFirst(0)]
    [DelimitedRecord("\t")]
    public class SyrelinBulk : IComparable<SyrelinBulk>
    {

        /// <summary>
        /// Strings default to empty rather than null, so text fields are never null before a row
        /// fills them.
        /// </summary>
        public string Sku { get; set; } = string.Empty;
        public string Store { get; set; } = string.Empty;
        public string Dept { get; set; } = string.Empty;
        public string Class { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Desc2 { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        /// <summary>
        /// FieldNullValue supplies the value used when the column is empty; DecimalConverter
        /// returns zero for text such as NULL or for non-numbers.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(DecimalConverter))]
        public decimal CurrentPrice { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(DecimalConverter))]
        public decimal OnHand { get; set; }
        public string PrimeVendor { get; set; } = string.Empty;
        public string AVendor { get; set; } = string.Empty;
        public string PG { get; set; } = string.Empty;
        /// <summary>
        /// OM is the one integer column whose empty value defaults to 1 instead of 0;
        /// StoreFieldName maps it to OrderMultiple.
        /// </summary>
        [FieldNullValue(typeof(int), "1")]
        [FieldConverter(typeof(IntegerConverter))]
        public int OM { get; set; }
        public string RU { get; set; } = string.Empty;
        /// <summary>
        /// H0 to H12 share the same integer handling and map to History0 to History12 in
        /// StoreFieldName.
        /// </summary>
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H0 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H1 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H2 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H3 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H4 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H5 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H6 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H7 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H8 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H9 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H10 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H11 { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int H12 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(DecimalConverter))]
        public decimal COST { get; set; }
        /// <summary>
        /// Comp1 to Comp5, TaxRate and P2 to P7 have no FieldConverter, so FileHelpers' own decimal
        /// conversion reads them, and the NULL handling in DecimalConverter does not apply to them.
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
        public decimal TaxRate { get; set; }
        /// <summary>
        /// P2 alone defaults to 1 when empty; the other P columns default to 0.
        /// </summary>
        [FieldNullValue(typeof(decimal), "1")]
        public decimal P2 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal P3 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal P4 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal P5 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal P6 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal P7 { get; set; }
        /// <summary>
        /// District and the two Sybefen numbers are integers that default to 0 and are stored as
        /// User2 to User4.
        /// </summary>
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int District { get; set; }
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        public int SybefenStoreNumber { get; set; }
        /// <summary>
        /// FieldCaption gives this column the header text SybefenZone# for FileHelpers.
        /// </summary>
        [FieldNullValue(typeof(int), "0")]
        [FieldConverter(typeof(IntegerConverter))]
        [FieldCaption("SybefenZone#")]
        public int SybefenZoneNumber { get; set; }
        /// <summary>
        /// FieldOptional lets FileHelpers accept a record in which this column is missing.
        /// </summary>
        [FieldOptional()]
        [FieldNullValue(typeof(DateTime), "2024-01-01")]
        public DateTime CreateDate { get; set; }
        [FieldOptional()]
        [FieldNullValue(typeof(DateTime), "2024-01-01")]
        public DateTime LastUpdate { get; set; }
        /// <summary>
        /// The last four text columns have no attributes; StoreFieldName maps CompA to YTDPromoU
        /// and RedLabel to User1.
        /// </summary>
        public string SVelocity { get; set; } = string.Empty;
        public string CompA { get; set; } = string.Empty;
        public string CompMemo { get; set; } = string.Empty;
        public string RedLabel { get; set; } = string.Empty;

        /// <summary>
        /// Used for CurrentPrice, OnHand and COST. It parses with the current culture's number
        /// format. Any text containing NULL in any case, such as "null" or "xNULLx", gives zero,
        /// and so does text that fails to parse, so this converter raises no error for bad text.
        /// </summary>
        public class DecimalConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (from.Contains("NULL", StringComparison.OrdinalIgnoreCase))
                {
                    return decimal.Zero;
                }
                if (Decimal.TryParse(from, out var result))
                {
                    return result;
                }
                return decimal.Zero;
            }

            public override string FieldToString(object fieldValue)
            {
                // Writes the value in the current culture with its decimal point, as StringToField
                // reads it: 12.5 gives "12.5", 1.25 gives "1.25" and zero gives "0".
                return ((decimal)fieldValue).ToString();
            }
        }
        /// <summary>
        /// Reads the text as a decimal and casts it to int, so fractions are cut toward zero:
        /// "12.9" gives 12 and "-3.7" gives -3. NULL text or unparsable text gives 0, and a number
        /// outside int range makes the cast throw OverflowException.
        /// </summary>
        public class IntegerConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (from.Contains("NULL", StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }
                if (Decimal.TryParse(from, out var result))
                {
                    return (int)result;
                }
                return 0;
            }

            public override string FieldToString(object? fieldValue)
            {
                // The unboxing cast expects fieldValue to hold an int; any other type throws
                // InvalidCastException.
                return ((int)fieldValue).ToString();
            }
        }

        public static bool IsKeyField(string fieldName)
        {
            // Matching is exact and case-sensitive: "Sku" and "Store" are keys, but "SKU" is not.
            var keyFields = new string[] { "Sku", "Store" };
            return Array.IndexOf(keyFields, fieldName) > -1;
        }

        //Special Case For Syrelin BCP is from first row.
        public static int BCPFirstRow() { return 1; }

        public static bool IgnoreField(string fieldName)
        {
            // Only a field named exactly "ID" is ignored.
            var undutilizedFields = new string[] { "ID" };
            return Array.IndexOf(undutilizedFields, fieldName) > -1;
        }

        public static string SearchPattern()
        {
            // A wildcard file-name pattern: it matches any .txt name containing Syrelin, such as
            // Daily_Syrelin_01.txt.
            return @"*Syrelin*.txt";
        }

        public static string FieldDecimalPrecision(string fieldName)
        {
            // fieldName is not used; every field gets the same "(19,4)" text.
            return "(19,4)";
        }

        public static bool CheckForDuplicates() { return true; }

        /// <summary>
        /// The duplicate key is Store's length, then Store followed by Sku, so store 1 with SKU 23
        /// and store 12 with SKU 3 give different keys.
        /// </summary>
        public string DuplicateCheckValue()
        {
            // For store "12" and SKU "3" the key is "2:123", while store "1" with SKU "23" gives
            // "1:123".
            return this.Store.Length + ":" + this.Store + this.Sku;
        }
        public static string StoreFieldName(string fieldName)
        {
            string mappedfieldName;
            // Maps each record property to its store column name by exact, case-sensitive match.
            // Many keep their name and some are renamed. Any name not listed, such as CreateDate
            // or LastUpdate, comes back with a prefix, for example "NA-CreateDate".
            switch (fieldName)
            {
                case "Sku":
                    mappedfieldName = "SKU";
                    break;
                case "Store":
                    mappedfieldName = "StoreNumber";
                    break;
                case "Dept":
                    mappedfieldName = "Dept";
                    break;
                case "Class":
                    mappedfieldName = "Class";
                    break;
                case "Description":
                    mappedfieldName = "Description";
                    break;
                case "Location":
                    mappedfieldName = "Location";
                    break;
                case "CurrentPrice":
                    mappedfieldName = "CurrentPrice";
                    break;
                case "OnHand":
                    mappedfieldName = "OnHand";
                    break;
                case "PG":
                    mappedfieldName = "ProductGroup";
                    break;
                case "OM":
                    mappedfieldName = "OrderMultiple";
                    break;
                case "RU":
                    mappedfieldName = "RetailUnits";
                    break;
                case "H0":
                    mappedfieldName = "History0";
                    break;
                case "H1":
                    mappedfieldName = "History1";
                    break;
                case "H2":
                    mappedfieldName = "History2";
                    break;
                case "H3":
                    mappedfieldName = "History3";
                    break;
                case "H4":
                    mappedfieldName = "History4";
                    break;
                case "H5":
                    mappedfieldName = "History5";
                    break;
                case "H6":
                    mappedfieldName = "History6";
                    break;
                case "H7":
                    mappedfieldName = "History7";
                    break;
                case "H8":
                    mappedfieldName = "History8";
                    break;
                case "H9":
                    mappedfieldName = "History9";
                    break;
                case "H10":
                    mappedfieldName = "History10";
                    break;
                case "H11":
                    mappedfieldName = "History11";
                    break;
                case "H12":
                    mappedfieldName = "History12";
                    break;
                case "SVelocity":
                    mappedfieldName = "sVelocity";
                    break;
                case "COST":
                    mappedfieldName = "COST";
                    break;
                case "Comp1":
                    mappedfieldName = "Comp1";
                    break;
                case "Comp2":
                    mappedfieldName = "Comp2";
                    break;
                case "Comp3":
                    mappedfieldName = "Comp3";
                    break;
                case "Comp4":
                    mappedfieldName = "Comp4";
                    break;
                case "Comp5":
                    mappedfieldName = "Comp5";
                    break;
                case "CompA":
                    // CompA is stored under YTDPromoU rather than under a Comp column.
                    mappedfieldName = "YTDPromoU";
                    break;
                case "PrimeVendor":
                    mappedfieldName = "PrimeVendor";
                    break;
                case "AVendor":
                    mappedfieldName = "AVendor";
                    break;
                case "Desc2":
                    mappedfieldName = "Description2";
                    break;
                case "CompMemo":
                    mappedfieldName = "CompMemo";
                    break;
                case "P2":
                    mappedfieldName = "p2";
                    break;
                case "P3":
                    mappedfieldName = "p3";
                    break;
                case "P4":
                    mappedfieldName = "p4";
                    break;
                case "P5":
                    mappedfieldName = "p5";
                    break;
                case "P6":
                    mappedfieldName = "p6";
                    break;
                case "P7":
                    mappedfieldName = "p7";
                    break;
                case "TaxRate":
                    mappedfieldName = "TaxRate";
                    break;
                case "RedLabel":
                    // RedLabel, District, SybefenStoreNumber and SybefenZoneNumber fill the
                    // generic columns User1 to User4, in that order.
                    mappedfieldName = "User1";
                    break;
                case "District":
                    mappedfieldName = "User2";
                    break;
                case "SybefenStoreNumber":
                    mappedfieldName = "User3";
                    break;
                case "SybefenZoneNumber":
                    mappedfieldName = "User4";
                    break;
                default:
                    mappedfieldName = "NA-" + fieldName;
                    break;
            }
            return mappedfieldName;
        }

        public static int FieldMaxLength(string fieldName)
        {
            // Lengths are listed only for text columns; every other name, including the numeric
            // and date fields and unknown names, gets 250.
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
                    // SVelocity and RedLabel are the narrowest columns, at 5 characters.
                    return 5;
                case "RedLabel":
                    return 5;
                default:
                    return 250;
            }
        }

        public int CompareTo(SyrelinBulk? other)
        {
            // Orders records by the Store text alone, using string.CompareTo's culture-aware
            // rules. Store "10" sorts before "9", and rows of the same store compare equal
            // whatever their Sku. A null other, or one with a null Store, sorts before this
            // record.
            return Store.CompareTo(other?.Store);
        }
    }
}
