/*
 * Holds a point-of-sale system record and derives a list of server types from its JSON key/value
 * string. OtherDetails parses OtherDetailsKVPJSON, and ServerTypes reads its "ServerTypes" entry.
 */
using Newtonsoft.Json;
using AlveTro.Common.Enums;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// DTO class for (Organization.POSSystem) record.
    /// </summary>
    public class POSDTO
    {

        #region Constructors

        public POSDTO()
        {
        }

        #endregion
        #region Properties

        public int PointOfSaleSystemId { get; set; }
        public string Name { get; set; }
        public int? Sequence { get; set; }
        public bool Deleted { get; set; }
        public bool UseServerFTP { get; set; }
        public bool UseImportFTP { get; set; }
        public bool UseExportFTP { get; set; }
        public bool UseDRAVEZAMailBox { get; set; }
        public string WebImageURL { get; set; }
        public bool UseStoreMatchUp { get; set; }
        public bool UseImportExportPath { get; set; }
        public string OtherDetailsKVPJSON { get; set; }
        public PointOfSaleSystemTypeEnum PointOfSaleSystemType { get; set; }

        #endregion
        #region Calculated Properties

        /// <summary>
        /// Parses OtherDetailsKVPJSON afresh on every read, with no caching. A null or empty
        /// string, or JSON that deserializes to null, yields an empty dictionary rather than null.
        /// </summary>
        [JsonIgnore]
        private Dictionary<string, string> OtherDetails
        {
            get
            {
                if (!string.IsNullOrEmpty(OtherDetailsKVPJSON))
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(OtherDetailsKVPJSON) ?? new Dictionary<string, string>();
                else return new Dictionary<string, string>();
            }
        }

        [JsonIgnore]
        public List<string> ServerTypes
        {
            get
            {
                // Returns null when the key is absent. Otherwise the value is split on '|', so
                // "A|B" gives ["A","B"]. A JSON null value makes Split throw, and the catch turns
                // that into null.
                if (OtherDetails.ContainsKey("ServerTypes"))
                {
                    try
                    {
                       return OtherDetails["ServerTypes"].Split(Convert.ToChar("|")).ToList();
                    }
                    catch
                    {
                    }
                }
                return null;
            }
        }

        #endregion

    }
}
