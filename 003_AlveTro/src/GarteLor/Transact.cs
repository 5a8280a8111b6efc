using FileHelpers;

namespace GarteLor
{
    //Mapping for incoming Transact files. Some of these properties are assigned as key fields to be used when 
    //a customer is not using a unique key in the code that processes the uploads
    [IgnoreFirst(0)]
    [DelimitedRecord("|")]
    public class Transact
    {
        /// <summary>
        /// A missing SKU is read as the literal "none", so keyless rows still produce a string for
        /// the key and duplicate value rather than null.
        /// </summary>
        [FieldNullValue(typeof(string), "none")]
        public string Sku { get; set; }

        /// <summary>
        /// The store number has its leading zeros stripped on read, so "0042" in the file and "42"
        /// in the database match as the same store key.
        /// </summary>
        [FieldConverter(typeof(StoreLeadingZeroConverter))]
        public string Store { get; set; }

        public string Department { get; set; }
        public string Class { get; set; }
        public string Description { get; set; }
        public string Desc2 { get; set; }
        public string Location { get; set; }

        /// <summary>
        /// Numeric columns left empty in the file load as 0 rather than failing the row. The same
        /// rule applies to every decimal below that has this attribute.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        public decimal CurrentPrice { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal OnHand { get; set; }

        public string PrimeVendor { get; set; }
        public string AVendor { get; set; }
        public string PG { get; set; }

        /// <summary>
        /// H0 to H12 are the thirteen history columns. They map one-to-one onto History0 to
        /// History12 in StoreFieldName.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        public decimal H0{ get; set; }
        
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
        public decimal AverageCost { get; set; }

        /// <summary>
        /// The lowercase name matters: StoreFieldName and FieldMaxLength look this field up by the
        /// exact string "sVelocity".
        /// </summary>
        public string sVelocity{ get; set; }
        public string AltSku { get; set; }

        /// <summary>
        /// Unknown is optional, so lines that end before this column still parse. IgnoreField then
        /// keeps it out of the import.
        /// </summary>
        [FieldOptional]
        public string Unknown { get; set; }

        /// <summary>
        /// This converter only removes the character '0' from the front. An all-zero store number
        /// becomes an empty string, and interior or trailing zeros are kept.
        /// </summary>
        public class StoreLeadingZeroConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                return from.TrimStart('0');
            }

            public override string FieldToString(object fieldValue)
            {
                return fieldValue.ToString();
            }
        }

        /// <summary>
        /// The Transact fields do not use this money converter. Syrelin declares its own converter
        /// with the same parse.
        /// </summary>
        public class MoneyConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                return string.IsNullOrEmpty(from) ? 0 : System.Convert.ToDecimal(decimal.Parse(from));
            }

            public override string FieldToString(object fieldValue)
            {
                // The output has no decimal point, so cents are fused onto the whole part. For
                // example, 12.34 becomes "1234", 12.5 becomes "125", and 12 becomes "12". The
                // "#.##" format rounds to two places and writes nothing for zero.
                return ((decimal)fieldValue).ToString("#.##").Replace(".", string.Empty);
            }            
        }

        /// <summary>
        /// Mapping of the database filed names to the field names within the file
        /// </summary>
        /// <param name="fieldName">Field name</param>
        /// <returns></returns>
        public static string StoreFieldName(string fieldName)
        {
            // The keys are property names and the returned values are database column names. Any
            // property not listed comes back prefixed "NA-", so a new column must be added here to
            // reach the database.
            switch (fieldName)
            {
                case "Sku": return "SKU";
                case "Store": return "StoreNumber";
                case "Department": return "Dept";
                case "Class": return "Class";
                case "Description": return "Description";
                case "Location": return "Location";
                case "CurrentPrice": return "CurrentPrice";
                case "OnHand": return "OnHand";
                case "PrimeVendor": return "PrimeVendor";
                case "AVendor": return "AVendor";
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
                // QuantityRank is not a property of this class. It and sVelocity both resolve to
                // the same database column.
                case "QuantityRank": return "sVelocity";
                case "AverageCost": return "COST";
                case "Desc2": return "Description2";
                case "sVelocity": return "sVelocity";
                case "PG": return "ProductGroup";
                case "AltSku": return "AltSKU";
                // Unknown falls through to this branch, but it is also listed in IgnoreField.
                default: return "NA-" + fieldName;
            }
        }

        /// <summary>
        /// Used when matching existing records to the incoming fields when there is no unique field ID being used
        /// by the customer. NOTE: Currently the code that runs after the file processing has carve outs to exclude 
        /// updating some of these fields. You will want to look at the code to make sure it takes that into account
        /// </summary>
        /// <param name="fieldName">Name of field in the file that is being checked to see if is a key field</param>
        /// <returns></returns>
        public static bool IsKeyField(string fieldName)
        {
            // The lookup is case sensitive and uses property names, not database names. "SKU" or
            // "StoreNumber" would not match.
            string[] keyFields = { "Sku", "Store" };
            return System.Array.IndexOf(keyFields, fieldName) > -1;
        }

        /// <summary>
        /// Used when mapping the fields in the incoming file. If you want to tell the importing process to ignore
        /// a certain field just return true here. This is used mostly when adding new customers to correct for a column they
        /// may have that needs to be ignore
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static bool IgnoreField(string fieldName)
        {
            // ID is not a property of this record. Listing it lets a file map with an ID column be
            // handled the same way.
            string[] ignoredFields = { "ID", "Unknown" };
            return System.Array.IndexOf(ignoredFields, fieldName) > -1;
        }

        /// <summary>
        /// Helper function to find the file in the folder if there are multiple files that need separating
        /// </summary>
        /// <returns>Search Pattern for File</returns>
        public static string SearchPattern()
        {
            return "*.txt";
        }

        /// <summary>
        /// Format to save decimal values as
        /// </summary>
        /// <param name="fieldName">Field to check for data type</param>
        /// <returns></returns>
        public static string FieldDecimalPrecision(string fieldName)
        {
            // Every decimal column is given the same precision, whatever the field name.
            return "(19,4)";
        }

        /// <summary>
        /// Flag to turn on or off checking for dataFields for duplicates. Sometimes you don't want to simply drop duplicates
        /// just because the map specifies "Duplicate Information". For example on incoming Transact files that map defines the Field "SKU" and "Store"
        /// as being duplicate information. However the file has multiple items for the same Store and SKU because the data in it is coming from multiple POS systems... the system still wants to import that
        /// </summary>
        /// <returns>Flag for if we should Check for Duplicates. Default is True</returns>
        public static bool CheckForDuplicates()
        {
            // When true, rows whose DuplicateCheckValue repeats are treated as duplicates of each
            // other.
            return true;
        }

        /// <summary>
        /// returns a combination of the two key fields (assuming there are two key files and you just want to drop duplicates) Can be many fields
        /// concatenated together to ensure uniqueness
        /// </summary>
        /// <returns>String of any combination of incoming fields that will ensure a unique file</returns>
        public string DuplicateCheckValue()
        {
            // The order is Store then Sku here. Versys uses Sku then Store, so the two maps do not
            // produce the same value for the same pair.
            return Store + "|" + Sku;
        }

        /// <summary>
        /// Field length mappings to make sure we don't have data fields longer than database can hold
        /// Important so when you are putting the database together you know how long a field needs to be
        /// </summary>
        /// <param name="fieldName">Name od field</param>
        /// <returns>Returns max length of a field</returns>
        public static short FieldMaxLength(string fieldName)
        {
            // These limits are keyed by property name. Dept and SubClass have no property in this
            // class but still get explicit limits. Fields not listed, including the decimals,
            // return 250.
            switch (fieldName)
            {
                case "Sku": return 25;
                case "AltSku": return 25;
                case "AVendor": return 10;
                case "PrimeVendor": return 10;
                case "Store": return 10;
                case "Department": return 50;
                case "Dept": return 50;
                case "Class": return 50;
                case "Description": return 100;
                case "Desc2": return 100;
                case "Location": return 8;
                case "SubClass": return 50;
                case "PG": return 30;
                case "Vendor1Sku": return 20;
                case "sVelocity": return 5;
                default: return 250;
            }
        }
    }
}
