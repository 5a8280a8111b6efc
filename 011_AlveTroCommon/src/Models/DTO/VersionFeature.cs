/*
 * Release notes shape: a version with its publish date, an expansion flag and its list of
 * enhancements.
 */
using System;
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    public class VersionFeature
    {
        public string? Version { get; set; }
        public bool IsExpanded { get; set; }
        public DateTime PublishDate { get; set; }
        /// <summary>
        /// Starts empty; each enhancement carries its own Version, which nothing here keeps in step
        /// with the parent.
        /// </summary>
        public List<VersionFeatureEnhancement> VersionFeatureEnhancements { get; set; } = [];
    }

    public class VersionFeatureEnhancement
    {
        public int FeatureId { get; set; }
        public string? Version { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
    }
}
