namespace AlveTro.Startup.Enums
{
    /// <summary>
    /// Same members and order as DatabaseAction; keep both in step if values are cast between them.
    /// </summary>
    public enum DatabaseSetupAction
    {
        None,          // No action needed, use current database
        CreateNew,     // Create new AlveTro database
        ConnectExisting,  // Connect to existing database
        RestoreBackup, // Restore from backup
        DemoMode,      // Demo mode selected
        Cancel         // User cancelled
    }
}
