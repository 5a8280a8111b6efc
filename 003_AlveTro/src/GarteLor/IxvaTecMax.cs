/*
 * Defines one row of a pipe-delimited inventory file for FileHelpers and skips the single header
 * line. Static helpers report settings for each column by property name: which names are keys (SKU
 * and STORE, the same pair the Key attributes mark), which name to ignore, text length limits,
 * decimal precision, the file search pattern and the stored column name. Decimal columns read an
 * empty cell as 0. DESCRIPTION passes through DescriptionConverter to drop tabs and line breaks.
 * DuplicateCheckValue joins a record's two key values into one string.
 */
using FileHelpers;
using System;
using System.ComponentModel.DataAnnotations;

namespace GarteLor
{

    /// <summary>
    /// FileHelpers maps these properties to columns in declaration order, so reordering them
    /// changes which column each one reads.
    /// </summary>
    [DelimitedRecord("|")]
    [IgnoreFirst(1)]
    public class IxvaTecMax
    {

        [FieldNullValue(typeof(decimal), "0")]
        public decimal AVERAGE_COST { get; set; }
        public string CLASS { get; set; }
        public string DEPARTMENT { get; set; }
        [FieldConverter(typeof(DescriptionConverter))]
        public string DESCRIPTION { get; set; }
        public string FINELINECODE { get; set; }
        public string GROUP { get; set; }
        public string GROUPNAME { get; set; }


        [FieldNullValue(typeof(decimal), "0")]
        public decimal LAST_YEAR_SALE_DOL { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal LAST_YEAR_SALE_UNIT { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal LISTPRICE { get; set; }
        public string LocationCode0 { get; set; }
        public string LocationCode1 { get; set; }
        public string LocationCode2 { get; set; }
        public string MFGRCODE { get; set; }
        public string MFGRNAME { get; set; }
        public string PRODUCTID { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal QUANTITYONHAND { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal REPLACE_COST { get; set; }


        [FieldNullValue(typeof(decimal), "0")]
        public decimal RETAILPRICE { get; set; }
        public string SECTION { get; set; }
        public string SECTIONNAME { get; set; }
        [Key]
        public string SKU { get; set; }
        [Key]
        public string STORE { get; set; }
        public string UNIT { get; set; }
        public string UPC { get; set; }

        public string VENDORNUMBER { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal YTD_SALES_DOL { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal YTD_TRANSACTION { get; set; }
        #region "Classes"
        public class DescriptionConverter : ConverterBase
        {
            public override string FieldToString(object fieldValue)
            {
                return ((string)fieldValue).ToString();
            }

            /// <summary>
            /// Null or empty text comes back unchanged. Otherwise every tab, CRLF pair and lone LF
            /// is removed, so "A\tB\r\nC" reads as "ABC", while a lone CR is kept.
            /// </summary>
            public override object StringToField(string from)
            {
                return from != null && !string.IsNullOrEmpty(from)
                   ? from.Replace("\t", string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty)
                   : from;
            }
        }
        #endregion

        #region "Methods"

        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// The result does not depend on fieldName, so every decimal column gets the same "(19,4)"
        /// text.
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)//Default Used (19,4)
        {
            return "(19,4)";
        }

        /// <summary>
        /// Names must match exactly and in the same case, so any name not listed, such as
        /// AVERAGE_COST or "sku" in lower case, gets 50.
        /// </summary>
        public static Int16 FieldMaxLength(string fieldName)//Default Is Used - LengthFilter
        {
            switch (fieldName)
            {
                case "STORE":
                    return 35;
                case "MFGRNAME":
                    return 40;
                case "MFGRCODE":
                case "GROUP":
                case "SECTION":
                case "UNIT":
                    return 10;
                case "SKU":
                    return 25;
                case "DESCRIPTION":
                    return 100;
                case "GROUPNAME":
                    return 50;
                case "SECTIONNAME":
                    return 50;
                case "UPC":
                    return 20;
                case "CLASS":
                case "DEPARTMENT":
                case "FINELINECODE":
                case "PRODUCTID":
                case "VENDORNUMBER":
                case "LocationCode0":
                case "LocationCode1":
                case "LocationCode2":
                    return 25;

                default:
                    return 50;
            }
        }

        public static bool IgnoreField(string fieldName)
        {
            // Exact match against a one-entry list, so only "ID" returns true.
            return Array.IndexOf(new string[] { "ID" }, fieldName) > -1;
        }

        public static bool IsKeyField(string fieldName)
        {
            return Array.IndexOf(new string[] { "SKU", "STORE" }, fieldName) > -1;
        }

        /// <summary>
        /// As a wildcard it matches names ending in Data.txt, for example StoreData.txt, or
        /// Data.txt itself.
        /// </summary>
        public static string SearchPattern()
        {
            return "*Data.txt";
        }

        //Allows Fields Be Changed From Origin Name

        public static string StoreFieldName(string fieldName)
        {
            // Every field keeps its origin name, so these columns are mapped onto the
            // store import table.
            return fieldName;
        }

        /// <summary>
        /// A null STORE or SKU joins as empty text, so STORE null with SKU "5" gives "|5".
        /// </summary>
        public string DuplicateCheckValue()
        {
            return STORE + "|" + SKU;
        }

        #endregion "Methods"
    }
}
