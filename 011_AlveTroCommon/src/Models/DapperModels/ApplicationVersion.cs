using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    /// <summary>
    /// Represents an application version record tracking version numbers, release status,
    /// and associated URLs, mapping directly to the RSApplicationVersion view/table.
    /// </summary>
    public class ApplicationVersion
    {
        public int RSApplicationVersionId { get; set; }

        /// <summary>
        /// ApplicationId and Version are held as strings. Comparing versions as strings does not
        /// order them numerically.
        /// </summary>
        public string ApplicationId { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// MinimumVersion is stored next to Version, so each record states the lowest version it
        /// names.
        /// </summary>
        public string MinimumVersion { get; set; }

        public bool GeneralRelease { get; set; }

        public DateTime CreateDate { get; set; }

        public string Notes { get; set; }

        public string URL { get; set; }
    }

}
