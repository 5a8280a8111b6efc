/*
 * Models for price rounding. RoundingDefinition parses one key/value text pair into a rounding
 * type, a from/to range, a set value and a padded list of break points. RoundingLevel,
 * RoundingPoint and the two scheme classes hold rounding bands as plain data grouped by rounding
 * type. ObriToRoundingScheme builds a fixed right-rounding scheme whose levels depend on
 * RoundingLevel replacing a zero set value with its to value.
 */
using System.Globalization;
using System.Linq;

namespace AlveTro.Common.Models.Rounding
{
    public class RoundingDefinition
    {
        /// <summary>
        /// Set only in the constructor. RoundingType maps it with a case-sensitive switch, so
        /// anything other than the six upper-case letters, including an empty string, yields
        /// UnKnownType.
        /// </summary>
        readonly string IndicatorLetter;


        /// <summary>
        /// Reads two key formats: pipe-separated "letter|from|to" or "letter|from|to|set", and a
        /// compact letter followed by a from value. Every decimal.TryParse uses the current
        /// culture, and a failed parse leaves the property at 0.
        /// </summary>
        protected RoundingDefinition(string key, string value)
        {
            if (key.Contains('|'))
            {

                var keExplode = key.Split('|');
                if (keExplode.Length == 3)
                {

                    // The letter is not upper-cased on this path, so a lower-case letter reaches
                    // the switch as is and maps to UnKnownType.
                    IndicatorLetter = keExplode[0];
                    if (decimal.TryParse(keExplode[1], out var parsedKeValue))
                        FromValue = parsedKeValue;
                    if (decimal.TryParse(keExplode[2], out parsedKeValue))
                        ToValue = parsedKeValue;

                    // Only D keys take SetValue from the whole value text, which parses only when
                    // it is a single number. Key "D|1.00|4.99" with value "0.99" gives from 1.00,
                    // to 4.99 and set 0.99, and 0.99 also becomes the first break point.
                    if (key.StartsWith("D" ,StringComparison.OrdinalIgnoreCase))
                    {
                        if (decimal.TryParse(value, out parsedKeValue))
                            SetValue = parsedKeValue;
                    }
                    else
                    {
                        // Other three-part keys reuse the upper bound, so "R|1|5" gets SetValue 5.
                        SetValue = ToValue;
                    }

                }
                else if (keExplode.Length == 4)
                {
                    IndicatorLetter = keExplode[0];
                    if (decimal.TryParse(keExplode[1], out var parsedKeValue))
                        FromValue = parsedKeValue;
                    if (decimal.TryParse(keExplode[2], out parsedKeValue))
                        ToValue = parsedKeValue;
                    if (decimal.TryParse(keExplode[3], out parsedKeValue))
                        SetValue = parsedKeValue;
                }
                else
                {
                    // Any other part count leaves FromValue, ToValue and SetValue at 0 and the
                    // type unknown.
                    IndicatorLetter = string.Empty;
                }

            }

            else
            {
                IndicatorLetter = key.Length > 0 ? key.First().ToString().ToUpper(CultureInfo.InvariantCulture) : string.Empty;
                if (IndicatorLetter.Equals("M"))
                {
                    if (decimal.TryParse(value, out var parsedValue))
                        SetValue = parsedValue;
                }
                else
                {
                    // The rest of the key is the from value, so "R5" gives letter R, FromValue 5
                    // and ToValue 0.
                    if (key.Length > 1 && decimal.TryParse(key.Substring(1), out var parsedFromValue))
                        FromValue = parsedFromValue;
                    ToValue = 0;
                }
            }

            // Break points come from the value text split on pipes; parts that do not parse are
            // skipped, so "0.49|x|0.99" yields 0.49 and 0.99.
            if (!string.IsNullOrEmpty(value))
            {
                foreach (var item in value.Split('|').ToList())
                    if (decimal.TryParse(item, out var parsedSubValue))
                        breakPoints.Add(parsedSubValue);
            }

            // Pads with zeros to at least ten entries and keeps a longer list whole, so indexes 0
            // to 9 always exist.
            while (breakPoints.Count < 10)
            {
                breakPoints.Add(0);
            }
        }
        /// <summary>
        /// Field initializers run before the constructor body, so this list already exists when the
        /// constructor above fills it.
        /// </summary>
        List<decimal> breakPoints = new List<decimal>();

        public static RoundingDefinition Create(string key, string value)
        {
            return new RoundingDefinition(key, value);
        }

        /// <summary>
        /// Returns the live list rather than a copy, so a caller's changes are seen by every later
        /// reader.
        /// </summary>
        public virtual List<decimal> BreakPoints
        {
            get
            {
                breakPoints ??= [];
                return breakPoints;
            }
        }
        public virtual decimal FromValue { get; set; }

        public virtual RoundingType RoundingType => IndicatorLetter switch
        {
            "R" => RoundingType.RightType,
            "L" => RoundingType.LeftType,
            "D" => RoundingType.RoundingRange,
            "B" => RoundingType.RollBackType,
            "I" => RoundingType.Increment,
            "M" => RoundingType.MaximumRetail,
            _ => RoundingType.UnKnownType,
        };
        public virtual decimal SetValue { get; set; }
        public virtual decimal ToValue { get; set; }

    }

    /// <summary>
    /// One band of a rounding scheme: a from/to range, a set value and a list of points. Increment
    /// levels reuse Points to store a method index and an offset.
    /// </summary>
    public class RoundingLevel
    {
        private double _R_CharsToUSe;

        /// <summary>
        /// The object initializer runs after the constructor and writes SetValue again, so a zero
        /// increment stays 0 instead of becoming toValue 1. For example, (5, 2, 0.25) gives from 5,
        /// to 1, set 0.25 and points [2, 0].
        /// </summary>
        public static RoundingLevel CreateForIncrementRounding(decimal aboveValue, decimal roundingMethodIndex, decimal incrementValue, decimal offset = 0)
        {
            return new RoundingLevel(aboveValue, toValue: 1, setValue: incrementValue)
            {
                SetValue = incrementValue,
                Points = [roundingMethodIndex, offset]
            };
        }

        /// <summary>
        /// Casting the decimal to int drops the fraction, so a stored 2.7 reads as 2; a missing
        /// entry reads as 0.
        /// </summary>
        public int IncrementRounding_SelectedIndex => Points != null && Points.Count > 0 ? (int)Points.First() : 0;
        public decimal IncrementRounding_OffsetAmount => Points != null && Points.Count > 1 ? Points[1] : 0;

        public RoundingLevel(decimal fromValue, decimal toValue, decimal setValue, List<decimal> points = null)
        {
            ToValue = toValue;
            FromValue = fromValue;
            // A zero setValue means the upper bound is used, so (1, 4.99, 0) sets SetValue to
            // 4.99.
            if (setValue == 0)
            {
                SetValue = toValue;
            }
            else
            {
                SetValue = setValue;
            }

            Points = points ?? new();
            Drivers = string.Empty;
        }

        [Newtonsoft.Json.JsonIgnore]
        public string Drivers { get; set; }

        public decimal FromValue { get; set; }
        public List<decimal> Points { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public double R_CharsToUse
        {
            get
            {
                // Finds the widest integer part across Points, counted in characters, and stores
                // it in _R_CharsToUSe. Points 0.29 and 12.49 truncate to "0" and "12", giving 2.
                // An empty list leaves 0, so the scan runs again on every read.
                if (_R_CharsToUSe == 0)
                {
                    foreach (decimal charToUse in Points)
                    {
                        decimal intValue = Math.Truncate(charToUse);
                        if (intValue.ToString().Length > _R_CharsToUSe)
                        {
                            _R_CharsToUSe = intValue.ToString().Length;
                        }
                    }
                }
                return _R_CharsToUSe;
            }
        }
        public decimal SetValue { get; set; }
        public decimal ToValue { get; set; }
    }

    public class RoundingPoint
    {
        public decimal FromAmount { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string Drivers { get; set; } = string.Empty;

        public decimal SetTo { get; set; }
        public decimal ToAmount { get; set; }
    }

    public class RoundingSchemeData
    {
        public string SchemeName { get; set; } = string.Empty;

        public List<RoundingLevel> RoundingRight { get; set; } = [];
        public List<RoundingLevel> RoundingLeft { get; set; } = [];
        public List<RoundingLevel> RoundingRollBack { get; set; } = [];
        public List<RoundingLevel> RoundingIncrement { get; set; } = [];
        public List<RoundingLevel> RoundingRange { get; set; } = [];
        public List<RoundingLevel> MaximimRetail { get; set; } = [];
        public bool WholeDollarIgnore { get; set; }
        public bool RangeRoundingEnabled { get; set; }
        public bool StaticScheme { get; set; }
    }

    public class RoundingSchemeModel
    {
        public int RoundingScheme_ID { get; set; } = 0;
        public bool KnownRoundingScheme { get; set; } = false;
        public bool StaticScheme { get; set; } = false;
        public string SchemeName { get; set; } = string.Empty;
        public bool WholeDollarIgnore { get; set; } = false;
        public bool RangeRoundingEnabled { get; set; } = false;
        public bool RollbackDigitEnabled { get; set; } = false;
        public DateTime CreateDate { get; set; } = DateTime.Now;
        public DateTime LastUpdate { get; set; } = DateTime.Now;
        public string EnabledValuesConfigText { get; set; } = string.Empty;
        public List<RoundingLevel> RoundingRight { get; set; } = [];
        public List<RoundingLevel> RoundingLeft { get; set; } = [];
        public List<RoundingLevel> RoundingRollBack { get; set; } = [];
        public List<RoundingLevel> RoundingIncrement { get; set; } = [];
        public List<RoundingLevel> RoundingRange { get; set; } = [];
        public List<RoundingLevel> MaximimRetail { get; set; } = [];

        public bool ExcessRoundingPointsFound { get; set; } = false;
    }

    public static class ObriToRoundingScheme
    {
        public const string Name = "TV-1";

        /// <summary>
        /// Each level passes setValue 0, so its SetValue becomes its ToValue: 4.99 for the 1 to
        /// 4.99 band and maximumRetailValue for the top band. The other five lists stay empty.
        /// </summary>
        public static RoundingSchemeModel Create(decimal maximumRetailValue)
        {
            var scheme = new RoundingSchemeModel { SchemeName = Name };

            scheme.RoundingRight.Add(new RoundingLevel(0.01m, 0.19m, 0m, [0.01m, 0.03m, 0.05m, 0.07m, 0.09m, 0.12m, 0.15m, 0.17m, 0.19m]));
            scheme.RoundingRight.Add(new RoundingLevel(0.2m, 0.99m, 0m, [0.25m, 0.29m, 0.39m, 0.49m, 0.59m, 0.79m, 0.99m]));
            scheme.RoundingRight.Add(new RoundingLevel(1m, 4.99m, 0m, [0.29m, 0.49m, 0.79m, 0.99m]));
            scheme.RoundingRight.Add(new RoundingLevel(5m, 9.99m, 0m, [0.49m, 0.99m]));
            scheme.RoundingRight.Add(new RoundingLevel(10m, maximumRetailValue, 0m, [0.99m]));

            return scheme;
        }
    }
}
