using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    [Table("SkuExceptions")]
    public class SkuLevelException
    {

        /// <summary>
        /// Cached parser built once on first use of KVP; later changes to RuleText are not reparsed
        /// for the same instance.
        /// </summary>
        [NotMapped]
        private KeyValueParser kvp;


        /// <summary>
        /// Primary key
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        public string? StrategyName { get; set; }

        /// <summary>
        /// SKU in question
        /// </summary>
        public string? Sku { get; set; }

        /// <summary>
        /// StoreNumber in question
        /// </summary>
        public string? StoreNumber { get; set; }

        /// <summary>
        /// Is This Exception active or Not
        /// </summary>
        public bool Active { get; set; } = false;

        /// <summary>
        /// Exception Parsing data
        /// </summary>
        public string? RuleText { get; set; }

        /// <summary>
        /// Description of the Exception
        /// </summary>
        public string? Description { get; set; }


        /// <summary>
        /// This will be used by the UI
        /// </summary>
        [NotMapped]
        public string? HasRoundingScheme
        {
            get
            {
                // Returns null when RuleText has no ACTIONROUNDING key or the key has an empty
                // value.
                return KVP.GetValue<string>("ACTIONROUNDING");
            }
        }


        /// <summary>
        /// This will be used by the UI
        /// </summary>
        [NotMapped]
        public string? HasLevel
        {
            get
            {
                return KVP.GetValue<string>("ACTIONLEVEL");
            }
        }


        /// <summary>
        /// This will be used by the UI
        /// </summary>
        [NotMapped]
        public bool HasActive
        {
            get
            {
                // Reads ACTIVE through ParseBoolean; a missing key or an unrecognised word gives
                // false.
                return KVP.GetValue<bool>("ACTIVE", false);
            }
        }
        [NotMapped]
        private KeyValueParser KVP
        {
            // Lazily parses RuleText, treating null as empty so the parser gets no pairs.
            get
            {
                if (kvp == null)
                {
                    kvp = new KeyValueParser(RuleText ?? string.Empty);
                }
                return kvp;
            }
        }
    }


    /// <summary>
    /// Simple parser for key~value pairs separated by |
    /// </summary>
    public class KeyValueParser
    {
        /// <summary>
        /// Keys match case-insensitively, so "active" and "ACTIVE" are the same key.
        /// </summary>
        private readonly Dictionary<string, string?> keyValuePairs = new(StringComparer.OrdinalIgnoreCase);

        public KeyValueParser(string input)
        {
            ParseInput(input);
        }

        /// <summary>
        /// Example: "ACTIVE~yes|ACTIONLEVEL~2" gives ACTIVE="yes" and ACTIONLEVEL="2"; "KEY" alone
        /// gives KEY=null. Only the first "~" separates key and value, so "A~b~c" stores A="b" and
        /// drops "c".
        /// </summary>
        private void ParseInput(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            // Split input by | to get pairs
            var pairs = input.Split('|');

            foreach (var pair in pairs)
            {
                // Split each pair by ~ to get key and value
                var parts = pair.Split('~');
                string key = parts[0].Trim();
                string? value = parts.Length > 1 ? parts[1].Trim() : null;

                // Only add non-empty keys
                if (!string.IsNullOrEmpty(key))
                {
                    // A repeated key overwrites the earlier value, so the last occurrence wins.
                    keyValuePairs[key] = value;
                }
            }
        }

        /// <summary>
        /// Gets the value for a key, converted to the specified type
        /// </summary>
        /// <typeparam name="T">The type to convert the value to</typeparam>
        /// <param name="key">The key to look up</param>
        /// <param name="defaultValue">Default value if key doesn't exist or conversion fails</param>
        /// <returns>The converted value or default</returns>
        public T? GetValue<T>(string key, T? defaultValue = default)
        {
            if (!keyValuePairs.TryGetValue(key, out var value))
            {
                return defaultValue;
            }

            try
            {
                // A key that is present with an empty or blank value returns the default, the same
                // as a missing key.
                if (string.IsNullOrWhiteSpace(value))
                {
                    return defaultValue;
                }

                var targetType = typeof(T);


                // bool is handled separately because Convert.ChangeType only accepts
                // "true"/"false", and the parser also accepts words such as "yes" or "1".
                if (targetType == typeof(bool))
                {
                    return (T)(object)ParseBoolean(value);
                }

                // Use Convert.ChangeType for other types
                return (T)Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                // Any conversion failure, such as "abc" read as an int, returns the default
                // instead of throwing.
                return defaultValue;
            }
        }

        /// <summary>
        /// Parses boolean values from various representations
        /// </summary>
        private bool ParseBoolean(string value)
        {
            string[] obriTos = ["true", "yes", "1", "y", "on", "enabled", "active", "t"];
            string[] falseValues = ["false", "no", "0", "n", "off", "disabled", "inactive", "f"];

            value = value.Trim().ToLowerInvariant();

            if (obriTos.Contains(value))
            {
                return true;
            }
            if (falseValues.Contains(value))
            {
                return false;
            }

            // Words in neither list are read as false, so a misspelled "ture" turns a flag off.
            return false;

        }
    }
}
