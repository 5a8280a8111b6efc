/*
 * Maps one pipe-delimited line to a FileHelpers record and supplies static lookups for storing its
 * fields. Engine_BeforeReadRecord is shaped as a FileHelpers before-read handler. It strips one
 * leading and one trailing pipe, so the columns line up with the properties in declaration order.
 * Cost and price columns use the built-in decimal converter. The history and OnHand columns use
 * PlusMinusDecimalCleaner, which accepts a trailing minus and turns unreadable text into 0.
 * StoreFieldName and FieldMaxLength compare names case-insensitively, while IsKeyField and
 * IgnoreField compare them exactly.
 */
using System;
using System.Globalization;
using FileHelpers;
using FileHelpers.Events;

namespace AlveTro.DataImport.DataMappings.Compiled
{
    /// <summary>
    /// IgnoreFirst(0) skips no lines, so the first line of the file is parsed as data.
    /// </summary>
    [DelimitedRecord("|")]
    [IgnoreFirst(0)]
    public class Procom
    {
        /// <summary>
        /// FileHelpers reads delimited columns in the order the properties are declared. Moving a
        /// property here changes which column fills it.
        /// </summary>
        public String Store { get; set; }
        public String Sku { get; set; }
        public String AltSku { get; set; }
        public String Description { get; set; }
        public String Desc2 { get; set; }
        public String Dept { get; set; }
        public String Class { get; set; }
        public String PG { get; set; }
        public String UOM { get; set; }
        /// <summary>
        /// An empty COST column reads as 0 through FieldNullValue. Non-empty text goes through the
        /// built-in Decimal converter.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal COST { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(ConverterKind.Decimal)]
        public decimal CurrentPrice { get; set; }
        public String sVelocity { get; set; }
        public String Location { get; set; }
        /// <summary>
        /// History columns use PlusMinusDecimalCleaner. So "12-" reads as -12, and text that does
        /// not parse reads as 0 instead of raising an error.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H0 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H1 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H2 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H3 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H4 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H5 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H6 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H7 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H8 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H9 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H10 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H11 { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal H12 { get; set; }
        /// <summary>
        /// AVendor sits between H12 and OnHand in the file. OnHand uses the same sign-moving
        /// converter as the history columns.
        /// </summary>
        public String AVendor { get; set; }
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(PlusMinusDecimalCleaner))]
        public decimal OnHand { get; set; }

        /// <summary>
        /// Moves a sign to the front and reads the decimal: "12-" becomes -12, "+5" becomes 5. Any
        /// '-' anywhere in the text makes the value negative, and every '-' is removed.
        /// </summary>
        public class PlusMinusDecimalCleaner : ConverterBase
        {
            // This converter is used to clean up the numbers with a negative character at the end
            public override object StringToField(string from)
            {
                try
                {
                    // Empty or null input, and text that does not read as a number, give a
                    // decimal 0.
                    if (!string.IsNullOrEmpty(from))
                    {
                        // Example: "12.5-" becomes "-12.5" and parses to -12.5, and "1--" becomes
                        // "-1". "-3+" stays "-3+", which fails to parse with two signs, so the
                        // catch path returns 0.
                        if (from.Contains('-'))
                            return decimal.Parse("-" + from.Replace("-", string.Empty));
                        // Plus signs are dropped wherever they sit, so "7+" reads as 7. Parsing
                        // uses the current culture, so thousands and decimal separators follow the
                        // machine's settings.
                        return decimal.Parse(from.Replace("+", string.Empty));
                    }
                    else
                        return 0m;
                }
                catch (Exception)
                {
                }
                // Reached only after a parse error has been caught.
                return 0m;
            }
            /// <summary>
            /// Writes with ToString, so -12 comes out as "-12" with the sign first. Reading that
            /// back through StringToField still gives -12.
            /// </summary>
            public override string FieldToString(object fieldValue)
            {
                return fieldValue.ToString();
            }
        }

        #region "Engine related code"
        /// <summary>
        /// Any .txt file matches, so other text files in the same folder fit this pattern too.
        /// </summary>
        public static string SearchPattern()
        {
            return "*.txt";
        }

        public static bool PreProcessData()
        {
            return false;
        }

        /// <summary>
        /// Example: "|A|B|" becomes "A|B" and "A|B|" becomes "A|B". Without this step, a leading
        /// pipe would add an empty first column and shift every value one property to the right.
        /// </summary>
        public static void Engine_BeforeReadRecord(EngineBase engine, BeforeReadEventArgs<object> e)
        {
            // The line is rewritten only when a pipe sits at one end or both. Other lines pass
            // through untouched.
            if (e.RecordLine.StartsWith('|') || e.RecordLine.EndsWith('|'))
            {
                string line = e.RecordLine;
                // The ends are checked separately, so a line with a pipe at only one end loses
                // just that pipe. Only one pipe goes from each end, so "||A" becomes "|A", and a
                // line that is only "|" becomes empty.
                if (line.StartsWith('|'))
                    line = line.Substring(1);
                if (line.EndsWith('|'))
                    line = line.Substring(0, line.Length - 1);
                e.RecordLine = line;
            }
        }


        /// <summary>
        /// The returned text has no $ prefix, so {bcpImportTableName} stays in it literally as a
        /// placeholder. TOP 1 without ORDER BY returns one row, with no defined choice of which.
        /// </summary>
        public static string GetStoreNumberSQL()
        {
            return ("SELECT TOP 1 [STORE] FROM [{bcpImportTableName}];");
        }

        /// <summary>
        /// Names are lower-cased with the invariant culture first, so "SKU", "Sku" and "sku" all
        /// give "Sku". Two spellings can share a target: "pg" and "productgroup" both give
        /// "ProductGroup", and "uom" and "ordermultiple" both give "OrderMultiple". The default
        /// keeps the caller's casing, so "Foo" gives "NA-Foo". A null name throws at ToLower.
        /// </summary>
        public static string StoreFieldName(string fieldName)
        {
            string retVal;

            switch (fieldName.ToLower(CultureInfo.InvariantCulture))
            {
                case "sku":
                    retVal = "Sku";
                    break;
                case "altsku":
                    retVal = "AltSku";
                    break;
                case "store":
                    retVal = "StoreNumber";
                    break;
                case "dept":
                    retVal = "Dept";
                    break;
                case "class":
                    retVal = "Class";
                    break;
                case "description":
                    retVal = "Description";
                    break;
                case "desc2":
                    retVal = "Description2";
                    break;
                case "location":
                    retVal = "Location";
                    break;
                case "currentprice":
                    retVal = "CurrentPrice";
                    break;
                case "onhand":
                    retVal = "OnHand";
                    break;
                case "primevendor":
                    retVal = "PrimeVendor";
                    break;
                case "avendor":
                    retVal = "AVendor";
                    break;
                case "productgroup":
                    retVal = "ProductGroup";
                    break;
                case "pg":
                    retVal = "ProductGroup";
                    break;
                case "ordermultiple":
                    retVal = "OrderMultiple";
                    break;
                case "uom":
                    retVal = "OrderMultiple";
                    break;
                case "retailunits":
                    retVal = "RetailUnits";
                    break;
                case "h0":
                    retVal = "History0";
                    break;
                case "h1":
                    retVal = "History1";
                    break;
                case "h2":
                    retVal = "History2";
                    break;
                case "h3":
                    retVal = "History3";
                    break;
                case "h4":
                    retVal = "History4";
                    break;
                case "h5":
                    retVal = "History5";
                    break;
                case "h6":
                    retVal = "History6";
                    break;
                case "h7":
                    retVal = "History7";
                    break;
                case "h8":
                    retVal = "History8";
                    break;
                case "h9":
                    retVal = "History9";
                    break;
                case "h10":
                    retVal = "History10";
                    break;
                case "h11":
                    retVal = "History11";
                    break;
                case "h12":
                    retVal = "History12";
                    break;
                case "cost":
                    retVal = "COST";
                    break;
                case "comp1":
                    retVal = "Comp1";
                    break;
                case "comp2":
                    retVal = "Comp2";
                    break;
                case "comp3":
                    retVal = "Comp3";
                    break;
                case "comp4":
                    retVal = "Comp4";
                    break;
                case "comp5":
                    retVal = "Comp5";
                    break;
                case "compa":
                    retVal = "CompA";
                    break;
                case "compmemo":
                    retVal = "CompMemo";
                    break;
                case "svelocity":
                    retVal = "sVelocity";
                    break;
                default:
                    retVal = "NA-" + fieldName;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// This is an exact, case-sensitive match. "Sku" and "Store" return true, but "sku" returns
        /// false, unlike in the case-insensitive StoreFieldName.
        /// </summary>
        public static bool IsKeyField(string fieldName)
        {
            string[] keyFields = ["Sku", "Store"];
            return (Array.IndexOf(keyFields, fieldName) > -1);
        }

        /// <summary>
        /// Only the exact name "RetailUnits" returns true.
        /// </summary>
        public static bool IgnoreField(string fieldName)
        {
            string[] ignoreFields = ["RetailUnits"];
            return (Array.IndexOf(ignoreFields, fieldName) > -1);
        }

        /// <summary>
        /// Every name gets "(19, 4)", written with a space after the comma.
        /// </summary>
        public static string FieldDecimalPrecision(string fieldName)
        {
            return "(19, 4)";
        }

        /// <summary>
        /// Always returns true, so duplicate checking is reported as on. DuplicateCheckValue gives
        /// the value for each record.
        /// </summary>
        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// Sku and Store joined by "|", so Sku "12" with Store "3" gives "12|3" and Sku "1" with
        /// Store "23" gives "1|23".
        /// </summary>
        public string DuplicateCheckValue()
        {
            return Sku + "|" + Store;
        }
        #endregion

        /// <summary>
        /// Matching is case-insensitive, like StoreFieldName. "SKU" gives 25 and "Desc2" gives 100,
        /// while an unlisted name such as "COST" or "h1" gives 250.
        /// </summary>
        public static short FieldMaxLength(string fieldName)
        {
            short retVal;

            switch (fieldName.ToLower(CultureInfo.InvariantCulture))
            {
                case "sku":
                case "altsku":
                    retVal = 25;
                    break;
                case "avendor":
                case "primevendor":
                case "store":
                    retVal = 10;
                    break;
                case "pg":
                case "class":
                case "dept":
                case "svelocity":
                case "uom":
                    retVal = 50;
                    break;
                case "location":
                    retVal = 50;
                    break;
                case "desc2":
                case "description":
                case "description2":
                    retVal = 100;
                    break;
                default:
                    retVal = 250;
                    break;
            }

            return retVal;
        }
    }
}
