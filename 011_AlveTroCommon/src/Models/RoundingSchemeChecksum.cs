namespace AlveTro.Common.Models
{
    /// <summary>
    /// Persisted fingerprint of a rounding scheme: the hash of its configuration records and the
    /// hash of its generated points, used to tell when the points must be regenerated.
    /// </summary>
    public class RoundingSchemeChecksum
    {
        public string SchemeName { get; set; } = string.Empty;

        public string ConfigurationHash { get; set; } = string.Empty;

        public string PointsHash { get; set; } = string.Empty;

        public int PointCount { get; set; }

        public decimal UpperLimit { get; set; }

        public DateTime LastValidated { get; set; }

        /// <summary>
        /// The generator version that produced the points; see RoundingSchemeHasher.
        /// </summary>
        public int GenerationVersion { get; set; }

        public bool ConfigurationMatches(string configurationHash)
        {
            return string.Equals(ConfigurationHash, configurationHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when both the points hash and the point count equal the stored ones.
        /// </summary>
        public bool PointsMatch(string pointsHash, int pointCount)
        {
            return PointCount == pointCount && string.Equals(PointsHash, pointsHash, StringComparison.Ordinal);
        }
    }
}
