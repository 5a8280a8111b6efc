/*
 * Maps one line of a tab-delimited text file to a FileHelpers record. Static lookups describe how
 * each field is stored: target column names, maximum lengths, decimal precision, key and ignored
 * fields, and the file-name pattern. Converters run as each field is read, so Store loses its
 * leading zeros before DuplicateCheckValue joins it with Sku. FieldMaxLength, IgnoreField,
 * IsKeyField and StoreFieldName match names exactly and case-sensitively.
 */
using System;
using System.ComponentModel.DataAnnotations;
using FileHelpers;

namespace AlveTro.DataImport.DataMappings.Compiled
{
    /// <summary>
    /// Fields are split on tab characters. IgnoreFirst(0) skips no lines, so a header row in the
    /// file is parsed as data.
    /// </summary>
    [DelimitedRecord("\t")]
    [IgnoreFirst(0)]
    public class IxvaTec
    {
        /// <summary>
        /// With FieldNullValue, an empty AverageCost column reads as 0. Each H field below uses the
        /// same rule.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        public decimal AverageCost { get; set; }
        public string Class { get; set; }
        public string Department { get; set; }
        public string Description { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H0 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H1 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H10 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H11 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H12 { get; set; }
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
        public decimal Inventory { get; set; }
        public string Location { get; set; }
        public string ProductCode { get; set; }
        public string QuantityRank { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Retail { get; set; }
        /// <summary>
        /// Sku and Store both carry Key, so the pair identifies a record. The same pair is joined
        /// in DuplicateCheckValue.
        /// </summary>
        [Key]
        public string Sku { get; set; }
        /// <summary>
        /// TrimLeadingZeros runs while reading, so a file value of "0042" is stored as "42" and
        /// then equals a plain "42".
        /// </summary>
        [FieldConverter(typeof(TrimLeadingZeros))]
        [Key]
        public string Store { get; set; }
        public string SubClass { get; set; }
        /// <summary>
        /// FieldOptional lets a line end without this last column, and IgnoreField returns true for
        /// TrailingField.
        /// </summary>
        [FieldOptional]
        public string TrailingField { get; set; }

        #region "Engine related code"

        /// <summary>
        /// FieldToString formats a decimal with at most two decimal places and then drops the
        /// point. So 12.5 writes "125", 12.34 writes "1234" and 12 writes "12". StringToField
        /// parses with the current culture and returns 0 for null or empty text.
        /// </summary>
        public class MoneyConverter : ConverterBase
        {
            public override string FieldToString(object? fieldValue)
            {
                return ((decimal)fieldValue).ToString("#.##").Replace(".", string.Empty);
            }

            public override object? StringToField(string? from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    return Convert.ToDecimal(decimal.Parse(from));
                }
                else
                    return 0;
            }
        }

        public class TrimLeadingZeros : ConverterBase
        {
            public override string FieldToString(object? fieldValue)
            {
                if (fieldValue == null)
                    return string.Empty;
                else
                    return fieldValue.ToString();
            }

            /// <summary>
            /// "0042" becomes "42". An all-zero store like "000" trims to empty and PadLeft
            /// restores a single "0". Empty input also gives "0".
            /// </summary>
            public override object? StringToField(string? from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    return from.TrimStart('0').PadLeft(1, '0');
                }
                else
                    return "0";
            }
        }

        /// <summary>
        /// Always returns true, so duplicate checking is reported as on for this format.
        /// DuplicateCheckValue builds the value for each record.
        /// </summary>
        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// Every field name, including unknown ones, gets the same "(19,4)" text.
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)
        {
            return "(19,4)";
        }
        /// <summary>
        /// Unlisted names fall to 250, so "ProductCode" and "Retail" both give 250. Lower-case
        /// "sku" also gives 250 because matching is case-sensitive.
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
                    return 5;
                case "Class":
                    return 50;
                case "Description":
                    return 25;
                case "Location":
                    return 8;
                case "SubClass":
                    return 50;
                case "RU":
                    return 30;
                case "Vendor1Sku":
                    return 20;
                case "QuantityRank":
                    return 5;
                default:
                    return 250;
            }
        }

        /// <summary>
        /// Only the exact name "TrailingField" returns true. Array.IndexOf compares strings with
        /// ordinal equality, so "trailingfield" returns false.
        /// </summary>
        public static bool IgnoreField(string fieldName)
        {
            string[] ignoreFields = ["TrailingField"];
            return (Array.IndexOf(ignoreFields, fieldName) > -1);
        }

        /// <summary>
        /// Only "ProductCode" counts as a key here. Sku and Store return false from this method
        /// even though they carry Key attributes.
        /// </summary>
        public static bool IsKeyField(string fieldName)
        {
            string[] keyFields = ["ProductCode"];
            return (Array.IndexOf(keyFields, fieldName) > -1);
        }

        /// <summary>
        /// The wildcard allows any text between the prefix and the extension, so both
        /// "IxvaTecA.txt" and "IxvaTec.txt" match.
        /// </summary>
        public static string SearchPattern()
        {
            return "IxvaTec*.txt";
        }

        /// <summary>
        /// Unmapped names come back as "NA-" plus the input, so "TrailingField" gives
        /// "NA-TrailingField" and "sku" gives "NA-sku". Each H field maps by its number, so H7
        /// gives "History7".
        /// </summary>
        public static string StoreFieldName(string fieldName)
        {
            switch (fieldName)
            {
                case "Sku":
                    return "SKU";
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
                case "Inventory":
                    return "OnHand";
                case "SubClass":
                    return "ProductGroup";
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
                case "QuantityRank":
                    return "sVelocity";
                case "AverageCost":
                    return "COST";
                case "Vendor1Sku":
                    return "Description2";
                case "ProductCode":
                    return "AltSKU";
                default:
                    return "NA-" + fieldName;
            }
        }

        /// <summary>
        /// Store comes after leading-zero trimming; "|" separates the two values.
        /// </summary>
        public string DuplicateCheckValue()
        {
            // Example: a file Store of "0042" and a Sku of "A1" give "42|A1".
            return this.Store + "|" + this.Sku;
        }
        #endregion
    }
}
