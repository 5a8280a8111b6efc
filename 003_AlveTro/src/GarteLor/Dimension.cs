/*
 * Describes one line of a comma-delimited text file for FileHelpers, together with the static
 * settings and event handlers used for this format. Engine_BeforeReadRecord appends a STORE
 * caption to the first line and the value 1 to every other line before parsing, so each data line
 * ends with a value for the trailing optional Store property. Engine_AfterReadRecord then shortens
 * long descriptions on each built record. The remaining static methods map property names to
 * destination column names, mark Sku and Store as keys and drop Sales. They also supply lengths,
 * precision and the duplicate key.
 */
using FileHelpers;
using FileHelpers.Events;
using System;
using System.Collections.Generic;


namespace GarteLor
{
    /// <summary>
    /// The first line is skipped as a header, and values fill the properties in declaration order,
    /// from Sku through Store.
    /// </summary>
    [IgnoreFirst(1)]
    [DelimitedRecord(",")]
    public class Dimension
    {
        /// <summary>
        /// The captions only name columns. StoreFieldName and the other static methods work on
        /// property names such as Sku, not on CATALOG.
        /// </summary>
        [FieldCaption("CATALOG")] public string Sku { get; set; }
        [FieldCaption("DESCRIPTION")] public string Description { get; set; }

        [FieldCaption("DEPARTMENT")] public string Department { get; set; }

        /// <summary>
        /// An empty value becomes 0 through FieldNullValue, and each decimal property below uses
        /// the same pattern.
        /// </summary>
        [FieldCaption("LIST")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal List { get; set; }

        [FieldCaption("COST")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Cost { get; set; }

        /// <summary>
        /// Sales and OnHand fall back to 0 when empty, like the other decimals.
        /// </summary>
        [FieldCaption("SALES")]
        [FieldConverter(ConverterKind.Decimal)]        
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Sales { get; set; }

        [FieldCaption("ON HAND")]
        [FieldConverter(ConverterKind.Decimal)]        
        [FieldNullValue(typeof(decimal), "0")]
        public decimal OnHand { get; set; }

        /// <summary>
        /// StoreFieldName sends UnitsN to History(N-1), so Units1 becomes History0 and Units13
        /// becomes History12.
        /// </summary>
        [FieldCaption("UNITS 1")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units1 { get; set; }

        [FieldCaption("UNITS 2")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units2 { get; set; }

        [FieldCaption("UNITS 3")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units3 { get; set; }

        [FieldCaption("UNITS 4")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units4 { get; set; }

        [FieldCaption("UNITS 5")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units5 { get; set; }

        [FieldCaption("UNITS 6")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units6 { get; set; }

        [FieldCaption("UNITS 7")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units7 { get; set; }

        [FieldCaption("UNITS 8")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units8 { get; set; }

        [FieldCaption("UNITS 9")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units9 { get; set; }

        [FieldCaption("UNITS 10")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units10 { get; set; }

        [FieldCaption("UNITS 11")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units11 { get; set; }

        [FieldCaption("UNITS 12")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units12 { get; set; }

        [FieldCaption("UNITS 13")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Units13 { get; set; }

        /// <summary>
        /// An empty input gives "0". Otherwise leading zeros are stripped, and PadLeft(1) keeps a
        /// single "0" when the input was all zeros, so "007" gives "7" and "000" gives "0".
        /// </summary>
        public class TrimLeadingZeros : ConverterBase
        {
            /// <summary>
            /// TrimStart removes only leading zeros, so "0100" gives "100" and the inner zeros
            /// stay.
            /// </summary>
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                    return from.TrimStart('0').PadLeft(1, '0');
                else
                    return "0";
            }
            public override string FieldToString(object fieldValue)
            {
                return fieldValue.ToString();
            }
        }

        /// <summary>
        /// This is the last column and must stay last, because the value is supplied by the ",1"
        /// appended in Engine_BeforeReadRecord. It is optional; a missing or empty value reaches
        /// TrimLeadingZeros and gives "0".
        /// </summary>
        [FieldOptional()]
        [FieldNullValue(typeof(string), "1")]
        [FieldConverter(typeof(TrimLeadingZeros))]
        [FieldCaption("STORE")]
        public string Store { get; set; }

        public static string StoreFieldName(string fieldName)
        {
            // Matching is case-sensitive on the property names, so "sku" falls through to
            // "NA-sku". Sales has no case and gives "NA-Sales"; it is also the one name
            // IgnoreField drops.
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
                case "List":
                    return "CurrentPrice";
                case "Cost":
                    return "COST";
                case "OnHand":
                    return "OnHand";
                case "Units1":
                    return "History0";
                case "Units2":
                    return "History1";
                case "Units3":
                    return "History2";
                case "Units4":
                    return "History3";
                case "Units5":
                    return "History4";
                case "Units6":
                    return "History5";
                case "Units7":
                    return "History6";
                case "Units8":
                    return "History7";
                case "Units9":
                    return "History8";
                case "Units10":
                    return "History9";
                case "Units11":
                    return "History10";
                case "Units12":
                    return "History11";
                case "Units13":
                    return "History12";
                default:
                    return "NA-" + fieldName;
            }
        }

        public static bool IsKeyField(string fieldName)
        {
            // Names are compared case-sensitively, exactly as the property names are written.
            return Array.IndexOf(new string[] { "Sku", "Store" }, fieldName) > -1;
        }

        public static bool IgnoreField(string fieldName)
        {
            // Only the exact name Sales is ignored; it is also the one decimal property with no
            // mapping in StoreFieldName.
            return Array.IndexOf(new string[] { "Sales" }, fieldName) > -1;
        }

        public static string SearchPattern()
        {
            return "*.txt";
        }

        public static string FieldDecimalPrecision(string fieldName)
        {
            // Every field gets the same precision, whatever name is passed.
            return "(19,4)";
        }

        public static bool CheckForDuplicates()
        {
            return true;
        }

        public string DuplicateCheckValue()
        {
            // Only Sku forms the value, although IsKeyField also lists Store, so two lines with
            // the same Sku return the same value whatever their Store.
            return Sku;
        }

        public static short FieldMaxLength(string fieldName)
        {
            // Matching is case-sensitive. Besides this record's Sku, Store, Department and
            // Description, the switch also answers for other names such as AltSku and Location,
            // and anything unmatched gets 250.
            switch (fieldName)
            {
                case "Sku":
                case "AltSku":
                case "Catalog":
                    return 25;
                case "AVendor":
                case "PrimeVendor":
                case "Store":
                    return 10;
                case "Department":
                case "Dept":
                    return 5;
                case "Class":
                    return 50;
                case "Description":
                    return 100;
                case "Location":
                    return 8;
                case "sVelocity":
                    return 5;
                default:
                    return 250;
            }
        }
        /// <summary>
        /// Cuts Description to 100 characters, matching FieldMaxLength for Description. A null
        /// description is left alone, because ?. makes the comparison false. Declared like
        /// Engine_BeforeReadRecord, so the reading engine's AfterReadRecord event can call it.
        /// </summary>
        public static void Engine_AfterReadRecord(EngineBase engine, AfterReadEventArgs<object> e)
        {
            // The cast throws InvalidCastException if the engine hands over a record of any type
            // other than Dimension.
            var record = (Dimension)e.Record;
            if (record.Description?.Length > 100)
            {
                record.Description = record.Description.Substring(0, 100);
            }
        }

        /// <summary>
        /// The first line (e.LineNumber 1) gets the STORE caption, so the header keeps the same
        /// column count as the data lines. Every other line gets ",1"; for example,
        /// "A12,Widget,...,4" is read as "A12,Widget,...,4,1", so Store ends up as "1".
        /// </summary>
        public static void Engine_BeforeReadRecord(EngineBase engine, BeforeReadEventArgs<object> e)
        {
            if (e.LineNumber == 1)
            {
                e.RecordLine = e.RecordLine + ",STORE";
            }
            else
            {
                e.RecordLine = e.RecordLine + ",1";
            }
        }
    }
}
