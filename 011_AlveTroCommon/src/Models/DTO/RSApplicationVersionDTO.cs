/*
 * Holds one application version record: the version and minimum version as strings, a
 * general-release flag, a creation date, notes and a URL.
 */
using Newtonsoft.Json;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// DTO for (Organization.RSApplicationVersion) records.
    /// </summary>
    [Serializable()]
    public class RSApplicationVersionDTO
    {
        #region Constructors

        #endregion
        #region Properties

        public int RSApplicationVersionId { get; set; }
        public string ApplicationId { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Kept as a plain string, and nothing here compares it with Version.
        /// </summary>
        public string MinimumVersion { get; set; }
        public bool GeneralRelease { get; set; }
        public DateTime CreateDate { get; set; }
        public string Notes { get; set; }
        public string URL { get; set; }

        #endregion
    }
}
