/*
 * Stores a decimal with the character length of its integer part. For example, 123.45 gives Length
 * 3, and -5.2 gives 2 because the minus sign counts. Length is fixed in the constructor, so a
 * later change to Point does not update it.
 */
namespace AlveTro.Helper.Rounding;

public class RoundLeftHelperDetailPoint
{
    public RoundLeftHelperDetailPoint(decimal point)
    {
        Point = point;
        Length = Math.Truncate(point).ToString().Length;
    }
    public int Length { get; set; }
    public decimal Point { get; set; }
    public string PointString
    {
        get
        {
            return Point.ToString();
        }
    }
}
