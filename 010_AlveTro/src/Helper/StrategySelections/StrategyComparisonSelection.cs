/*
 * Parses the pieces of a split action into a field name, a comparison kind and up to two text
 * operands. It renders them back as readable text through ComparerText and ToString, and exposes
 * the operands as decimals. Range kinds (GreaterLess, GreaterLessEqual) use both operands. The
 * other kinds use only Compare1.
 */
using System.Globalization;
using AlveTro.Common;
using Newtonsoft.Json;

namespace AlveTro.Helper.StrategySelections
{
    public class StrategyComparisonSelection
    {
        /// <summary>
        /// The array needs at least two elements, or indexing throws. Element 0 is the field, 1 the
        /// comparison keyword, and 2 and 3 the optional operands. For example,
        /// ["Price","GREATERLESS","5","10"] reads as Price &gt; 5 and &lt; 10.
        /// </summary>
        public StrategyComparisonSelection(string[] actionParts)
        {
            FieldName = actionParts[0];
            ComparisonType = GetComparisonType(actionParts[1]);
            if (actionParts.Length > 2)
                Compare1 = actionParts[2];
            if (actionParts.Length > 3)
                Compare2 = actionParts[3];

        }

        private StrategyComparisonType GetComparisonType(string compareText)
        {
            // Matching ignores case and surrounding spaces, so " greaterEqual " maps to
            // GreaterEqual. Any other word maps to Unknown, which makes both ComparerText and
            // ToString empty.
            switch (compareText.Trim().ToUpper(CultureInfo.InvariantCulture))
            {
                case "EQUAL":
                    return StrategyComparisonType.Equal;

                case "GREATER":
                    return StrategyComparisonType.Greater;

                case "GREATEREQUAL":
                    return StrategyComparisonType.GreaterEqual;

                case "LESS":
                    return StrategyComparisonType.Less;

                case "LESSEQUAL":
                    return StrategyComparisonType.LessEqual;

                case "GREATERLESS":
                    return StrategyComparisonType.GreaterLess;

                case "GREATERLESSEQUAL":
                    return StrategyComparisonType.GreaterLessEqual;

                default:
                    return StrategyComparisonType.Unknown;

            }
        }

        [JsonIgnore]
        public decimal Compare1Decimal
        {
            get
            {
                // TryParse leaves value at 0 on failure, so an empty, null or non-numeric operand
                // reads as 0. Parsing follows the current culture.
                decimal.TryParse(Compare1, out var value);
                return value;
            }
        }

        [JsonIgnore]
        public decimal Compare2Decimal
        {
            get
            {
                decimal.TryParse(Compare2, out var value);
                return value;
            }
        }
        public string ComparerText
        {
            get
            {
                switch (ComparisonType)
                {
                    case StrategyComparisonType.Equal:
                        return "=";
                    case StrategyComparisonType.Greater:
                        return ">";
                    case StrategyComparisonType.GreaterEqual:
                        return ">=";
                    case StrategyComparisonType.Less:
                        return "<";
                    case StrategyComparisonType.LessEqual:
                        return "<=";
                    case StrategyComparisonType.GreaterLess:
                        return "> and <";
                    case StrategyComparisonType.GreaterLessEqual:
                        return ">= and <=";
                    default:
                        return string.Empty;
                }
            }
        }


        public StrategyComparisonType ComparisonType { get; set; }
        public string? FieldName { get; set; }
        /// <summary>
        /// Operands start empty, so they stay "" when the parts array is too short to supply them.
        /// </summary>
        public string? Compare1 { get; set; } = string.Empty;
        public string? Compare2 { get; set; } = string.Empty;

        public override string ToString()
        {
            switch (ComparisonType)
            {
                case StrategyComparisonType.Equal:
                case StrategyComparisonType.Greater:
                case StrategyComparisonType.GreaterEqual:
                case StrategyComparisonType.Less:
                case StrategyComparisonType.LessEqual:
                    // Single-operand kinds ignore Compare2. For example, Greater with field Price
                    // and Compare1 5 gives "Price > 5".
                    return $"{FieldName} {ComparerText} {Compare1}";

                case StrategyComparisonType.GreaterLess:
                    return $"{FieldName} > {Compare1} and < {Compare2}";

                case StrategyComparisonType.GreaterLessEqual:
                    return $"{FieldName} >= {Compare1} and <= {Compare2}";

                default:
                    return string.Empty;
            }
        }
    }
}
