/*
 * Classification of a table; Removable is zero and so the default.
 */
namespace AlveTro.Services
{
    public enum TableDisposition
    {
        Removable,
        AppOwned,
        Unrecognized
    }
}
