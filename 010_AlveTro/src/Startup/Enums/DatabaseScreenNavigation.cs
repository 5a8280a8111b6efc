namespace AlveTro.Startup.Enums;

/// <summary>
/// Which "Database Connection" screen to open, and whether the demo-database choice is
/// automatic. Each trigger on that screen passes up both pieces of information.
/// </summary>
public enum DatabaseScreenNavigation
{
    /// <summary>Leave the current database connection screen unchanged.</summary>
    None,
    /// <summary>The connection screen to open for normal database connection work.</summary>
    ConnectToDatabase,
    /// <summary>The create-new-database screen.</summary>
    CreateNew,
    /// <summary>The restore-backup screen.</summary>
    RestoreBackup,
    /// <summary>
    /// The demo database. A demo database found after a blocked create, restore, or create-new retry
    /// opens the database connection screen with this value and connects straight away, as
    /// business logic 1.3.18.5.4, 1.3.18.6.7, and 1.3.18.7.9 require.
    /// </summary>
    DemoDatabase,
}
