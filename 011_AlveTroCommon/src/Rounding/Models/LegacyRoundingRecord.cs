/*
 * Holds one legacy key/value setting row for a named scheme.
 */
using AlveTro.Data.Entities.Models;
using System.ComponentModel.DataAnnotations.Schema;
namespace AlveTro.Common.Rounding.Models
{
    public class LegacyRoundingRecord
    {
        public string SchemeName { get; set; } = string.Empty;
        public string KeySettings { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// Computed from the first letter of KeySettings on each read and marked NotMapped, so it
        /// is never stored as a column.
        /// </summary>
        [NotMapped]
        public RoundingType RoundingType => RoundingTypeConverter.GetRoundingTypeFromKey(KeySettings);
    }
}
