/*
 * Rounds the whole-number part of a value so that its trailing digits land on a configured
 * rounding point, then adds the fraction back. The constructor filters the point list into
 * RoundLeftHelperDetailPoints. Two lazily cached figures over that list, the longest point Length
 * and the number of distinct Lengths, choose between the two paths in GetRoundedValue. When all
 * points share one Length, the last digits are compared against the points and may carry into the
 * next place. Otherwise points are tried in list order until one fits the value's ending. The out
 * roundingDriver carries the RoundingLeft indicator letter when a point was applied, and an empty
 * string otherwise.
 */
using AlveTro.Helper.Rounding;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Helper
{
    public class RoundLeftDetailLevelService : IRoundLeftDetailLevelService
    {

        /// <summary>
        /// Points stay in constructor order; the matching loops below walk this order, and only the
        /// fallback steps sort by Point.
        /// </summary>
        public List<RoundLeftHelperDetailPoint> RoundLeftHelperDetailPoints { get; set; } = new List<RoundLeftHelperDetailPoint>();
        private int maxRoundingPointLengthInRoundingPoints = -1;
        private int numberOfRoundingPointLengthsInRoundingPoints = -1;

        public RoundLeftDetailLevelService(decimal fromValue, decimal toValue, List<decimal> roundingPoints)
        {
            this.FromValue = fromValue;
            this.ToValue = toValue;
            foreach (decimal x in roundingPoints)
            {
                // The first entry is kept whatever its value, and later ones only when positive.
                // IndexOf finds the first occurrence, so a later copy of the first value also
                // passes: [0, 5, 0] keeps both zeros.
                if (roundingPoints.IndexOf(x) == 0 || x > decimal.Zero)
                {
                    this.RoundLeftHelperDetailPoints.Add(new RoundLeftHelperDetailPoint(x));
                }
            }
        }


        public decimal FromValue { get; set; }
        public decimal ToValue { get; set; }

        private int MaxRoundingPointLengthInRoundingPoints
        {
            get
            {
                // -1 means not yet computed; once set, the value is kept even if the list changes
                // later. Max throws on an empty list.
                if (maxRoundingPointLengthInRoundingPoints < 0)
                {
                    maxRoundingPointLengthInRoundingPoints = this.RoundLeftHelperDetailPoints.Max(x => x.Length);
                }
                return maxRoundingPointLengthInRoundingPoints;
            }
        }

        private int NumberOfRoundingPointLengthsInRoundingPoints
        {
            get
            {
                if (numberOfRoundingPointLengthsInRoundingPoints < 0)
                {
                    var newInt = new List<int>();
                    foreach (RoundLeftHelperDetailPoint x in this.RoundLeftHelperDetailPoints)
                    {
                        if (!newInt.Contains(x.Length))
                        {
                            newInt.Add(x.Length);
                        }
                    }
                    numberOfRoundingPointLengthsInRoundingPoints = newInt.Count;
                }
                return numberOfRoundingPointLengthsInRoundingPoints;
            }
        }

        //Round to value from right to left.
        public decimal GetRoundedValue(decimal roundedValue, out string roundingDriver)
        {
            // Only the integer part is rounded; the fraction is added back to each rounded result,
            // so 1234.56 is handled as 1234 plus 0.56.
            decimal rVal = Math.Truncate(roundedValue);
            decimal valueAfterDecimal = roundedValue - rVal;
            string trimmedString;
            string remainingString;
            RoundLeftHelperDetailPoint? point;

            //Going to assume that most of time there are all the same length in a single level
            if (NumberOfRoundingPointLengthsInRoundingPoints == 1)
            {
                var rValString = rVal.ToString();
                // With points 95 and 99 of Length 2, a value of 7.25 has too few digits to trim,
                // so it returns the smallest point plus the fraction, 95.25.
                if (rValString.Length < MaxRoundingPointLengthInRoundingPoints)
                {
                    point = this.RoundLeftHelperDetailPoints.OrderBy(x => x.Point).FirstOrDefault()!;
                    if (point != null)
                    {
                        roundingDriver = RoundingSchemeHelper.GetIndicatorLetter(Common.Models.Rounding.RoundingType.RoundingLeft);
                        return point.Point + valueAfterDecimal;
                    }
                    roundingDriver = string.Empty;
                    return roundedValue;
                }
                // 1234 with Length 2 gives trimmed "34" and remaining "12".
                trimmedString = rValString[^MaxRoundingPointLengthInRoundingPoints..];
                remainingString = rValString[..^MaxRoundingPointLengthInRoundingPoints];
                var compareValue = decimal.Zero;
                decimal.TryParse(trimmedString, out compareValue);
                // The first point in list order at or above the ending wins, not the nearest one:
                // with points listed as 99 then 95, the ending 34 picks 99.
                point = this.RoundLeftHelperDetailPoints.Where(x => x.Point >= compareValue).FirstOrDefault();
                if (point == null)
                {
                    // No point reaches the ending, so one is carried into the next place and the
                    // smallest point is used: 1297 with points 49 and 95 becomes 1397, which
                    // leaves "13" before 49's PointString.
                    var tempint = (decimal)Math.Pow(10, MaxRoundingPointLengthInRoundingPoints);
                    var newVal = rVal + tempint;
                    var rValStringTemp = newVal.ToString();
                    if (rValStringTemp.Length >= MaxRoundingPointLengthInRoundingPoints)
                    {
                        trimmedString = rValStringTemp[^MaxRoundingPointLengthInRoundingPoints..];
                        remainingString = rValStringTemp[..^MaxRoundingPointLengthInRoundingPoints];
                    }
                    point = this.RoundLeftHelperDetailPoints.OrderBy(x => x.Point).FirstOrDefault()!;
                }
                if (point != null)
                {
                    var endingNumber = point.PointString;
                    var roundedValueOut = remainingString.Trim() + endingNumber;
                    // If the joined text fails to parse, the decimal stays zero and only the
                    // fraction comes back.
                    decimal.TryParse(roundedValueOut, out var roundedValueOutAsDecimal);
                    roundingDriver = RoundingSchemeHelper.GetIndicatorLetter(Common.Models.Rounding.RoundingType.RoundingLeft);
                    return roundedValueOutAsDecimal + valueAfterDecimal;
                }
                roundingDriver = string.Empty;
                return roundedValue;
            }
            var pointValueFound = -1.0m;
            var rValString2 = rVal.ToString();

            // With mixed lengths, the first point in list order that the value's ending fits is
            // taken; a value shorter than the point is compared as a whole number.
            foreach (RoundLeftHelperDetailPoint x in this.RoundLeftHelperDetailPoints)
            {
                int xLength = x.Length;
                if (rValString2.Length < xLength)
                {

                    if (rVal <= x.Point)
                    {
                        pointValueFound = x.Point;
                        break;
                    }
                    continue;
                }
                string rValEnd = rValString2[^xLength..];
                decimal.TryParse(rValEnd, out decimal rValEndInt);
                // An all-zero ending, or any ending at or below the point, takes that point: with
                // points 9 then 99 of Lengths 1 and 2, both 1230 and 1234 take 9.
                if (rValEndInt == decimal.Zero)
                {
                    pointValueFound = x.Point;
                    break;
                }
                if (rValEndInt <= x.Point)
                {
                    pointValueFound = x.Point;
                    break;
                }
            }
            if (pointValueFound != -1.0m)
            {
                // The number of digits replaced comes from the point's integer width, not from
                // Length: point 9 replaces one digit, so 1234 becomes 1239.
                var ptValue = (int)Math.Truncate(pointValueFound);
                var ptValueLength = ptValue.ToString().Length;
                if (rValString2.Length < ptValueLength)
                {
                    roundingDriver = RoundingSchemeHelper.GetIndicatorLetter(Common.Models.Rounding.RoundingType.RoundingLeft);
                    return pointValueFound + valueAfterDecimal;
                }
                var rValStart = rValString2[..^ptValueLength];
                decimal.TryParse($"{rValStart.Trim()}{ptValue.ToString()}", out var roundedValueOutAsDecimal);
                roundingDriver = RoundingSchemeHelper.GetIndicatorLetter(Common.Models.Rounding.RoundingType.RoundingLeft);
                return roundedValueOutAsDecimal + valueAfterDecimal;
            }
            roundingDriver = string.Empty;
            return roundedValue;
        }
    }
}
