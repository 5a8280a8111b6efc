/*
 * Describes one pipe-delimited text record for FileHelpers, with nested converters and the static
 * settings used for this format. Fields are read in declared order after the header line is
 * skipped. Store passes through TrimLeadingZeros, CurrentPrice and OnHand through MoneyConverter,
 * and RU through the built-in Int32 converter, while the history, cost and Comp values default to
 * 0 when empty. The static methods map property names to destination names, mark Sku and Store as
 * keys, drop ID and Unknown, and give lengths and precision. DuplicateCheckValue joins Store and
 * Sku.
 */
using FileHelpers;
using System;

namespace GarteLor
{
    /// <summary>
    /// Columns map to properties strictly by position, with Sku first and Unknown last.
    /// </summary>
    [IgnoreFirst(1)]
    [DelimitedRecord("|")]
    public class Ecs
    {
        public string Sku { get; set; }
        public string AltSku { get; set; }

        /// <summary>
        /// Leading zeros are removed from Store, so "0042" is stored as "42", and both "" and "000"
        /// become "0".
        /// </summary>
        [FieldConverter(typeof(TrimLeadingZeros))]
        public string Store { get; set; }
        public string Dept { get; set; }
        public string Class { get; set; }
        public string Description { get; set; }
        public string Desc2 { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// MoneyConverter turns an empty value into 0 and otherwise parses with decimal.Parse, so a
        /// malformed amount raises a FormatException.
        /// </summary>
        [FieldConverter(typeof(MoneyConverter))]
        public decimal CurrentPrice { get; set; }
        [FieldConverter(typeof(MoneyConverter))]
        public decimal OnHand { get; set; }
        public string PrimeVendor { get; set; }
        public string AVendor { get; set; }
        /// <summary>
        /// RU uses FileHelpers' built-in Int32 converter rather than the nested IntegerConverter.
        /// </summary>
        [FieldConverter(ConverterKind.Int32)]
        public int RU { get; set; }
        /// <summary>
        /// An empty value becomes 0 and the default decimal conversion handles the rest; H0 to H12,
        /// Cost and Comp1 to Comp5 all follow this pattern.
        /// </summary>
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
        public string sVelocity { get; set; }

        /// <summary>
        /// Because the column is optional, a line that ends before it still parses; IgnoreField
        /// skips it.
        /// </summary>
        [FieldOptional()]
        public string Unknown { get; set; }

        public class MoneyConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                // decimal.Parse uses the current culture because none is passed, and
                // Convert.ToDecimal returns the same value it is given.
                if (!String.IsNullOrEmpty(from))
                    return System.Convert.ToDecimal(decimal.Parse(from));
                else
                    return 0m;
            }
            /// <summary>
            /// Formats with "#.##", keeping the decimal point that StringToField reads. For
            /// example, 12.5 gives "12.5", and 0 gives an empty string.
            /// </summary>
            public override string FieldToString(object fieldValue)
            {
                // Values are rounded to two places with no leading zero, so 3.456 gives "3.46" and
                // 0.5 gives ".5".
                return ((decimal)fieldValue).ToString("#.##");
            }
        }

        public class IntegerConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                // Parsing through decimal lets fractional input through, and Convert.ToInt32 then
                // rounds half to even: "2.5" gives 2, "3.5" gives 4, and an empty value gives 0.
                if (!String.IsNullOrEmpty(from))
                    return System.Convert.ToInt32(decimal.Parse(from));
                else
                    return 0;
            }
            public override string FieldToString(object fieldValue)
            {
                return ((int)fieldValue).ToString();
            }
        }

        /// <summary>
        /// Performs the same conversion as Dimension.TrimLeadingZeros, declared as its own nested
        /// type: an empty value gives "0", "007" gives "7" and "000" gives "0".
        /// </summary>
        public class TrimLeadingZeros : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (!String.IsNullOrEmpty(from))
                    return from.TrimStart('0').PadLeft(1, '0');
                else
                    return "0";
            }
            public override string FieldToString(object fieldValue)
            {
                return fieldValue.ToString();
            }
        }

        public static string StoreFieldName(string fieldName)
        {
            // Matching is case-sensitive. Hn maps to Historyn with the same index, unlike the
            // shifted numbering in Counterworks and Dimension. QuantityRank is not a property here
            // but shares sVelocity's target; RU becomes OrderMultiple and Desc2 becomes
            // Description2.
            switch (fieldName)
            {
                case "Sku": return "SKU";
                case "AltSku": return "AltSKU";
                case "Store": return "StoreNumber";
                case "Dept": return nameof(Dept);
                case "Class": return nameof(Class);
                case "Description": return nameof(Description);
                case "Location": return nameof(Location);
                case "CurrentPrice": return nameof(CurrentPrice);
                case "OnHand": return nameof(OnHand);
                case "PrimeVendor": return nameof(PrimeVendor);
                case "AVendor": return nameof(AVendor);
                case "RU": return "OrderMultiple";
                case "H0": return "History0";
                case "H1": return "History1";
                case "H2": return "History2";
                case "H3": return "History3";
                case "H4": return "History4";
                case "H5": return "History5";
                case "H6": return "History6";
                case "H7": return "History7";
                case "H8": return "History8";
                case "H9": return "History9";
                case "H10": return "History10";
                case "H11": return "History11";
                case "H12": return "History12";
                case "QuantityRank": return nameof(sVelocity);
                case "Cost": return "COST";
                case "Comp1": return nameof(Comp1);
                case "Comp2": return nameof(Comp2);
                case "Comp3": return nameof(Comp3);
                case "Comp4": return nameof(Comp4);
                case "Comp5": return nameof(Comp5);
                case "Desc2": return "Description2";
                case "sVelocity": return nameof(sVelocity);
                default:
                    // Unknown has no case, so it gives "NA-Unknown".
                    return "NA-" + fieldName;
            }
        }

        public static bool IsKeyField(string fieldName)
        {
            return Array.IndexOf(new string[] { "Sku", "Store" }, fieldName) > -1;
        }

        public static bool IgnoreField(string fieldName)
        {
            // Matching is exact. ID is not a property of this record, and Unknown is the optional
            // trailing column.
            return Array.IndexOf(new string[] { "ID", "Unknown" }, fieldName) > -1;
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

        /// <summary>
        /// Store comes first here, unlike Counterworks, joined to Sku by "|". So store "1" with SKU
        /// "23" gives "1|23" and store "12" with SKU "3" gives "12|3".
        /// </summary>
        public string DuplicateCheckValue()
        {
            return Store + "|" + Sku;
        }

        public static short FieldMaxLength(string fieldName)
        {
            // Matching is case-sensitive. Description and Desc2 are capped at 25 here, while
            // Dimension allows 100 for Description, and unmatched names get 250.
            switch (fieldName)
            {
                case "Sku":
                case "AltSku":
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
                case "Desc2":
                    return 25;
                case "Location":
                    return 8;
                case "sVelocity":
                    return 5;
                default:
                    return 250;
            }
        }
    }
}
