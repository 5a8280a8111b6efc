namespace AlveTro.Startup.ViewModels;

/// <summary>
/// The four parameters the migrate/rename wizards collect to connect to (or create) a database on a
/// remote SQL Server.
/// </summary>
public sealed class RemoteConnectionRequest(string serverName, string loginName, string password, string databaseName)
{
    /// <summary>
    /// Values are fixed at construction; build a new request to change any.
    /// </summary>
    public string ServerName { get; } = serverName;
    public string LoginName { get; } = loginName;
    public string Password { get; } = password;
    public string DatabaseName { get; } = databaseName;

    /// <summary>
    /// Password is left out of this text, so logging or displaying the request does not show it.
    /// </summary>
    public override string ToString() => $"{ServerName} / {DatabaseName} (login {LoginName})";
}
