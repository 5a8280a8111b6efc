/*
 * Turns a store value given as a string, char or int into one character, held both as a one-letter
 * string and as a nullable char. IsValid and the case and letter checks all read the nullable
 * char, so a value that never sets it is invalid and false for every check.
 */
using System.Linq;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class EpicorPOSStoreValueModel
    {
        /// <summary>
        /// Keeps only the first character, so "AB" gives POSStore "A". A null or empty string
        /// leaves POSStore and POSStore_char null, which makes IsValid false.
        /// </summary>
        public EpicorPOSStoreValueModel(string stringValue)
        {
            if (!string.IsNullOrEmpty(stringValue))
            {
                POSStore = stringValue.First().ToString();

                if (POSStore.Length == 1)
                {
                    POSStore_char = POSStore[0];
                }
            }
        }

        public EpicorPOSStoreValueModel(char charValue)
        {
            POSStore = charValue.ToString();

            if (POSStore != null && POSStore.Length == 1)
            {
                POSStore_char = POSStore[0];
            }
        }

        public EpicorPOSStoreValueModel(int intValue)
        {
            // The int is taken as a character code: 65 gives 'A' and 97 gives 'a'.
            char _Value = (char)intValue;

            POSStore = _Value.ToString();

            if (POSStore != null && POSStore.Length == 1)
            {
                POSStore_char = POSStore[0];
            }
        }

        /// <summary>
        /// Store value as a single String Character
        /// </summary>
        public string POSStore { get; }
        public char? POSStore_char { get; }
        public int? POSStore_charCode => POSStore_char.HasValue ? (int) POSStore_char.Value : null;

        /// <summary>
        /// The value is a valid EPIC store
        /// </summary>
        public bool IsValid => POSStore_char.HasValue;

        /// <summary>
        /// Digits and symbols are neither upper nor lower case, so both flags are false for '5'.
        /// </summary>
        public bool IsUpperCase => POSStore_char.HasValue ? char.IsUpper(POSStore_char.Value) : false;

        public bool IsLowerCase => POSStore_char.HasValue ? char.IsLower(POSStore_char.Value) : false;

        public bool IsLetter => POSStore_char.HasValue ? char.IsLetter(POSStore_char.Value) : false;
    }
}
