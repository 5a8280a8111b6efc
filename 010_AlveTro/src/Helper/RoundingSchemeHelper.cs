using AlveTro.Common.Models.Rounding;

namespace AlveTro.Helper
{
    public static class RoundingSchemeHelper
    {
        /// <summary>
        /// Returns the one-letter code for each rounding type. Unlisted types fall to "U", the same
        /// as None.
        /// </summary>
        public static string GetIndicatorLetter(RoundingType roundingType)
        {
            switch (roundingType)
            {
                    case RoundingType.Increment_ZeroOffset:
                    case RoundingType.Normal:
                        {
                            return "R"; // R = Round Up, or Right Rounding
                        }
                    case RoundingType.Increment_Offset:
                    case RoundingType.RoundingLeft:
                        {
                            return "L"; // L = Round Up Plus Offset, or Left Rounding
                        }
                    case RoundingType.Percent_Above:
                    case RoundingType.RollBackOneDigit:
                        {
                            return "B"; // B = Percentage Between Prices, or Roll Back
                        }
                    case RoundingType.Range:
                        {
                            return "D"; // D = Rounding Range
                        }
                    case RoundingType.Amount_Above:
                        {
                            return "G"; // G = Percentage (2 Decimal to Round Up)
                        }
                    case RoundingType.EndingsDigit_Index:
                        {
                            return "E"; // E = Round Price To Specific Amount (0.83, 0.79)
                        }
                    case RoundingType.EndingsDigit_Message:
                        {
                            return "M"; // M = Round Price To Use Endings From Message
                        }
                    case RoundingType.Miscellaneous_SteppedBasedOn:
                        {
                            return "S"; // S = Take Cost Times Two Rounded But Is Still Indexed Higher Than The Multiplier Based On (Cost)
                        }
                    case RoundingType.Miscellaneous_CostPlusMargin:
                        {
                            return "I"; // Marginal
                        }
                    case RoundingType.ScaleBasedPrice:
                        {
                            return "W"; // Pulled From Scales
                        }
                    case RoundingType.None:
                    default: { return "U"; }// No Rounding (Fixed Price)
                }
            
        }
    }
}
