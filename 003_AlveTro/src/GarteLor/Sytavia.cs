/*
 * Describes one row of a comma-separated stock file for FileHelpers, skipping the header and
 * filling properties in declaration order. The last column, Unknown, is optional, so rows with or
 * without it parse. Store passes through TrimLeadingZeros, and each history column goes through
 * HistoryConverter, which turns text into a rounded short and falls back to 0 on anything it
 * cannot read. DuplicateCheckValue joins the trimmed Store with Sku, so stores "007" and "7" give
 * the same key.
 */
using System;
using System.Globalization;
using FileHelpers;

namespace GarteLor
{
    [IgnoreFirst]
    [DelimitedRecord(",", null)]
    public class Sytavia
    {
        public string Sku { get; set; }
        public string AltSku { get; set; }
        /// <summary>
        /// Zeros are trimmed at read time, so "0012" is stored as "12". Keys and comparisons only
        /// ever see the trimmed form.
        /// </summary>
        [FieldConverter(typeof(TrimLeadingZeros))]
        public string Store { get; set; }
        public string Dept { get; set; }
        public string Class { get; set; }
        public string Description { get; set; }
        public string Desc2 { get; set; }
        public string Location { get; set; }
        public decimal CurrentPrice { get; set; }
        public decimal OnHand { get; set; }
        public string PrimeVendor { get; set; }
        public string AVendor { get; set; }
        public string PG { get; set; }
        public string OM { get; set; }
        public string RU { get; set; }
        /// <summary>
        /// History values are whole numbers held in a short, range -32768 to 32767.
        /// HistoryConverter rounds fractions and gives 0 for anything outside that range.
        /// </summary>
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H0 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H1 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H2 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H3 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H4 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H5 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H6 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H7 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H8 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H9 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H10 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H11 { get; set; }
        [FieldConverter(typeof(HistoryConverter))]
        [FieldNullValue(typeof(short), "0")]
        public short H12 { get; set; }
        /// <summary>
        /// Empty cells for COST and the Comp decimals read as 0.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        public decimal COST { get; set; }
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
        public decimal CompA { get; set; }
        public string CompMemo { get; set; }
        public string SVelocity { get; set; }
        /// <summary>
        /// Optional, so a row that ends after SVelocity still parses and leaves Unknown unset.
        /// </summary>
        [FieldOptional()]
        public string Unknown { get; set; }
        
        public static bool IsKeyField(string fieldName)
        {
            // Sku and Store form the key; the match is exact and case-sensitive.
            return Array.IndexOf(new [] { "Sku", "Store" }, fieldName) > -1;
        }

        public static bool IgnoreField(string fieldName)
        {
            // Unknown is still read from the file, because the row layout needs its column. This
            // method only reports it, with ID, as ignored.
            return Array.IndexOf(new[] { "ID", "Unknown" }, fieldName) > -1;
        }
        public static bool CheckForDuplicates()
        {
            return true;
        }
        public string DuplicateCheckValue()
        {
            // Store first, then Sku, using the trimmed Store: "0012" with Sku "A1" gives "12|A1".
            return Store + "|" + Sku;
        }

        public static string SearchPattern()
        {
            // Matches file names starting with Sytavia and ending in .csv.
            return "Sytavia*.csv";
        }

        public static string FieldDecimalPrecision(string fieldName)
        {
            return "(19,4)";
        }

        /// <summary>
        /// Exact, case-sensitive lookup. Only Store, Desc2, PG, OM, RU and H0 to H12 get a
        /// non-empty name, and the other listed fields map to an empty string. Unlisted names get a
        /// prefix, so "Unknown" gives "NA-Unknown".
        /// </summary>
        public static string StoreFieldName(string fieldName)
        {
            switch (fieldName)
            {
                case "Sku":
                    return "";
                case "AltSku":
                    return "";
                case "Store":
                    return "StoreNumber";
                case "Dept":
                    return "";
                case "Class":
                    return "";
                case "Description":
                    return "";
                case "Desc2":
                    return "Description2";
                case "Location":
                    return "";
                case "CurrentPrice":
                    return "";
                case "OnHand":
                    return "";
                case "PrimeVendor":
                    return "";
                case "AVendor":
                    return "";
                case "PG":
                    return "ProductGroup";
                case "OM":
                    return "OrderMultiple";
                case "RU":
                    return "RetailUnits";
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
                case "COST":
                    return "";
                case "Comp1":
                    return "";
                case "Comp2":
                    return "";
                case "Comp3":
                    return "";
                case "Comp4":
                    return "";
                case "Comp5":
                    return "";
                case "CompA":
                    return "";
                case "CompMemo":
                    return "";
                case "SVelocity":
                    return "";
                default:
                    return "NA-" + fieldName;
            }
        }
        /// <summary>
        /// SVelocity is capped at 5, Store at 10, Sku at 25 and CompMemo at 255. AltSku and the
        /// numeric fields are unlisted and get 250.
        /// </summary>
        public static short FieldMaxLength(string fieldName)
        {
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
                case "OM":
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
                    return 5;
                default:
                    return 250;
            }
        }

        /// <summary>
        /// Turns a history cell into a short in two tries: first a decimal parse that rounds, then
        /// a double parse that floors. Any overflow ends in 0.
        /// </summary>
        public class HistoryConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                try
                {
                    // Null is answered before any parsing. Empty text skips both tries and reaches
                    // the final 0.
                    if (from == null)
                        return (short)0;
                    if (!string.IsNullOrEmpty(from))
                    {
                        // Need to set these parameters to allow .NET to parse the trailing - char.
                        NumberStyles styles = NumberStyles.Number;
                        // NumberStyles.Number allows a sign, thousands separators and a trailing
                        // minus, but no exponent.
                        CultureInfo cultureInfo = CultureInfo.CurrentCulture;
                        try
                        {
                            if (Decimal.TryParse(from, styles, cultureInfo, out var parsedDecimal))
                            {
                                // Math.Round uses banker's rounding, so "2.5" gives 2 and "3.5"
                                // gives 4. A result outside the short range makes this cast throw,
                                // and the catch below lets the double try run.
                                return (short)Math.Round(parsedDecimal);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Runs when the decimal try failed or overflowed. The double parse accepts
                        // exponents, so "1.5E1" gives 15, and it floors rather than rounds.
                        // "40000" arrives here after the cast overflow, and Convert.ToInt16 throws
                        // again, so the outer catch leads to 0.
                        if (Double.TryParse(from, out var i))
                        {
                            return Convert.ToInt16(Math.Floor(i));
                        }

                    }
                }
                catch (Exception)
                {
                }
                // Final result for null, empty, unparsable or out-of-range text.
                return (short)0;
            }

            public override string FieldToString(object fieldValue)
            {
                // Formats through decimal with "#.##" and then removes any '.', so a whole value
                // such as 12 is written as "12".
                return Convert.ToDecimal(fieldValue).ToString("#.##").Replace(".", "");
            }
        }

        public class TrimLeadingZeros : ConverterBase
        {
            public override object StringToField(string from)
            {
                if (!string.IsNullOrEmpty(from))
                {
                    // TrimStart removes every leading zero, and PadLeft(1, '0') adds one back only
                    // when nothing is left. So "0012" gives "12", "000" gives "0", and "12" is
                    // unchanged.
                    return from.TrimStart('0').PadLeft(1, '0');
                }
                // Null or empty becomes "0", the same as an all-zero value.
                return "0";
            }

            public override string FieldToString(object fieldValue)
            {
                // Writes the trimmed text back; the removed zeros are not restored.
                return fieldValue.ToString();
            }
        }
    }
}
