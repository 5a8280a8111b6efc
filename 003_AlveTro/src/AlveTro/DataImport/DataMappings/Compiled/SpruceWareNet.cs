/*
 * FileHelpers record type for pipe-delimited SpruceWareNet data; the header line is skipped. The
 * properties define the fields in declaration order. The static methods describe the destination
 * table: decimal precision, column lengths, ignored and key fields, file search pattern and store
 * field names. SKU plus STORE form the key, both for [Key] and for duplicate checks.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using AlveTro.DataImport.Abstractions;

using FileHelpers;

namespace AlveTro.DataImport.DataMappings.Compiled
{
    /// <summary>
    /// Class Name: SpruceWareNet
    /// </summary>
    [IgnoreFirst(1)]
    [DelimitedRecord("|")]
    public class SpruceWareNet
    {
        /// <summary>
        /// FieldNullValue makes an empty field read as 0 instead of failing decimal conversion; the
        /// same holds for each decimal field below.
        /// </summary>
        [FieldNullValue(typeof (decimal), "0")]
        public decimal AVERAGE_COST { get; set; }
        
        public string CLASS { get; set; }
        
        public string DEPARTMENT { get; set; }
        
        /// <summary>
        /// DESCRIPTION goes through DescriptionConverter, so tabs and line breaks are stripped
        /// before the value is stored.
        /// </summary>
        [FieldConverter(typeof (DescriptionConverter))]
        public string DESCRIPTION { get; set; }
        
        public string FINELINECODE { get; set; }
        
        public string GROUP { get; set; }
        
        public string GROUPNAME { get; set; }
        
        [FieldNullValue(typeof (decimal), "0")]
        public decimal LAST_YEAR_SALE_DOL { get; set; }
        
        [FieldNullValue(typeof (decimal), "0")]
        public decimal LAST_YEAR_SALE_UNIT { get; set; }
        
        [FieldNullValue(typeof (decimal), "0")]
        public decimal LISTPRICE { get; set; }
        
        public string LocationCode0 { get; set; }
        
        public string LocationCode1 { get; set; }
        
        public string LocationCode2 { get; set; }
        
        public string MFGRCODE { get; set; }
        
        public string MFGRNAME { get; set; }
        
        public string PRODUCTID { get; set; }
        
        [FieldNullValue(typeof (decimal), "0")]
        public decimal QUANTITYONHAND { get; set; }
        
        [FieldNullValue(typeof (decimal), "0")]
        public decimal REPLACE_COST { get; set; }
        
        [FieldNullValue(typeof (decimal), "0")]
        public decimal RETAILPRICE { get; set; }
        
        public string SECTION { get; set; }
        
        public string SECTIONNAME { get; set; }
        
        /// <summary>
        /// SKU and STORE are both marked [Key]; IsKeyField and DuplicateCheckValue use the same
        /// pair.
        /// </summary>
        [Key]
        public string SKU { get; set; }
        
        [Key]
        public string STORE { get; set; }
        
        public string UNIT { get; set; }
        
        public string UPC { get; set; }
        
        public string VENDORNUMBER { get; set; }
        
        [FieldNullValue(typeof (decimal), "0")]
        public decimal YTD_SALES_DOL { get; set; }
        
        [FieldNullValue(typeof (decimal), "0")]
        public decimal YTD_TRANSACTION { get; set; }
        
        /// <summary>
        /// Returns true for every call, so callers asking whether to check duplicates always get
        /// yes.
        /// </summary>
        public static bool CheckForDuplicates()
        {
            return true;
        }
        
        /// <summary>
        /// Ignores fieldName: every decimal column gets the same "(19,4)" precision.
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)
        {
            return "(19,4)";
        }
        
        /// <summary>
        /// Length by exact, case-sensitive name. For example "SKU" gives 25, while "sku" or an
        /// unlisted name such as AVERAGE_COST falls to the default 50.
        /// </summary>
        public static short FieldMaxLength(string fieldName)
        {
            switch (fieldName)
            {
                case "STORE":
                    return 35;
                case "MFGRNAME":
                    return 40;
                case "MFGRCODE":
                    return 10;
                case "SKU":
                    return 25;
                case "DESCRIPTION":
                    return 100;
                case "GROUP":
                    return 10;
                case "GROUPNAME":
                    return 50;
                case "SECTION":
                    return 10;
                case "SECTIONNAME":
                    return 50;
                case "UNIT":
                    return 10;
                case "UPC":
                    return 20;
                case "CLASS":
                    return 25;
                case "DEPARTMENT":
                    return 25;
                case "FINELINECODE":
                    return 25;
                case "PRODUCTID":
                    return 25;
                case "VENDORNUMBER":
                    return 25;
                case "LocationCode0":
                    return 25;
                case "LocationCode1":
                    return 25;
                case "LocationCode2":
                    return 25;
                // Reached by the decimal fields and any name not listed above.
                default:
                    return 50;
            }
        }
        
        /// <summary>
        /// True only for exactly "ID"; Array.IndexOf compares exactly, so "id" gives false.
        /// </summary>
        public static bool IgnoreField(string fieldName)
        {
            string[] ignoreFields = { "ID" };
            return Array.IndexOf(ignoreFields, fieldName) > -1;
        }
        
        /// <summary>
        /// True only for "SKU" and "STORE", the two [Key] properties; the array is built anew on
        /// each call.
        /// </summary>
        public static bool IsKeyField(string fieldName)
        {
            string[] keyFields = { "SKU", "STORE" };
            return Array.IndexOf(keyFields, fieldName) > -1;
        }
        
        /// <summary>
        /// Wildcard for data files whose names end in Data.txt, such as StoreData.txt.
        /// </summary>
        public static string SearchPattern()
        {
            return "*Data.txt";
        }
        
        /// <summary>
        /// Prefixes the name with NA-, so "SKU" becomes "NA-SKU".
        /// </summary>
        public static string StoreFieldName(string fieldName)
        {
            return "NA-" + fieldName;
        }
        
        /// <summary>
        /// Joins store and SKU with the field delimiter, so store 1 with SKU 23 and store 12 with
        /// SKU 3 give different values.
        /// </summary>
        public string DuplicateCheckValue()
        {
            // A null part concatenates as empty, so STORE "12" with a null SKU gives "12|".
            return STORE + "|" + SKU;
        }

        /// <summary>
        /// FileHelpers converter for DESCRIPTION that removes tabs and line breaks while reading.
        /// </summary>
        public class DescriptionConverter : ConverterBase
        {
            /// <summary>
            /// When writing back, the value is returned as a string, unchanged.
            /// </summary>
            public override string FieldToString(object fieldValue) => ((string)fieldValue).ToString();

            /// <summary>
            /// "\r\n" is removed before "\n"; in the other order "\r\n" would leave a stray "\r".
            /// For example "Saw\t12in\r\n" becomes "Saw12in". A lone "\r" is kept.
            /// </summary>
            public override object? StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    return from
                        .Replace("\t", string.Empty)
                        .Replace("\r\n", string.Empty)
                        .Replace("\n", string.Empty);
                }

                // Null and empty input is returned as it came in.
                return from;
            }
        }
    }
}
