/*
 * Primary plus four directions, Left, Right, Above and Below, valued 0 to 4.
 */
namespace AlveTro.Common.Models
{
    public enum RelativePosition
    {
        Primary,
        Left,
        Right,
        Above,
        Below
    }
}
