/*
 * Maps a store row to the StoreManagerInfo table and adds computed, unmapped helpers that decide
 * how a store is keyed, zoned and imported. A store is char-based exactly when PosStoreCharOrdinal
 * has a value. That flag drives EffectiveStoreKey, ProcessImport and EpicorStoreChar.
 * EffectiveZone takes ZoneNumberOverride when it is positive, else ZoneNumberAssigned when it is
 * positive, else 99999. A null zone compares false, so it falls through like zero.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using AlveTro.Common.Models.DTO;

namespace AlveTro.Common.Models.EntitiesOld
{
    [Table("StoreManagerInfo")]
    public class StoreManagerInfo
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int StoreManagerInfoId { get; set; }

        [MaxLength(50)]
        public string PosStoreNumber { get; set; }

        /// <summary>
        /// Non-null marks the store as Epicor char-based; holds the ordinal of the store char.
        /// </summary>
        public int? PosStoreCharOrdinal { get; set; }

        [MaxLength(50)]
        public string VendorStoreNumber
        {
            get => vendorStoreNumber;
            set
            {
                // Strips leading zeros and collapses an all-zero value to a single zero: "00123"
                // is stored as "123" and "000" as "0". Null and empty values are stored unchanged.
                if (value?.Length > 0)
                {
                    vendorStoreNumber = value.TrimStart('0').PadLeft(1, '0');
                }
                else
                {
                    vendorStoreNumber = value;
                }
            }
        }

        private string vendorStoreNumber;

        [MaxLength(150)]
        public string StoreName { get; set; }

        [MaxLength(2)]
        public string RSCCode { get; set; }

        public int? ZoneNumberAssigned { get; set; }

        public int? ZoneNumberOverride { get; set; }

        public int? StoreGroupID { get; set; }

        public bool IgnoreRetailForGroupPrice { get; set; }

        public bool Excluded { get; set; }

        public bool IsNotFound { get; set; }

        public int? LastCheckSkuCount { get; set; }

        public DateTime? LastCheckSkuDate { get; set; }

        public int? CloudStoreId { get; set; }

        public int? StoreStatus { get; set; }

        public bool? IsPrimaryStore { get; set; }

        public DateTime? StoreStatusLastSync { get; set; }

        public DateTime CreateDate { get; set; }

        public DateTime LastUpdate { get; set; }

        public DateTime? DeleteDate { get; set; }

        #region Char ordinal helper

        /// <summary>
        /// Returns true when this store uses the Epicor char-based
        /// routing model (PosStoreCharOrdinal is non-null).
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        public bool IsEpicorCharBased => PosStoreCharOrdinal.HasValue;

        /// <summary>
        /// Gets effective zone.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        public int EffectiveZone => ZoneNumberOverride > 0
            ? ZoneNumberOverride.Value
            : ZoneNumberAssigned > 0 ? ZoneNumberAssigned.Value : 99999;

        /// <summary>
        /// Returns the store key:
        /// - VendorStoreNumber when it is set
        /// - Epicor char-based: PosStoreNumber when it is a safe table name,
        ///   otherwise PosStoreCharOrdinal as ordinal string
        /// - Otherwise: PosStoreNumber
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        public string EffectiveStoreKey
        {
            // The vendor number wins over the POS number, and a whitespace-only vendor number
            // falls through. A char-based store with PosStoreNumber "A-1" and ordinal 65 gets the
            // key "65", because the hyphen fails IsTableNameSafe.
            get
            {
                if (!string.IsNullOrWhiteSpace(VendorStoreNumber))
                    return VendorStoreNumber.Trim();

                // A null PosStoreNumber becomes empty, so a char-based store then returns its
                // ordinal and any other store returns an empty key.
                var storeNumber = PosStoreNumber?.Trim() ?? string.Empty;

                if (IsEpicorCharBased)
                {
                    if (!IsTableNameSafe(storeNumber))
                        return PosStoreCharOrdinal.Value.ToString();
                    return storeNumber;
                }

                return storeNumber;
            }
        }

        private static bool IsTableNameSafe(string value)
        {
            // Rejects an empty value; otherwise every character must pass char.IsLetterOrDigit,
            // which also accepts non-ASCII letters and digits.
            if (value.Length == 0) return false;
            foreach (char c in value)
            {
                if (!char.IsLetterOrDigit(c)) return false;
            }
            return true;
        }

        /// <summary>
        /// Strongly-typed view of <see cref="StoreStatus"/>. Returns <c>null</c>
        /// when the column is unset; otherwise projects the int onto
        /// <see cref="StoreStatusType"/>.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        public StoreStatusType? StoreStatusEnum =>
            StoreStatus.HasValue ? (StoreStatusType)StoreStatus.Value : (StoreStatusType?)null;

        /// <summary>
        /// NotMapped and JsonIgnore keep this flag out of the database and out of JSON, so it
        /// exists only on the in-memory instance.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        public bool ResetOnImport { get; set; }

        /// <summary>
        /// Excluded or deleted stores are never imported. A char-based store also needs
        /// PosStoreNumber to be exactly one character whose code equals the ordinal: "A" with
        /// ordinal 65 passes, while "AB" or "B" does not.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        public bool ProcessImport => !Excluded && DeleteDate == null &&
            (!IsEpicorCharBased || (PosStoreNumber?.Length == 1 && (char)PosStoreCharOrdinal.Value == PosStoreNumber[0]));

        /// <summary>
        /// Converts the stored ordinal to its character, for example 65 to 'A'; it is null for
        /// stores that are not char-based.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        public char? EpicorStoreChar => IsEpicorCharBased ? (char)PosStoreCharOrdinal.Value : (char?)null;

        #endregion
    }
}
