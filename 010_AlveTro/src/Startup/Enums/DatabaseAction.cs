/*
 * Six database choices; None comes first, so it is the zero default.
 */
namespace AlveTro.Startup.Enums
{
    public enum DatabaseAction
    {
        None,
        CreateNew,
        ConnectExisting,
        RestoreBackup,
        DemoMode,
        Cancel
    }
}
