using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// Bundle of PosStores data for an org.
    /// </summary>
    public class OrgPosStoreSettingsBundle
    {
        /// <summary>
        /// All PosStores rows for the org.
        /// </summary>
        public List<OrgPosStoreSettingDto> PosStoreSettings { get; set; } = new();

        /// <summary>
        /// VendorStoreNumber → RSCCode for the org.
        /// </summary>
        public Dictionary<string, string?> StoreRscMap { get; set; } = new();
    }

    /// <summary>
    /// One PosStores row for an org.
    /// </summary>
    public class OrgPosStoreSettingDto
    {
        /// <summary>
        /// Key starts as an empty string, never null.
        /// </summary>
        public string PosStoreKey { get; set; } = string.Empty;
        public string? VendorStoreNumber { get; set; }
        public string? RSCCode { get; set; }
        /// <summary>
        /// Null means no override, so the default zone applies.
        /// </summary>
        public int? ZoneOverride { get; set; }
        public bool IsExcluded { get; set; }
    }
}
