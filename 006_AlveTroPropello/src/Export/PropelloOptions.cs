namespace AlveTro.Propello.Export;

/// <summary>
/// Everything a one-click Propello run needs: where to sign in, with which
/// credentials, where to put the file and how long to wait for the report.
/// </summary>
public sealed record PropelloOptions(
    Uri BaseUrl,
    string Username,
    string Password,
    string DestinationFolder,
    TimeSpan ReportTimeout);
