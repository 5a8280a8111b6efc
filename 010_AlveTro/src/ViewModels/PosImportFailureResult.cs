/*
 * Three outcomes after a POS import failure; Closed is the zero default.
 */
namespace AlveTro.ViewModels
{
    public enum PosImportFailureResult
    {
        Closed,
        TryAgain,
        ContactSupport
    }
}
