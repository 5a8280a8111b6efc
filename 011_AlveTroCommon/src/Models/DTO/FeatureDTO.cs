/*
 * Describes one feature of an application: title and description, posted and release versions with
 * optional dates, a type, and the category it belongs to through FeatureCategoryId.
 */
using System;
using AlveTro.Common.Enums;

namespace AlveTro.Common.Models.DTO
{
    public class FeatureDTO
    {
        public int FeatureId { get; set; }

        public string ApplicationId { get; set; }

        public string Title { get; set; }
        public string Description { get; set; }

        public string PostedVersion { get; set; }
        public DateTime? PostedDate { get; set; }

        public string ReleaseVersion { get; set; }
        public DateTime? ReleaseDate { get; set; }

        public FeatureTypeEnum FeatureType { get; set; }

        public int FeatureCategoryId { get; set; }

        /// <summary>
        /// Soft-delete flag; new instances start as not deleted.
        /// </summary>
        public bool Deleted { get; set; } = false;
    }
}
