/*
 * Maps rounding types to and from the single letters that identify them in settings keys. A key
 * starting with S is not recognised by GetRoundingTypeFromKey and yields UnKnownType, so
 * StaticScheme does not round-trip through the two methods.
 */
using System;

namespace AlveTro.Common.Rounding.Models
{
    public class RoundingTypeConverter
    {
        /// <summary>
        /// Types with no letter, including UnKnownType, give an empty string.
        /// </summary>
        public static string GetIndicatorLetter(RoundingType roundingType) =>
               roundingType switch
               {
                   RoundingType.RightType => "R",
                   RoundingType.LeftType => "L",
                   RoundingType.RoundingRangeType => "D",
                   RoundingType.RollBackType => "B",
                   RoundingType.Increment => "I",
                   RoundingType.EnabledType => "E",
                   RoundingType.StaticScheme => "S",
                   RoundingType.IgnoreWholeDollars => "W",
                   RoundingType.MaximumRetail => "M",
                   _ => string.Empty
               };

        public static RoundingType GetRoundingTypeFromKey(string key)
        {
            // Null, empty or whitespace-only keys give UnKnownType rather than throwing.
            if (string.IsNullOrWhiteSpace(key))
                return RoundingType.UnKnownType;

            // Only the first character after trimming decides, and the character comparison is
            // case-sensitive, so " RX" gives RightType but "r" gives UnKnownType. The rest of the
            // key is ignored.
            var trimmed = key.Trim();
                if (trimmed.StartsWith('R')) return RoundingType.RightType;
                if (trimmed.StartsWith('L')) return RoundingType.LeftType;
                if (trimmed.StartsWith('D')) return RoundingType.RoundingRangeType;
                if (trimmed.StartsWith('B')) return RoundingType.RollBackType;
                if (trimmed.StartsWith('I')) return RoundingType.Increment;
                if (trimmed.StartsWith('E')) return RoundingType.EnabledType;
                if (trimmed.StartsWith('M')) return RoundingType.MaximumRetail;
                if (trimmed.StartsWith('W')) return RoundingType.IgnoreWholeDollars;

            return RoundingType.UnKnownType;
        }
    }
}
