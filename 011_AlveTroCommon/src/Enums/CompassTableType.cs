/*
 * Names three Compass table kinds, with underscores kept in each member.
 */
namespace AlveTro.Common.Enums
{
    public enum CompassTableType
    {
        Compass_IN,
        Compass_INX,
        Compass_dw_item
    }
}
