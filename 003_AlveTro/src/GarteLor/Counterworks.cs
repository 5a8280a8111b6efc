/*
 * Describes one spreadsheet row for FileHelpers and supplies the settings for this format through
 * static methods. Each row is read as a comma-delimited record whose columns follow the property
 * order, with the header row skipped and blank numeric cells turned into 0. The static methods
 * give the file pattern, the reader choice, the expected header text and a header-to-property
 * mapping as JSON. They also give the destination column name, key status, length and precision
 * for each field. DuplicateCheckValue builds a per-row key from SKU and STORE.
 */
using FileHelpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarteLor
{
    /// <summary>
    /// IgnoreFirst(1) skips the header row. DelimitedRecord assigns comma-separated values to the
    /// properties in their declared order, so reordering properties changes which column lands in
    /// which property.
    /// </summary>
    [IgnoreFirst(1)]
    [DelimitedRecord(",")]
    public class Counterworks
    {
        /// <summary>
        /// The caption only labels the column; the property is still named STORE, and
        /// StoreFieldName turns that into StoreNumber.
        /// </summary>
        [FieldCaption("STORENUMBER")] 
        public string STORE { get; set; }
        public string SKU { get; set; }
        public string LINCODE { get; set; }
        /// <summary>
        /// An empty cell becomes 0 through FieldNullValue, and each decimal property below carries
        /// the same pair of attributes.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal COST { get; set; }
        public string DESCR { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM00 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM01 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM02 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM03 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM04 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM05 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM06 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM07 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM08 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM09 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM10 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal DM11 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal MULT { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal ORDQTY { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal PRCB { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal QOH { get; set; }
        public string SUBLINE { get; set; }

        public static string SearchPattern()
        {
            return "*.xlsx";
        }

        public static bool UseDevExpressExcelReader()
        {
            return true;
        }
        public static string BCPExcelHeaderTextFormat()
        {
            return "json";
        }

        public static string BCPExcelHeaderText()
        {
            // Serializes to a one-element JSON array holding a single pipe-joined string of 22
            // names. It has no STORE, and it includes PARTNO and VENNO, which are not property
            // names and appear as keys in ExcelColumnMapping.
            return JsonConvert.SerializeObject(new string[]
            {
                "LINCODE|PARTNO|COST|DESCR|DM00|DM01|DM02|DM03|DM04|DM05|DM06|DM07|DM08|DM09|DM10|DM11|MULT|ORDQTY|PRCB|QOH|SUBLINE|VENNO"
            }, Formatting.None);
        }

        public static string ExcelColumnMapping()
        {
            // Produces {"PARTNO":"SKU","VENNO":null,"*STORE*":"0"}; Json.NET writes the null value
            // rather than dropping the key.
            return JsonConvert.SerializeObject(
                new Dictionary<string, string>()
                {
                    {"PARTNO", "SKU"},
                    {"VENNO", null},
                    {"*STORE*", "0"},
                }, Formatting.None);
        }


        public static string StoreFieldName(string fieldName)
        {
            // The name is upper-cased with the invariant culture, so "dm05" and "DM05" both give
            // History6. A null name throws before the switch is reached.
            switch (fieldName.ToUpper(CultureInfo.InvariantCulture))
            {
                case "STORE": return "StoreNumber";
                case "SKU": return "Sku";
                case "LINCODE": return "Dept";
                case "COST": return nameof(COST);
                case "DESCR": return "Description";
                // The numbering shifts by one: DMnn maps to History(nn+1), so DM00 gives History1
                // and DM11 gives History12.
                case "DM00": return "History1";
                case "DM01": return "History2";
                case "DM02": return "History3";
                case "DM03": return "History4";
                case "DM04": return "History5";
                case "DM05": return "History6";
                case "DM06": return "History7";
                case "DM07": return "History8";
                case "DM08": return "History9";
                case "DM09": return "History10";
                case "DM10": return "History11";
                case "DM11": return "History12";
                case "MULT": return "OrderMultipleSKU";
                case "ORDQTY": return "OrderMultiple";
                case "PRCB": return "CurrentPrice";
                case "QOH": return "OnHand";
                case "SUBLINE": return "Class";
                default:
                    // Unmatched names keep their original casing, so "xyz" gives "NA-xyz".
                    return "NA-" + fieldName;
            }
        }

        public static bool IsKeyField(string fieldName)
        {
            // Unlike StoreFieldName, this comparison is case-sensitive, so only the exact
            // upper-case SKU and STORE count as keys.
            return Array.IndexOf(new string[] { "SKU", "STORE" }, fieldName) > -1;
        }

        public static bool IgnoreField(string fieldName)
        {
            // Only a name equal to the empty string matches, so every non-empty field name is
            // kept.
            return Array.IndexOf(new string[] { "" }, fieldName) > -1;
        }

        public static string FieldDecimalPrecision(string fieldName)
        {
            // The same precision is returned for every field, whatever name is passed.
            return "(19, 4)";
        }

        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// SKU and STORE are joined by "|". For example, SKU "12" with store "3" gives "12|3" and
        /// SKU "1" with store "23" gives "1|23".
        /// </summary>
        public string DuplicateCheckValue()
        {
            return SKU + "|" + STORE;
        }

        public static short FieldMaxLength(string fieldName)
        {
            // Upper-cases the name like StoreFieldName does. Any name outside these cases,
            // including all the decimal fields, gets 250.
            switch (fieldName.ToUpper(CultureInfo.InvariantCulture))
            {
                case "SKU":
                    return 25;
                case "STORE":
                    return 10;
                case "LINCODE":
                case "SUBLINE":
                    return 50;
                case "DESCR":
                    return 100;
                default:
                    return 250;
            }
        }
    }
}
