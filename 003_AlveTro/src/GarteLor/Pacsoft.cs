/*
 * Describes one 22-column row of a comma-separated file for FileHelpers. It skips the header,
 * fills properties in declaration order and reads blank numeric cells as 0.
 * Engine_BeforeReadRecord drops lines that do not split into exactly 22 parts before they are
 * parsed. Static methods give per-field metadata by exact property name: key and ignored fields,
 * mapped names, maximum lengths, decimal precision and a file-name pattern.
 */
using System;
using FileHelpers;
using FileHelpers.Events;

namespace GarteLor
{
    [IgnoreFirst]
    [DelimitedRecord(",", null)]
    public class Pacsoft
    {
        public string Sku { get; set; }
        public string Store { get; set; }
        public string Department { get; set; }
        public string Class { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The explicit decimal converter plus FieldNullValue means an empty price cell reads as 0
        /// instead of failing. OnHand is set up the same way.
        /// </summary>
        [FieldCaption("CurrentPrice")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal CurrentPrice { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H0 { get; set; }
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
        public decimal Cost { get; set; }
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal OnHand { get; set; }
        /// <summary>
        /// Location is the 22nd and last column, which is the count Engine_BeforeReadRecord checks
        /// for. Adding or removing a property means changing that check too.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Exact, case-sensitive lookup. Cost maps to "COST", and any unlisted name gets a prefix,
        /// so "Foo" gives "NA-Foo".
        /// </summary>
        public static string StoreFieldName(string fieldName)
        {
            switch (fieldName)
            {
                case "Sku":
                    return "SKU";
                case "Store":
                    return "StoreNumber";
                case "Description":
                    return "Description";
                case "Department":
                    return "Dept";
                case "Class":
                    return "Class";
                case "CurrentPrice":
                    return "CurrentPrice";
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
                case "Cost":
                    return "COST";
                case "OnHand":
                    return "OnHand";
                case "Location":
                    return "Location";
                default:
                    return "NA-" + fieldName;
            }
        }


        /// <summary>
        /// Sku and Store form the key; the match is exact and case-sensitive.
        /// </summary>
        public static bool IsKeyField(string fieldName)
        {
            return Array.IndexOf(new [] { "Sku", "Store" }, fieldName) > -1;
        }
        public static bool IgnoreField(string fieldName)
        {
            // Only an empty field name matches, so every named property is kept.
            return Array.IndexOf(new[] { "" }, fieldName) > -1;
        }

        public static string SearchPattern()
        {
            // Matches any .csv file name.
            return "*.csv";
        }

        public static string FieldDecimalPrecision(string fieldName)
        {
            return "(19,4)";
        }
        public static bool CheckForDuplicates()
        {
            return true;
        }
        /// <summary>
        /// Sku first, then Store: Sku "A1" in Store "12" gives "A1|12".
        /// </summary>
        public string DuplicateCheckValue()
        {
            return Sku + "|" + Store;
        }

        /// <summary>
        /// Location is capped at 8, Store at 10 and Sku at 25. Unlisted names, the numeric fields
        /// included, get 250.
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
                    return 50;
                case "Class":
                    return 50;
                case "Description":
                    return 100;
                case "Location":
                    return 8;
                default:
                    return 250;
            }
        }

        /// <summary>
        /// Has the shape of a FileHelpers before-read handler. It sees the raw line, and setting
        /// SkipThisRecord drops the line without parsing it.
        /// </summary>
        public static void Engine_BeforeReadRecord(EngineBase engine, BeforeReadEventArgs<object> e)
        {
            // A plain split ignores quotes, so 21 commas give 22 parts and the line passes. A
            // description holding one comma gives 23 parts, and that whole line is skipped, as is
            // any short line.
            if (e.RecordLine.Split(',').Length != 22)
                e.SkipThisRecord = true;
        }
    }
}
