/*
 * Wraps a store value model together with a vendor store number, RSC, SKU count and ignore flag,
 * and derives labels from the store character. Every store-derived property reads through the
 * wrapped model on each call, so it must not be null. BigLittleName and its inverse label a letter
 * by its case, and ToString builds a one-line summary of all of it.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class EpicorStoreFactoryStoreModel
    {
        /// <summary>
        /// Source of POSStoreNumber, its char and every case flag below.
        /// </summary>
        private readonly EpicorPOSStoreValueModel epicorPOSStoreValueModel;

        public EpicorStoreFactoryStoreModel(EpicorPOSStoreValueModel epicorPOSStoreValueModel, string vendorStoreNumber, string rsc, int skuCount, bool ignore = false)
        {
            this.epicorPOSStoreValueModel = epicorPOSStoreValueModel;
            this.VendorStoreNumber = vendorStoreNumber;
            this.RSC = rsc;
            this.Ignore = ignore;
            this.SkuCount = skuCount;
        }

        /// <summary>
        /// The value is a valid EPIC store
        /// </summary>
        public bool IsValid => epicorPOSStoreValueModel.POSStore_char.HasValue;

        /// <summary>
        /// Store value as a single String Character
        /// </summary>
        public string POSStoreNumber => epicorPOSStoreValueModel.POSStore;
        public char? POSStoreNumber_char => epicorPOSStoreValueModel.POSStore_char;

        public bool IsUpperCase => epicorPOSStoreValueModel.IsUpperCase;

        public bool IsLowerCase => epicorPOSStoreValueModel.IsLowerCase;

        public bool IsLetter => epicorPOSStoreValueModel.IsLetter;

        public string VendorStoreNumber { get; }
        public string RSC { get; }
        public bool Ignore { get; }
        public int SkuCount { get; }
        /// <summary>
        /// True for a store with no match-up entry, which carries the "XXXXX" vendor store number.
        /// </summary>
        public bool IsUnmapped => VendorStoreNumber == "XXXXX";
        /// <summary>
        /// The character code of the POS store character, as stored in StoreManagerInfo.PosStoreCharOrdinal;
        /// -1 for an invalid store with no character.
        /// </summary>
        public int PosStoreCharOrdinal => POSStoreNumber_char.HasValue ? POSStoreNumber_char.Value : -1;
        /// <summary>
        /// Prefixes the store by case: 'A' gives "Big-A" and 'a' gives "Little-a". A digit such as
        /// '5', or a null store, is returned unchanged.
        /// </summary>
        public string BigLittleName
        {
            get
            {
                if (!string.IsNullOrEmpty(POSStoreNumber))
                {
                    if (IsUpperCase)
                        return $"Big-{POSStoreNumber}";

                    if (IsLowerCase)
                        return $"Little-{POSStoreNumber}";
                }

                return POSStoreNumber;
            }
        }
        /// <summary>
        /// Names the other-case counterpart: 'A' gives "Little-a" and 'a' gives "Big-A", so each
        /// result is the BigLittleName of the opposite-case letter. Non-letters come back
        /// unchanged.
        /// </summary>
        public string BigLittleNameInverse
        {
            get
            {
                if (!string.IsNullOrEmpty(POSStoreNumber))
                {
                    if (IsUpperCase)
                        return $"Little-{POSStoreNumber.ToLower()}";

                    if (IsLowerCase)
                        return $"Big-{POSStoreNumber.ToUpper()}";
                }
                return POSStoreNumber;
            }
        }
        public override string ToString()
        {
            // Checked in order upper, lower, then other letter, so "Numeric" covers any
            // non-letter, including a store with no character at all.
            string letterCase = IsUpperCase ? "Upper Case" : IsLowerCase ? "Lower Case" : IsLetter ? "Is Letter" : "Numeric";
            return $"POSStoreNumber '{POSStoreNumber}' {(IsValid ? "Is Valid" : "Is Invalid")} VendorStoreNumber:{VendorStoreNumber} RSC:{RSC} SkuCount:{SkuCount} {letterCase}";
        }
    }
}
